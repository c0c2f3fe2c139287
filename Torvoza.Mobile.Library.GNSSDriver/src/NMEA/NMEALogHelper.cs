/*
 * Recognises NMEA 0183 sentences in byte buffers. It checks for a '$' start and a '*HH' plus CR or
 * LF end, verifies the XOR checksum, and turns the talker text (GP, GN, ...) and sentence text
 * (GGA, GST, ...) into numeric ids. Three static tables drive the lookups: talker text to id,
 * sentence text to id, and the 42 talker/sentence pairs that GetInfoFromID recognises. Range
 * overloads take a start index and an inclusive end index, and the single-argument overloads cover
 * the whole array.
 */
using System;
using System.Text;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class NMEALogHelper
    {
        internal const Byte cbNMEAFirstChar = (Byte)'$';
        internal const Byte cbNMEA_CRC_Marker = (Byte)'\x2A';
        internal const Byte cbNMEA_CR = (byte)'\r';
        internal const Byte cbNMEA_LF = (Byte)'\n';

        /// <summary>
        /// The shortest framed sentence from '$' through the terminator. It is also the number of
        /// bytes GetLogInfo reads as the header.
        /// </summary>
        internal const Int32 ciNMEA_MIN_LOG_LENGTH = 10; // $GxYYA*HH\n

        /// <summary>
        /// Returned by the text lookups when no table entry matches.
        /// </summary>
        internal const Int32 ciNMEA_UnknownLogID = 0;

        /// <summary>
        /// Talker ids step by 10, while sentence ids run from 1 to 6.
        /// </summary>
        internal const Int32 ciNMEA_PREFIX_GP_ID = 10;
        internal const Int32 ciNMEA_PREFIX_GN_ID = 20;
        internal const Int32 ciNMEA_PREFIX_GL_ID = 30;
        internal const Int32 ciNMEA_PREFIX_GA_ID = 40;
        internal const Int32 ciNMEA_PREFIX_GB_ID = 50;
        internal const Int32 ciNMEA_PREFIX_BD_ID = 60;
        internal const Int32 ciNMEA_PREFIX_QZ_ID = 70;

        private const String cstrNMEA_PREFIX_GP_ID = "GP";
        private const String cstrNMEA_PREFIX_GN_ID = "GN";
        private const String cstrNMEA_PREFIX_GL_ID = "GL";
        private const String cstrNMEA_PREFIX_GA_ID = "GA";
        private const String cstrNMEA_PREFIX_GB_ID = "GB";
        private const String cstrNMEA_PREFIX_BD_ID = "BD";
        private const String cstrNMEA_PREFIX_QZ_ID = "QZ";


        internal const Int32 ciNMEA_SUFFIX_GGA_LogID = 1;
        internal const Int32 ciNMEA_SUFFIX_GST_LogID = 2;
        internal const Int32 ciNMEA_SUFFIX_RMC_LogID = 3;
        internal const Int32 ciNMEA_SUFFIX_VTG_LogID = 4;
        internal const Int32 ciNMEA_SUFFIX_GSA_LogID = 5;
        internal const Int32 ciNMEA_SUFFIX_GSV_LogID = 6;

        private const String cstrNMEA_SUFFIX_GGA_LogID = "GGA";
        private const String cstrNMEA_SUFFIX_GST_LogID = "GST";
        private const String cstrNMEA_SUFFIX_RMC_LogID = "RMC";
        private const String cstrNMEA_SUFFIX_VTG_LogID = "VTG";
        private const String cstrNMEA_SUFFIX_GSA_LogID = "GSA";
        private const String cstrNMEA_SUFFIX_GSV_LogID = "GSV";


        private static NMEAIDAssociation[] m_stNMEAPrefixes =
        {
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_GP_ID, Text=cstrNMEA_PREFIX_GP_ID},
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_GN_ID, Text=cstrNMEA_PREFIX_GN_ID},
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_GL_ID, Text=cstrNMEA_PREFIX_GL_ID},
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_GA_ID, Text=cstrNMEA_PREFIX_GA_ID},
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_GB_ID, Text=cstrNMEA_PREFIX_GB_ID},
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_BD_ID, Text=cstrNMEA_PREFIX_BD_ID},
            new NMEAIDAssociation(){ID=ciNMEA_PREFIX_QZ_ID, Text=cstrNMEA_PREFIX_QZ_ID}
        };

        private static NMEAIDAssociation[] m_stNMEASufixes =
        {
            new NMEAIDAssociation(){ID=ciNMEA_SUFFIX_GGA_LogID, Text=cstrNMEA_SUFFIX_GGA_LogID},
            new NMEAIDAssociation(){ID=ciNMEA_SUFFIX_GST_LogID, Text=cstrNMEA_SUFFIX_GST_LogID},
            new NMEAIDAssociation(){ID=ciNMEA_SUFFIX_RMC_LogID, Text=cstrNMEA_SUFFIX_RMC_LogID},
            new NMEAIDAssociation(){ID=ciNMEA_SUFFIX_VTG_LogID, Text=cstrNMEA_SUFFIX_VTG_LogID},
            new NMEAIDAssociation(){ID=ciNMEA_SUFFIX_GSA_LogID, Text=cstrNMEA_SUFFIX_GSA_LogID},
            new NMEAIDAssociation(){ID=ciNMEA_SUFFIX_GSV_LogID, Text=cstrNMEA_SUFFIX_GSV_LogID}

        };

        /// <summary>
        /// Pairs every talker with every sentence type, giving 7 x 6 = 42 entries. A pair missing
        /// from this table is unknown to GetInfoFromID.
        /// </summary>
        private static NMEAHeaderInfo[] m_stKnownNMEA = 
        {
            new NMEAHeaderInfo( ciNMEA_PREFIX_GP_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GP_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GP_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GP_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GP_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GP_ID, ciNMEA_SUFFIX_GSV_LogID),

            new NMEAHeaderInfo( ciNMEA_PREFIX_GN_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GN_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GN_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GN_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GN_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GN_ID, ciNMEA_SUFFIX_GSV_LogID),


            new NMEAHeaderInfo( ciNMEA_PREFIX_GL_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GL_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GL_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GL_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GL_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GL_ID, ciNMEA_SUFFIX_GSV_LogID),

            new NMEAHeaderInfo( ciNMEA_PREFIX_GA_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GA_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GA_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GA_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GA_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GA_ID, ciNMEA_SUFFIX_GSV_LogID),

            new NMEAHeaderInfo( ciNMEA_PREFIX_GB_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GB_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GB_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GB_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GB_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_GB_ID, ciNMEA_SUFFIX_GSV_LogID),

            new NMEAHeaderInfo( ciNMEA_PREFIX_BD_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_BD_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_BD_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_BD_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_BD_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_BD_ID, ciNMEA_SUFFIX_GSV_LogID),

            new NMEAHeaderInfo( ciNMEA_PREFIX_QZ_ID, ciNMEA_SUFFIX_GGA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_QZ_ID, ciNMEA_SUFFIX_GST_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_QZ_ID, ciNMEA_SUFFIX_RMC_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_QZ_ID, ciNMEA_SUFFIX_VTG_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_QZ_ID, ciNMEA_SUFFIX_GSA_LogID),
            new NMEAHeaderInfo( ciNMEA_PREFIX_QZ_ID, ciNMEA_SUFFIX_GSV_LogID)

        };


        public static NMEAHeaderInfo GetHeaderInfo(string str)
        {
            NMEAHeaderInfo stRet = new NMEAHeaderInfo();
            if (string.IsNullOrEmpty(str))
            {
                return stRet;
            }
            else if (str.Length < 6)
            {
                // Fewer than six characters cannot hold the '$', two talker letters and three
                // sentence letters.
                return stRet;
            }
            else if (str[0] != '$')
            {
                return stRet;
            }

            // For example, "$GNGGA,..." gives talker "GN" (20) and sentence "GGA" (1). Text that
            // is not in a table gives 0.
            stRet.Prefix = GetPrefixID(str.Substring(1, 2));
            stRet.Suffix = GetSuffixID(str.Substring(3, 3));

            return stRet;

        }


        private static String GetTextFromID(NMEAIDAssociation[] searchTable, Int32 iID)
        {
            // Linear search in which the first match wins.
            foreach (NMEAIDAssociation stKnow in searchTable)
            {
                if (stKnow.ID == iID)
                {
                    return stKnow.Text;
                }
            }

            return String.Empty;

        }

        private static Int32 GetIDFromText(NMEAIDAssociation[] searchTable, String text)
        {
            foreach (NMEAIDAssociation stKnow in searchTable)
            {
                // The comparison is ordinal and case-sensitive, so "gp" does not match "GP".
                if (stKnow.Text == text)
                {
                    return stKnow.ID;
                }
            }

            return ciNMEA_UnknownLogID;
        }


        public static NMEAHeaderInfo GetInfoFromID(Int32 iID)
        {
            foreach (NMEAHeaderInfo knownInfo in m_stKnownNMEA)
            {
                // Compares the ID property of each table entry, so the driver-level log id must
                // equal the ID of one of the 42 entries.
                if (knownInfo.ID == iID)
                {
                    return knownInfo;
                }
            }

            // Returns a default instance when no entry matches.
            return new NMEAHeaderInfo();

        }


        internal static Int32 GetPrefixID(String strPrefix)
        {
            return GetIDFromText(m_stNMEAPrefixes, strPrefix);
        }

        internal static String GetPrefixStr(Int32 iPrefix)
        {
            return GetTextFromID(m_stNMEAPrefixes, iPrefix);
        }


        internal static Int32 GetSuffixID(String strLogID)
        {
            return GetIDFromText(m_stNMEASufixes, strLogID);
        }

        internal static String GetSuffixStr(Int32 iLogID)
        {
            return GetTextFromID(m_stNMEASufixes, iLogID);
        }


        private static Byte HexCharToByte(Byte b)
        {
            // Converting a byte to a char keeps its numeric value as the code point, so only ASCII
            // digits and letters can convert.
            return HexCharToByte(Convert.ToChar(b));
        }

        private static Byte HexCharToByte(Char c)
        {
            if (c >= '0' && c <= '9')
            {
                return Convert.ToByte(c - '0');
            }
            else if (c >= 'A' && c <= 'F')
            {
                return Convert.ToByte(0xA + Convert.ToByte(c - 'A'));
            }
            else if (c >= 'a' && c <= 'f')
            {
                return Convert.ToByte(0xA + Convert.ToByte(c - 'a'));
            }

            // 0xFF marks a non-hex character. Valid results are 0 to 15, so callers compare
            // against 0xFF.
            return 0xFF;

        }




        public static bool HasLogStart(Byte[] data)
        {
            // end is the last index, not the length.
            return HasLogStart(data, 0, data.Length - 1);
        }

        public static bool HasLogStart(Byte[] data, Int32 start, Int32 end)
        {
            if (end - start + 1 < ciNMEA_MIN_LOG_LENGTH)
            {
                return false;
            }

            // Only the first byte is checked, so any text after the '$' passes here.
            return data[start] == cbNMEAFirstChar;

        }




        public static bool HasLogEnd(Byte[] data)
        {
            return HasLogEnd(data, 0, data.Length - 1);
        }

        public static bool HasLogEnd(Byte[] data, Int32 start, Int32 end)
        {
            if (end - start + 1 < ciNMEA_MIN_LOG_LENGTH)
            {
                return false;
            }

            // The last four bytes of the range must be '*', two hex digits and one terminator. For
            // "...*4F\r" with end at the CR, end-3 is '*', end-2 is '4' and end-1 is 'F'. So end
            // must point at the first terminator byte.
            if (data[end - 3] != cbNMEA_CRC_Marker || HexCharToByte(data[end - 2]) == 0xFF || HexCharToByte(data[end - 1]) == 0xFF)
            {
                return false;
            }

            return data[end] == cbNMEA_CR || data[end] == cbNMEA_LF;

        }


        public static NMEAHeaderInfo GetLogInfo(Byte[] data)
        {
            return GetLogInfo(data, 0, data.Length - 1);
        }

        public static NMEAHeaderInfo GetLogInfo(Byte[] data, Int32 start, Int32 end)
        {
            if (end - start + 1 < ciNMEA_MIN_LOG_LENGTH)
            {
                return new NMEAHeaderInfo();
            }

            // Only the first 10 bytes are copied and decoded, which is enough for the '$' plus the
            // five header letters.
            var chars = new Byte[ciNMEA_MIN_LOG_LENGTH];
            Array.Copy(data, start, chars, 0, chars.Length);

            String strHeader = Encoding.UTF8.GetString(chars, 0, chars.Length);
            if (strHeader[0] != '$')
            {
                return new NMEAHeaderInfo();
            }

            return GetHeaderInfo(strHeader);
        }


        public static Boolean CRCIsValid(Byte[] data)
        {
            return CRCIsValid(data, 0, data.Length - 1);
        }

        public static Boolean CRCIsValid(Byte[] data, Int32 start, Int32 end)
        {
            // Framing is checked first, so ExtractCRC's reads at end-2 and end-1 land on the hex
            // digits after the '*'.
            if (!HasLogStart(data, start, end) || !HasLogEnd(data, start, end))
            {
                return false;
            }

            return ComputeCRC(data, start, end) == ExtractCRC(data, start, end);
        }

        private static Byte ComputeCRC(Byte[] data, Int32 start, Int32 end)
        {
            bool aggregateCRC = false;
            Byte Retval = 0;

            // XORs the bytes after the first '$' up to, but not including, the '*'. The '$' itself
            // is left out because the flag is only set after that byte. For example, "$AB*" gives
            // 0x41 ^ 0x42 = 0x03.
            for (int iIndex = start; iIndex < end; iIndex++)
            {
                if (data[iIndex] == cbNMEA_CRC_Marker)
                {
                    // Stopping at '*' keeps the hex digits and the terminator out of the checksum.
                    break;
                }

                if (aggregateCRC)
                {
                    Retval ^= data[iIndex];
                }

                if (data[iIndex] == (Byte)'$')
                {
                    aggregateCRC = true;
                }
            }

            return Retval;
        }


        private static Byte ExtractCRC(Byte[] data, Int32 start, Int32 end)
        {
            // data[end] is the CR or LF char
            // data[end-1] is the second hex char
            // data[end-2] is the first hex char
            // data[end-3] is the * char
            Byte b = HexCharToByte(data[end - 2]);
            Byte a = HexCharToByte(data[end - 1]);

            // The first digit is the high nibble, so "4F" gives 4 * 16 + 15 = 79 (0x4F).
            return (byte)(b * 16 + a);

        }



    }
}
