// Stand-in for Plugin.NFC's contracts: INFC, ITagInfo/TagInfo, NFCNdefRecord, NFCNdefTypeFormat, NFCUtils and the event delegates.
using System;
using System.Linq;
using System.Text;

namespace Plugin.NFC
{
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

    public delegate void NdefMessagePublishedEventHandler(ITagInfo tagInfo);

    public delegate void TagDiscoveredEventHandler(ITagInfo tagInfo, bool format);

    public delegate void OnNfcStatusChangedEventHandler(bool isEnabled);

    public delegate void TagListeningStatusChangedEventHandler(bool isListening);

    /// <summary>
    /// Plugin.NFC's INFC also has SetConfiguration, for its user-facing messages and default
    /// language code, but this stub does not declare it.
    /// </summary>
    public interface INFC
    {
        bool IsAvailable { get; }

        bool IsEnabled { get; }

        bool IsWritingTagSupported { get; }

        event NdefMessageReceivedEventHandler OnMessageReceived;

        event NdefMessagePublishedEventHandler OnMessagePublished;

        event TagDiscoveredEventHandler OnTagDiscovered;

        event EventHandler OniOSReadingSessionCancelled;

        event OnNfcStatusChangedEventHandler OnNfcStatusChanged;

        event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;

        void StartListening();

        void StopListening();

        void StartPublishing(bool clearMessage = false);

        void StopPublishing();

        void PublishMessage(ITagInfo tagInfo, bool makeReadOnly = false);

        void ClearMessage(ITagInfo tagInfo);
    }

    public interface ITagInfo
    {
        byte[] Identifier { get; }

        string SerialNumber { get; }

        bool IsWritable { get; set; }

        bool IsSupported { get; }

        int Capacity { get; set; }

        NFCNdefRecord[] Records { get; set; }

        bool IsEmpty { get; }
    }

    public class TagInfo : ITagInfo
    {
        public TagInfo()
        {
            IsSupported = true;
        }

        public TagInfo(byte[] identifier, bool isNdef = true)
        {
            Identifier = identifier;
            SerialNumber = NFCUtils.ByteArrayToHexString(identifier);
            IsSupported = isNdef;
        }

        public byte[] Identifier { get; }

        public string SerialNumber { get; }

        public bool IsWritable { get; set; }

        public bool IsSupported { get; }

        public int Capacity { get; set; }

        public NFCNdefRecord[] Records { get; set; }

        public bool IsEmpty => Records == null || Records.Length == 0 || Records.All(r => r == null || r.TypeFormat == NFCNdefTypeFormat.Empty);

        public override string ToString() => $"TagInfo: identifier: {SerialNumber}, writable: {IsWritable}, capacity: {Capacity}, records: {Records?.Length ?? 0}";
    }

    public enum NFCNdefTypeFormat
    {
        Empty = 0x00,
        WellKnown = 0x01,
        Mime = 0x02,
        Uri = 0x03,
        External = 0x04,
        Unknown = 0x05,
        Unchanged = 0x06,
        Reserved = 0x07
    }

    public class NFCNdefRecord
    {
        public NFCNdefTypeFormat TypeFormat { get; set; }

        public string MimeType { get; set; } = "text/plain";

        public string ExternalDomain { get; set; }

        public string ExternalType { get; set; }

        public byte[] Payload { get; set; }

        public string Uri { get; set; }

        public string LanguageCode { get; set; }

        /// <summary>The text the record holds, read as Plugin.NFC reads it (a well-known text record without its status byte and language code).</summary>
        public string Message => NFCUtils.GetMessage(TypeFormat, Payload, Uri);
    }

    public static class NFCUtils
    {
        public static byte[] EncodeToByteArray(string text) => Encoding.UTF8.GetBytes(text ?? string.Empty);

        public static string ByteArrayToHexString(byte[] bytes, string separator = null)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;
            return string.Join(separator ?? string.Empty, bytes.Select(b => b.ToString("X2")));
        }

        public static string GetMessage(NFCNdefTypeFormat type, byte[] payload, string uri)
        {
            if (!string.IsNullOrWhiteSpace(uri))
                return uri;
            if (payload == null || payload.Length == 0)
                return string.Empty;
            if (type == NFCNdefTypeFormat.WellKnown)
            {
                // NDEF text record: status byte (bit 7 UTF-16, bits 0-5 language code length), language code, text.
                byte status = payload[0];
                int languageCodeLength = status & 0x3F;
                int start = 1 + languageCodeLength;
                if (start > payload.Length)
                    return string.Empty;
                Encoding encoding = (status & 0x80) == 0 ? Encoding.UTF8 : Encoding.BigEndianUnicode;
                return encoding.GetString(payload, start, payload.Length - start);
            }
            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>The payload of an NDEF well-known text record, as Android's NdefRecord.CreateTextRecord writes it.</summary>
        internal static byte[] TextRecordPayload(string languageCode, string text)
        {
            byte[] language = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(languageCode) ? "en" : languageCode);
            byte[] body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var payload = new byte[1 + language.Length + body.Length];
            payload[0] = (byte)(language.Length & 0x3F);
            Buffer.BlockCopy(language, 0, payload, 1, language.Length);
            Buffer.BlockCopy(body, 0, payload, 1 + language.Length, body.Length);
            return payload;
        }
    }
}
