using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Novatel
{
    /// <summary>
    /// Class gathering info on a novatel log that has been found
    /// </summary>
    internal class NovatelLogInfo
    {
        #region Props

        internal Int16   Id { get; set; }
        internal int     StartIndex { get; set; }
        internal int     LogLength { get; set; }

        #endregion
    }
    /// <summary>
    /// Helper class to find/manage Novatel logs
    /// </summary>
    internal class NovatelLogHelper
    {
        #region Constants

        // used for finding novatel headers
        private const byte cbNovatelPrefix1  = 0xAA;
        /// <summary>
        /// These three sync bytes open every binary log. Offsets below are relative to the first
        /// sync byte.
        /// </summary>
        private const byte cbNovatelPrefix2  = 0x44;
        private const byte cbNovatelPrefix3  = 0x12;
        private const int ciHeaderLengthOffset = 3;
        private const int ciLogIdOffset = 4;
        private const int ciLogLengthOffset = 8;
        private const int ciFooterLength = 4;
        /// <summary>
        /// Any candidate with fewer than 32 bytes from its start is rejected before the header is
        /// read.
        /// </summary>
        private const int ciMinLogLength = 32;

        // gps week number in full range
        internal const int ciLogGPSWeekOffset = 14;
        internal const int ciLogGPSMSOffset   = 16;

        // known logs
        internal const Int16 csLog_RANGEB       = 43;
        internal const Int16 csLog_RANGECMPB    = 140;
        internal const Int16 csLog_RAWEPHEMB    = 41;
        internal const Int16 csLog_GLORAWPHEMB  = 792;
        internal const Int16 csLog_BD2RAWEPHEMB = 413;
        internal const Int16 csLog_VERSIONB     = 37;
        internal const Int16 csLog_BESTPOSB     = 42;

        // internal driver number, shifting from and to compensates for missing pieces in some messages
        private const int ciDriverIDOffset = 1000;
        #endregion

        #region Finding logs

        /// <summary>
        /// Find a novatel log in the provided data stream
        /// </summary>
        internal static NovatelLogInfo FindLog(byte[] data, int useableBytes)
        {
            // This returns the first complete, CRC-valid, known log. It returns null when a log
            // starts but is not yet fully received, so the caller can wait for more bytes.
            for (int i = 0; i < useableBytes; i++)
            {
                // verify prefix part
                if (i < useableBytes - 2 && !IsLogPrefixStart(data[i], data[i + 1], data[i + 2]))
                    continue;
                // have we read the whole thing ?
                if (HasLogStart(data, i, useableBytes) && i + GetLogLength(data, i, useableBytes) > useableBytes)
                    return null;
                // check crc
                if (!CRCIsValid(data, i, useableBytes))
                    continue;
                // valid log found
                Int16 id = GetLogId(data, i, useableBytes);
                // the length of the complete log (with prefix)
                int iLogLength = GetLogLength(data, i, useableBytes);
                // verify this is one of the ids we know how to process
                if (!IsKnownLog(id))
                    continue;
                // StartIndex is relative to the start of data. LogLength covers the header, the
                // payload and the 4-byte CRC.
                return new NovatelLogInfo() { Id = id, StartIndex = i, LogLength = iLogLength };
            }
            return null;
        }

        /// <summary>
        /// Is this one of the log we are interpreting
        /// </summary>
        private static bool IsKnownLog(Int16 Id)
        {
            switch (Id)
            {
                case (csLog_VERSIONB):
                case (csLog_RAWEPHEMB):
                case (csLog_BESTPOSB):
                case (csLog_RANGEB):
                case (csLog_RANGECMPB):
                case (csLog_BD2RAWEPHEMB):
                case (csLog_GLORAWPHEMB):
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Starting part of novatel log ?
        /// </summary>
        private static bool IsLogPrefixStart(byte b1, byte b2, byte b3)
        {
            return (b1 == cbNovatelPrefix1 && b2 == cbNovatelPrefix2 && b3 == cbNovatelPrefix3);
        }

        /// <summary>
        /// Is this an actual log start ?
        /// </summary>
        private static bool HasLogStart(byte[] data, int start, int end)
        {
            if (end - start + 1 < ciMinLogLength)
                return false;
            return (data[start] == cbNovatelPrefix1 && data[start+1] == cbNovatelPrefix2 && data[start+2] == cbNovatelPrefix3);
        }

        /// <summary>
        /// Find the log ID
        /// </summary>
        private static Int16 GetLogId(byte[] data, int start, int end)
        {
            // BitConverter reads in host byte order.
            return BitConverter.ToInt16(data, start + ciLogIdOffset);
        }

        /// <summary>
        /// Find the log length
        /// </summary>
        private static UInt16 GetPayloadLength(byte[] data, int start)
        {
            return BitConverter.ToUInt16(data, start + ciLogLengthOffset);
        }

        /// <summary>
        /// Find the log length
        /// </summary>
        private static byte GetHeaderLength(byte[] data, int start)
        {
            return data[start + ciHeaderLengthOffset];
        }

        /// <summary>
        /// Find the log CRC
        /// </summary>
        private static UInt32 GetLogCRC(byte[] data, int start, int end)
        {
            int logLength = GetLogLength(data, start, end);
            // invalid log
            if (logLength <= 0)
                return 0;
            int logEnd = start + logLength;
            // The CRC is the last 4 bytes of the log.
            return BitConverter.ToUInt32(data, logEnd - ciFooterLength);
        }

        /// <summary>
        /// Gets a complete log length
        /// </summary>
        private static int GetLogLength(byte[] data, int start, int end)
        {
            UInt16 sLogLength = GetPayloadLength(data, start);
            // For example, a header length of 28 and a payload of 100 give 28 + 100 + 4 = 132
            // bytes.
            return GetHeaderLength(data, start) + ciFooterLength + sLogLength;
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
            // compute crc
            uint computedCRC = ComputeCRC(data, start, end);
            uint retrievedCRC = GetLogCRC(data, start, end);
            return (computedCRC == retrievedCRC);
        }

        /// <summary>
        /// Calculates the CRC from the data
        /// </summary>
        /// <param name="data">Data to evaluate</param>
        /// <param name="start">Start of the log, including the sync characters</param>
        private static uint ComputeCRC(byte[] data, int start, int end)
        {
            // header and payload are CRC'ed
            int dataStart = start;
            // The CRC covers the sync bytes, the header and the payload, but not the 4-byte CRC
            // field itself.
            int dataEnd = dataStart + GetHeaderLength(data, start) + Convert.ToInt32(GetPayloadLength(data, start));

            // The CRC starts from 0 and ends with no final XOR. A stored value is compared exactly
            // as computed.
            uint crc = 0;
            for (int i = dataStart; i < dataEnd; i++)
            {
                uint first = (crc >> 8) & 0x00FFFFFF;
                uint second = CRC32Value(((int)crc ^ data[i]) & 0xFF);
                crc = first ^ second;
            }
            return crc;
        }

        /// <summary>
        /// Value needed for crc
        /// </summary>
        private static UInt32 CRC32Value(int i)
        {
            // This is the reflected CRC-32 polynomial. Each byte value is run through eight bit
            // shifts instead of a lookup table.
            UInt32 ulCRC32 = 0xEDB88320;
            int j;
            UInt32 crc32 = (UInt32)i;

            for (j = 8; j > 0; j--)
            {
                if ((crc32 & 1) != 0)
                    crc32 = (crc32 >> 1) ^ ulCRC32;
                else
                    crc32 >>= 1;
            }
            return crc32;
        }
        #endregion

        /// <summary>
        /// Internal driver id from the novatel id (signed short)
        /// </summary>
        internal static int DriverLogIDFromNovatelID(Int16 id)
        {
            // Unknown ids map to 0, which is never a valid driver id.
            if (!IsKnownLog(id))
                return 0;
            return ciDriverIDOffset + Convert.ToInt32(id);
        }

        /// <summary>
        /// Signed short novatel ID from our driver code
        /// </summary>
        internal static Int16 NovatelIdFromDriverLogID(Int32 id)
        {
            if (id < ciDriverIDOffset)
                return 0;
            // Convert.ToInt16 throws OverflowException when id minus 1000 exceeds 32767, for
            // example at 40000.
            Int16 sID = Convert.ToInt16(id - ciDriverIDOffset);
            if (!IsKnownLog(sID))
                return 0;
            return sID;
        }
    }
}
