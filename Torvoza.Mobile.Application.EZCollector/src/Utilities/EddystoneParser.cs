using System;
using System.Collections.Generic;
using System.Text;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// What an Eddystone beacon tells: its frame type, its URL, and the OnPOZ text carried in the URL (a feature GUID written by BluetoothBeaconWriterPopup).
    /// </summary>
    public class EddystoneInfo
    {
        // 16-bit service UUID 0xFEAA, as its two bytes come in the advertisement (little-endian)
        public static readonly byte UUID_upper = 0xAA;
        public static readonly byte UUID_lower = 0xFE;
        /// <summary>
        /// The 16-bit UUID 0xFEAA placed in the Bluetooth base UUID.
        /// </summary>
        public static readonly Guid EddystoneUUID = Guid.Parse("0000FEAA-0000-1000-8000-00805F9B34FB");

        public EddystoneType Type { get; set; }
        public string URL { get; set; }
        public string onpozCustom { get; set; }
    }

    /// <summary>
    /// Reads and writes Eddystone-URL frames. The OnPOZ text is written as the URL after the "http://" scheme byte, and read back from there.
    /// </summary>
    public static class EddystoneParser
    {
        private static readonly string[] s_Schemes = { "http://www.", "https://www.", "http://", "https://" };
        /// <summary>
        /// Byte values 0x00 to 0x0D expand to these texts, in this order.
        /// </summary>
        private static readonly string[] s_Expansions = { ".com/", ".org/", ".edu/", ".net/", ".info/", ".biz/", ".gov/", ".com", ".org", ".edu", ".net", ".info", ".biz", ".gov" };

        private const byte SCHEME_HTTP = 0x02;

        /// <summary>
        /// Parses the service data of an advertisement (with or without the leading 0xFEAA UUID); null when it is no Eddystone-URL frame.
        /// </summary>
        public static EddystoneInfo GetInfoFromServiceAdvertisementData(byte[] data)
        {
            if (data == null)
                return null;

            int index = 0;
            // The UUID bytes are skipped when the data starts with them.
            if (data.Length >= 2 && data[0] == EddystoneInfo.UUID_upper && data[1] == EddystoneInfo.UUID_lower)
                index = 2;

            // Frame type, tx power and scheme must all be present; a frame without URL bytes gives
            // an empty text.
            if (data.Length < index + 3 || data[index] != (byte)EddystoneType.URL)
                return null;

            // frame type, tx power, scheme, encoded url
            byte scheme = data[index + 2];
            if (scheme >= s_Schemes.Length)
                return null;

            var custom = new StringBuilder();
            for (int i = index + 3; i < data.Length; i++)
            {
                byte b = data[i];
                // Printable ASCII other than space is kept. Space, 0x0E to 0x20, and 0x7F and
                // above are dropped without error.
                if (b < s_Expansions.Length)
                    custom.Append(s_Expansions[b]);
                else if (b > 0x20 && b < 0x7F)
                    custom.Append((char)b);
            }

            return new EddystoneInfo
            {
                Type = EddystoneType.URL,
                URL = s_Schemes[scheme] + custom,
                onpozCustom = custom.ToString(),
            };
        }

        /// <summary>
        /// The bytes of the URL characteristic of a configurable beacon: the scheme byte ("http://") then the text, as ASCII.
        /// </summary>
        public static byte[] GetEncodedDataFromEddystoneInfo(EddystoneInfo info)
        {
            var bytes = new List<byte> { SCHEME_HTTP };
            // The OnPOZ text wins over the URL; a null info gives the scheme byte alone.
            string text = info?.onpozCustom ?? info?.URL ?? "";
            foreach (string prefix in s_Schemes)
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length);
                    break;
                }
            }
            // Written as plain ASCII with no expansion codes; characters outside ASCII become '?'.
            bytes.AddRange(Encoding.ASCII.GetBytes(text));
            return bytes.ToArray();
        }
    }
}
