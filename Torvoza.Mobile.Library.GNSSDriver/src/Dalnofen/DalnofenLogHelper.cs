/*
 * Locates and validates binary logs in a receive buffer and maps their ids to driver ids. A log is
 * '$BIN', a 2-byte id, a 2-byte payload length, the payload, a 2-byte checksum and CR LF, so its
 * total length is 12 plus the payload length. FindLog scans for '$', checks framing and the
 * additive checksum, then filters ids through IsKnownLog. IsKnownLog depends on the static
 * HasBin16 and HasBin76 flags that FindLog sets, so which observation logs are accepted changes
 * once a preferred one has been seen.
 */
using System;
using System.Linq;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class DalnofenLogHelper
    {
        // header constant values.
        private const Byte cbHemiPrefix1 = (byte)'$';
        private const Byte cbHemiPrefix2 = (byte)'B';
        private const Byte cbHemiPrefix3 = (byte)'I';
        private const Byte cbHemiPrefix4 = (byte)'N';
        /// <summary>
        /// Offsets are counted from the '$': the id is at bytes 4-5, the payload length at 6-7, and
        /// the payload starts at byte 8.
        /// </summary>
        private const Int32 ciLogIdOffset = 4;
        private const Int32 ciLogLengthOffset = 6; // payload length, does not include header or footer fields
        private const Int32 ciPayloadOffset = 8;
        private const Byte cbHemiSuffix1 = (byte)'\r';
        private const Byte cbHemiSuffix2 = (byte)'\n';

        // common information.
        internal const Int32 ciHeaderLength = 8;
        /// <summary>
        /// The footer is the 2-byte checksum plus CR LF. Together with the 8-byte header this gives
        /// the 12-byte minimum.
        /// </summary>
        private const Int32 ciFooterLength = 4;
        private const Int32 ciMinLogLength = 12;

        // common log ids.
        internal const Int16 csLog_AllObs = 16;
        internal const Int16 csLog_BeidouOrb = 35;
        internal const Int16 csLog_GalileoOrb = 45;
        internal const Int16 csLog_GlonassOrb = 65;
        internal const Int16 csLog_GpsOrb = 95;
        internal const Int16 csLog_GpsL1Obs = 96;
        internal const Int16 csLog_GpsObs = 76;
        internal const Int16 csLog_GlonassObs = 66;
        internal const Int16 csLog_BadElfAllRaw = 900;
        internal const Int16 csLog_BadElfIosProtocol = 901;
        
        // log ids as the decoders and the command manager name them; the orbit logs are the 35, 45, 65 and 95 the finder accepts.
        internal enum HemiLogCC : byte
        {
            CORRECTED_SATELLITE_OBSERVATIONS_COMPLETE = 0x10,
            CASTER_BASE_STATION_ANTENNA = 0x4C,
            CASTER_BASE_STATION_POSITION_TYPE1 = 0x60,
            GPS_ORBIT_PARAMETERS = (byte)csLog_GpsOrb,
            GLONASS_ORBIT_PARAMETERS = (byte)csLog_GlonassOrb,
            QZSS_ORBIT_PARAMETERS = (byte)csLog_BeidouOrb,
            SBAS_ORBIT_PARAMERTERS = (byte)csLog_GalileoOrb,
        }

        /// <summary>
        /// Static, so shared by every driver instance in the process. FindLog sets these flags, and
        /// this class never clears them.
        /// </summary>
        internal static bool HasBin16;
        internal static bool HasBin76;

        // Translation from Dalnofen's Binary log IDs to our internal log IDs
        private const Int32 ciDriverIDOffset = 1000;

        internal static DalnofenLogInfo FindLog(Byte[] data, Int32 useableBytes)
        {
            // Each '$' is tried as a possible start. If the framing or checksum does not match,
            // the scan moves on by one byte.
            for (int i = 0; i < useableBytes; i++)
            {
                if (IsLogPrefixStart(data[i]))  // start char
                {
                    if (CRCIsValid(data, i, useableBytes))
                    {
                        Int16 logId = GetLogId(data, i, useableBytes);
                        Int32 logLength = GetLogLength(data, i, useableBytes);
                        // A log that reaches past the valid bytes ends the whole scan with null,
                        // rather than trying later starts.
                        if (i + logLength > useableBytes)
                        {   // Log extends past the usable bytes.
                            return null;
                        }

                        // The flags are set before the IsKnownLog filter. So the first bin16 log
                        // immediately hides 66 and 76 logs, from this scan and every later one.
                        if (logId == csLog_AllObs && !HasBin16)
                        {   // Found bin16 log.  Prefer bin16 log over bin76 and bin66 logs.  
                            // Need to set flag so logs stop being found for binary76 and 66.
                            HasBin16 = true;
                        }

                        else if (logId == csLog_GpsObs && !HasBin76)
                        {   // Found bin76 log.  Prefer bin76 log over bin96 log.  
                            // Need to set flag so logs stop being found for binary96.
                            HasBin76 = true;
                        }

                        // An unknown id is skipped, and scanning continues after this '$'.
                        if (IsKnownLog(logId))
                        {
                            DalnofenLogInfo foundlog = new DalnofenLogInfo
                            {
                                Id = logId,
                                StartIndex = i,
                                LogLength = logLength,
                            };

                            return foundlog;

                        }

                    }
                }
            }

            return null;

        }

        private static bool IsKnownLog(Int16 Id)
        {
            // The orbit logs and log 16 are always accepted. Logs 66 and 76 are accepted only
            // until 16 has been seen, and 96 only while neither 16 nor 76 has been seen.
            switch (Id)
            {
                case csLog_AllObs:
                case csLog_BeidouOrb:
                case csLog_GalileoOrb:
                case csLog_GlonassOrb:
                case csLog_GpsOrb:
                    return true;
                case csLog_GlonassObs:
                case csLog_GpsObs:
                    return !HasBin16;
                case csLog_GpsL1Obs:
                    return HasBin16 || HasBin76 ? false : true;
            }
            return false;
        }

        private static bool IsLogPrefixStart(Byte b)
        {
            // local table.
            return (b == cbHemiPrefix1);
        }

        private static bool HasLogStart(Byte[] data, Int32 start, Int32 end)
        {
            // end is treated as inclusive, so end - start + 1 bytes are available. Fewer than 12
            // bytes cannot hold a log.
            if (end - start + 1 < ciMinLogLength)
            {
                return false;
            }

            return data[start] == cbHemiPrefix1
                   && data[start + 1] == cbHemiPrefix2
                   && data[start + 2] == cbHemiPrefix3
                   && data[start + 3] == cbHemiPrefix4;
        }


        private static Int16 GetLogId(Byte[] data, Int32 start, Int32 end)
        {
            // BitConverter reads the two bytes in the platform's byte order.
            return BitConverter.ToInt16(data, start + ciLogIdOffset);
        }

        private static UInt16 GetPayloadLength(Byte[] data, Int32 start, Int32 end)
        {
            return BitConverter.ToUInt16(data, start + ciLogLengthOffset);

        }

        private static UInt16 GetLogCRC(Byte[] data, Int32 start, Int32 end)
        {
            Int32 iLogLen = GetLogLength(data, start, end);
            if (iLogLen <= 0)
            {
                return 0;
            }

            // The checksum occupies the two bytes before CR LF. With a 3-byte payload the length
            // is 15, the checksum is at start+11 and start+12, and CR LF is at start+13 and
            // start+14.
            Int32 crcOffsetFromStart = start + iLogLen;
            return BitConverter.ToUInt16(data, crcOffsetFromStart - ciFooterLength);

        }


        private static Int32 GetLogLength(Byte[] data, Int32 start, Int32 end)
        {
            UInt16 payloadLength = GetPayloadLength(data, start, end);
            return ciMinLogLength + Convert.ToInt32(payloadLength);
        }

        public static bool HasLogEnd(Byte[] data, Int32 start, Int32 end)
        {
            Int32 dataLen = end - start + 1;

            if (dataLen < ciMinLogLength)
            {
                return false;
            }

            UInt16 payloadLength = GetPayloadLength(data, start, end);
            // A zero payload length is rejected, even though 12 bytes could frame it.
            if (payloadLength == 0)
            {
                return false;
            }
            else
            {
                Int32 logLength = ciMinLogLength + Convert.ToInt32(payloadLength);
                if (dataLen < logLength)
                {
                    return false;
                }

                Int32 logEnd = start + logLength;
                // logEnd is one past the last byte, so the final two bytes of the log must be CR
                // and LF.
                return data[logEnd - 2] == cbHemiSuffix1 && data[logEnd - 1] == cbHemiSuffix2;
            }
        }


        public static Boolean CRCIsValid(Byte[] data, Int32 start, Int32 end)
        {
            if (!HasLogStart(data, start, end) || !HasLogEnd(data, start, end))
            {
                return false;
            }

            // Framing is checked first, so the length and checksum reads happen only on a buffer
            // already framed as a log.
            return ComputeCRC(data, start, end) == GetLogCRC(data, start, end);
        }

        private static UInt16 ComputeCRC(Byte[] data, Int32 start, Int32 end)
        {
            UInt16 messageLength= GetPayloadLength(data, start, end);
            Int32 payloadStart = start + ciHeaderLength;
            UInt16 crc = 0;
            // Sums only the payload bytes (header and footer excluded) into a UInt16, which wraps
            // in the default unchecked context. For example, bytes 0xFF and 0x02 give 0x0101.
            for (Int32 messageIndex = payloadStart, sentinel = payloadStart + Convert.ToInt32(messageLength); messageIndex < sentinel; ++messageIndex)
            {
                crc += Convert.ToUInt16(data[messageIndex]);
            }
            return crc;
        }

        internal static int DriverLogIDFromHemiID(Int16 id)
        {
            // Unknown ids map to 0, and so do ids currently hidden by the HasBin flags.
            if (!IsKnownLog(id))
            {
                return 0;
            }
            return ciDriverIDOffset + System.Convert.ToInt32(id);
        }

        internal static short HemiIdFromDriverLogID(Int32 id)
        {
            // Ids below 1000 are not binary-log driver ids and give 0.
            if (id < ciDriverIDOffset)
            {
                return 0;
            }
            // Convert.ToInt16 throws OverflowException when id - 1000 exceeds 32767.
            Int16 hemiid = System.Convert.ToInt16(id - ciDriverIDOffset);
            if (!IsKnownLog(hemiid))
            {
                return 0;
            }
            return hemiid;
        }
    }
}
