using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Septentrio
{
    /// <summary>
    /// Class gathering info on a Septentrio log that has been found
    /// </summary>
    internal class SeptentrioLogInfo
    {
        #region Props

        /// <summary>
        /// Identifier with the revision bits already masked off.
        /// </summary>
        internal Int16   Id { get; set; }
        internal int     StartIndex { get; set; }
        /// <summary>
        /// Taken from the header's length field, which spans the whole block from the first sync
        /// byte, so the block ends at StartIndex + LogLength.
        /// </summary>
        internal int     LogLength { get; set; }

        #endregion
    }

    /// <summary>
    /// Helper class to find/manage Septentrio logs
    /// </summary>
    internal class SeptentrioLogHelper
    {
        #region Constants

        // used for finding Septentrio headers
        private const byte cbSeptPrefix1  = 0x24;
        /// <summary>
        /// Block layout: two sync bytes, CRC at offset 2, ID at 4, length at 6, payload from 8.
        /// </summary>
        private const byte cbSeptPrefix2  = 0x40;
        private const int ciLogIdOffset = 4;
        private const int ciLogLengthOffset = 6;
        private const int ciPayloadOffset = 8;

        // log length
        internal const int ciHeaderLength = 8;

        // known logs
        internal const Int16 csLog_PVTGeo = 4007;
        internal const Int16 csLog_MeasEpoch = 4027;
        internal const Int16 csLog_GpsNav = 5891;
        internal const Int16 csLog_GloNav = 4004;
        internal const Int16 csLog_GalNav = 4002;
        internal const Int16 csLog_BeiNav = 4081;
        internal const Int16 csLog_MeasExtra = 4000;
        internal const Int16 csLog_NMEA = 100;
        internal const Int16 csLog_AllNav = 10000;
        internal const Int16 csLog_AllNav2 = 10001;
        #endregion

        #region Finding logs

        /// <summary>
        /// Find a septentrio log in the provided data stream
        /// </summary>
        internal static SeptentrioLogInfo FindLog(byte[] data, int useableBytes)
        {
            // Each sync-byte candidate is tried in turn; one that fails its CRC is skipped and the
            // scan continues.
            for (int i = 0; i < useableBytes; i++)
            {
                // start finding one of the prefixes
                if (!IsLogPrefixStart(data[i]))
                    continue;
                // wait for the rest of a block whose header has been received
                if (useableBytes - i >= ciHeaderLength && HasLogStart(data, i, useableBytes)
                    && i + GetPayloadLength(data, i, useableBytes) > useableBytes)
                    return null;
                // verify crc
                if (!CRCIsValid(data, i, useableBytes))
                    continue;
                // we have a valid log
                Int16 id = GetLogId(data, i, useableBytes);
                // the length of the complete log (with prefix)
                int iLogLength = GetPayloadLength(data, i, useableBytes);
                // have we read the whole thing ?
                if (i + iLogLength > useableBytes)
                    return null;
                // verify this is one of the ids we know how to process
                if (!IsKnownLog(id))
                    continue;
                // Returned only for a complete block with a valid CRC and one of the known IDs.
                return new SeptentrioLogInfo() { Id = id, StartIndex = i, LogLength = iLogLength };
            }
            // Null also means a block is still arriving; stopping there keeps later logs from
            // being returned ahead of it.
            return null;
        }

        /// <summary>
        /// Is this one of the log we are interpreting
        /// </summary>
        private static bool IsKnownLog(Int16 Id)
        {
            // IDs outside this list are skipped by FindLog even when their CRC checks out.
            switch (Id)
            {
                case csLog_MeasExtra:
                case csLog_GalNav:
                case csLog_GloNav:
                case csLog_PVTGeo:
                case csLog_MeasEpoch:
                case csLog_BeiNav:
                case csLog_GpsNav:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Starting part of septentrio log ?
        /// </summary>
        private static bool IsLogPrefixStart(byte b)
        {
            // Only the first sync byte is checked here; HasLogStart checks the second.
            return (b == cbSeptPrefix1);
        }

        /// <summary>
        /// Is this an actual log start ?
        /// </summary>
        private static bool HasLogStart(byte[] data, int start, int end)
        {
            // At least a full header must fit between start and end.
            if (end - start + 1 < ciHeaderLength)
                return false;
            return ((data[start] == cbSeptPrefix1) && (data[start + 1] == cbSeptPrefix2));
        }

        /// <summary>
        /// Find the log ID
        /// </summary>
        private static Int16 GetLogId(byte[] data, int start, int end)
        {
            // The top three bits are dropped, so the ID matches the constants whatever the
            // revision.
            return (Int16)(BitConverter.ToInt16(data, start + ciLogIdOffset) & 0x1FFF);
        }

        /// <summary>
        /// Find the log length
        /// </summary>
        private static UInt16 GetPayloadLength(byte[] data, int start, int end)
        {
            // The length counts the whole block, sync and CRC bytes included.
            return BitConverter.ToUInt16(data, start + ciLogLengthOffset);
        }

        /// <summary>
        /// Find the log CRC
        /// </summary>
        private static UInt16 GetLogCRC(byte[] data, int start, int end)
        {
            return BitConverter.ToUInt16(data, start + 2);
        }

        #endregion

        #region CRC check

        /// <summary>
        /// Verify CRC
        /// </summary>
        public static bool CRCIsValid(byte[] data, int start, int end)
        {
            // valid log start
            if (!HasLogStart(data, start, end))
                return false;
            // compute
            UInt16 computedCRC = ComputeCRC(data, start, end);
            UInt16 retrievedCRC = GetLogCRC(data, start, end);
            return (computedCRC == retrievedCRC);
        }

        /// <summary>
        /// Calculates the CRC from the data
        /// </summary>
        /// <param name="data">Data to evaluate</param>
        /// <param name="start">Start of the log, including the sync characters</param>
        private static UInt16 ComputeCRC(byte[] data, int start, int end)
        {
            // length of bytes to use is indicated in the log, minus the 4 sync and CRC bytes
            UInt16 sLength = (UInt16)(GetPayloadLength(data, start, end)-4);
            // skip the 4 sync and CRC bytes
            int dataStart = start + 4;
            // algorithm from interface description
            UInt16 crc = 0;
            // CRC-16 with polynomial 0x1021, starting from zero and feeding each byte most
            // significant bit first.
            UInt16 crcPolynomial = 0x1021;
            // Covers the length minus 4 bytes from offset 4; a 20-byte block gives 16 bytes, ID
            // through payload.
            for (int i = 0; i < sLength; i++)
            {
                for (int bit = 0; bit < 8; bit++)
                {
                    bool fDataBit = ((data[dataStart + i] >> (7 - bit) & 1) == 1);
                    bool fLeftBit = ((crc >> 15 & 1) == 1);
                    crc <<= 1;
                    if (fLeftBit ^ fDataBit)
                        crc ^= crcPolynomial;
                }
            }
            crc &= 0xffff;
            return crc;
        }
        #endregion

        #region Misc

        internal static string GetMessageFromId(Int16 id)
        {
            switch (id)
            {
                case csLog_PVTGeo: return "PVTGeodetic";
                case csLog_MeasEpoch: return "MeasEpoch";
                case csLog_GpsNav: return "GPSNav";
                case csLog_GloNav: return "GLONav";
                case csLog_GalNav: return "GALNav";
                case csLog_BeiNav: return "CMPNav";
                case csLog_MeasExtra: return "MeasExtra";
            }
            // Unknown IDs give an empty string.
            return "";
        }
        #endregion
    }
}
