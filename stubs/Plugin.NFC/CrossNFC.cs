// Stand-in for Plugin.NFC's CrossNFC and its Android implementation: a phone's NFC reader, on and enabled, with no tag near it until a run presents one (NFCImplementation.PresentTag).
using System;
using System.Linq;
using System.Text;

namespace Plugin.NFC
{
    public static class CrossNFC
    {
        static readonly Lazy<NFCImplementation> s_Implementation = new Lazy<NFCImplementation>(() => new NFCImplementation());

        public static INFC Current => s_Implementation.Value;

        /// <summary>The stand-in reader, for a run to present tags and switch NFC on and off.</summary>
        public static NFCImplementation StandIn => s_Implementation.Value;

        public static Android.App.Activity CurrentActivity { get; private set; }

        public static void Init(Android.App.Activity activity)
        {
            CurrentActivity = activity;
        }

        /// <summary>Android re-arms the foreground dispatch here; the stand-in keeps listening across pauses.</summary>
        public static void OnResume()
        {
        }

        /// <summary>Android delivers a discovered tag in an intent; the stand-in's intents carry no tag, so tags come through NFCImplementation.PresentTag.</summary>
        public static void OnNewIntent(Android.Content.Intent intent)
        {
        }
    }

    /// <summary>A physical tag for the stand-in reader: its identifier, whether it can still be written, its size and the NDEF records stored on it.</summary>
    public class StandInTag
    {
        public StandInTag(byte[] identifier, int capacity = 888)
        {
            Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
            Capacity = capacity;
        }

        public byte[] Identifier { get; }

        public int Capacity { get; }

        public bool IsWritable { get; set; } = true;

        /// <summary>The records on the tag, as a reader gets them back (text records in NDEF text form).</summary>
        public NFCNdefRecord[] Records { get; set; } = new NFCNdefRecord[0];

        /// <summary>Stores a text record as Android writes one: the NDEF text payload with its language code.</summary>
        public static NFCNdefRecord TextRecord(string text, string languageCode = "en") => new NFCNdefRecord
        {
            TypeFormat = NFCNdefTypeFormat.WellKnown,
            MimeType = "text/plain",
            LanguageCode = languageCode,
            Payload = NFCUtils.TextRecordPayload(languageCode, text)
        };

        /// <summary>Stores a MIME record.</summary>
        public static NFCNdefRecord MimeRecord(string mimeType, byte[] payload) => new NFCNdefRecord
        {
            TypeFormat = NFCNdefTypeFormat.Mime,
            MimeType = mimeType.ToLowerInvariant(),
            Payload = payload
        };

        internal TagInfo Read() => new TagInfo(Identifier)
        {
            IsWritable = IsWritable,
            Capacity = Capacity,
            Records = Records.Select(Copy).ToArray()
        };

        static NFCNdefRecord Copy(NFCNdefRecord record) => new NFCNdefRecord
        {
            TypeFormat = record.TypeFormat,
            MimeType = record.MimeType,
            ExternalDomain = record.ExternalDomain,
            ExternalType = record.ExternalType,
            Payload = record.Payload?.ToArray(),
            Uri = record.Uri,
            LanguageCode = record.LanguageCode
        };
    }

    public class NFCImplementation : INFC
    {
        readonly object m_Lock = new object();
        bool m_IsAvailable = true;
        bool m_IsEnabled = true;
        bool m_IsListening;
        bool m_IsWriting;
        StandInTag m_CurrentTag;

        public bool IsAvailable
        {
            get { lock (m_Lock) return m_IsAvailable; }
        }

        public bool IsEnabled
        {
            get { lock (m_Lock) return m_IsAvailable && m_IsEnabled; }
        }

        public bool IsWritingTagSupported => true;

        /// <summary>Whether the app has the reader listening (between StartListening and StopListening).</summary>
        public bool IsListening
        {
            get { lock (m_Lock) return m_IsListening; }
        }

        /// <summary>Whether the app is waiting to write a tag (between StartPublishing and StopPublishing).</summary>
        public bool IsWriting
        {
            get { lock (m_Lock) return m_IsWriting; }
        }

        /// <summary>The tag near the phone, if any.</summary>
        public StandInTag CurrentTag
        {
            get { lock (m_Lock) return m_CurrentTag; }
        }

        public event NdefMessageReceivedEventHandler OnMessageReceived;

        public event NdefMessagePublishedEventHandler OnMessagePublished;

        public event TagDiscoveredEventHandler OnTagDiscovered;

        public event EventHandler OniOSReadingSessionCancelled;

        public event OnNfcStatusChangedEventHandler OnNfcStatusChanged;

        public event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;

        /// <summary>For a run: a phone without an NFC chip.</summary>
        public void SetAvailable(bool isAvailable)
        {
            lock (m_Lock)
                m_IsAvailable = isAvailable;
        }

        /// <summary>For a run: the user switches NFC on or off in the settings.</summary>
        public void SetEnabled(bool isEnabled)
        {
            lock (m_Lock)
            {
                if (m_IsEnabled == isEnabled)
                    return;
                m_IsEnabled = isEnabled;
            }
            OnNfcStatusChanged?.Invoke(isEnabled);
        }

        /// <summary>
        /// For a run: the tag comes near the phone. While the app listens it is told, as Android's tag intent would tell it:
        /// OnTagDiscovered when it is waiting to write, else OnMessageReceived with the records on the tag.
        /// </summary>
        public void PresentTag(StandInTag tag)
        {
            if (tag == null)
                throw new ArgumentNullException(nameof(tag));
            bool listening, writing;
            lock (m_Lock)
            {
                m_CurrentTag = tag;
                listening = m_IsListening && m_IsEnabled && m_IsAvailable;
                writing = m_IsWriting;
            }
            if (!listening)
                return;
            if (writing)
                OnTagDiscovered?.Invoke(tag.Read(), false);
            else
                OnMessageReceived?.Invoke(tag.Read());
        }

        /// <summary>For a run: the tag is taken away from the phone.</summary>
        public void RemoveTag()
        {
            lock (m_Lock)
                m_CurrentTag = null;
        }

        public void StartListening()
        {
            lock (m_Lock)
            {
                if (!m_IsAvailable)
                    throw new InvalidOperationException("NFC is not supported on this device.");
                m_IsListening = true;
            }
            OnTagListeningStatusChanged?.Invoke(true);
        }

        public void StopListening()
        {
            lock (m_Lock)
            {
                m_IsListening = false;
                m_IsWriting = false;
            }
            OnTagListeningStatusChanged?.Invoke(false);
        }

        public void StartPublishing(bool clearMessage = false)
        {
            lock (m_Lock)
                m_IsWriting = true;
        }

        public void StopPublishing()
        {
            lock (m_Lock)
                m_IsWriting = false;
        }

        public void PublishMessage(ITagInfo tagInfo, bool makeReadOnly = false) => WriteOrClearMessage(tagInfo, false, makeReadOnly);

        public void ClearMessage(ITagInfo tagInfo) => WriteOrClearMessage(tagInfo, true, false);

        void WriteOrClearMessage(ITagInfo tagInfo, bool clearMessage, bool makeReadOnly)
        {
            StandInTag tag;
            try
            {
                lock (m_Lock)
                {
                    tag = m_CurrentTag;
                    if (tag == null)
                        throw new Exception("Missing tag");
                    if (tagInfo == null)
                        throw new Exception("Missing tag info");
                    if (!tag.IsWritable)
                        throw new Exception("Tag is read only");

                    NFCNdefRecord[] records = clearMessage || tagInfo.Records == null
                        ? new[] { new NFCNdefRecord { TypeFormat = NFCNdefTypeFormat.Empty, MimeType = null } }
                        : tagInfo.Records.Select(AsWritten).ToArray();
                    if (records.Sum(r => 8 + (r.Payload?.Length ?? 0) + (r.MimeType?.Length ?? 0)) > tag.Capacity)
                        throw new Exception("Tag capacity exceeded");

                    tag.Records = records;
                    if (makeReadOnly && !clearMessage)
                        tag.IsWritable = false;
                }
            }
            catch (Exception ex)
            {
                StopPublishing();
                throw new Exception(ex.Message, ex);
            }
            OnMessagePublished?.Invoke(tag.Read());
        }

        /// <summary>A record as Android stores it and reads it back (NdefRecord.CreateTextRecord, CreateMime, CreateUri, CreateExternal).</summary>
        static NFCNdefRecord AsWritten(NFCNdefRecord record)
        {
            switch (record.TypeFormat)
            {
                case NFCNdefTypeFormat.WellKnown:
                    {
                        string languageCode = string.IsNullOrWhiteSpace(record.LanguageCode) ? "en" : record.LanguageCode.Substring(0, Math.Min(2, record.LanguageCode.Length));
                        return StandInTag.TextRecord(Encoding.UTF8.GetString(record.Payload ?? new byte[0]), languageCode);
                    }
                case NFCNdefTypeFormat.Mime:
                    return StandInTag.MimeRecord(record.MimeType, record.Payload ?? new byte[0]);
                case NFCNdefTypeFormat.Uri:
                    {
                        string uri = Encoding.UTF8.GetString(record.Payload ?? new byte[0]);
                        return new NFCNdefRecord { TypeFormat = NFCNdefTypeFormat.WellKnown, MimeType = null, Uri = uri, Payload = record.Payload?.ToArray() };
                    }
                case NFCNdefTypeFormat.External:
                    return new NFCNdefRecord
                    {
                        TypeFormat = NFCNdefTypeFormat.External,
                        MimeType = null,
                        ExternalDomain = record.ExternalDomain,
                        ExternalType = record.ExternalType,
                        Payload = record.Payload?.ToArray()
                    };
                default:
                    return new NFCNdefRecord { TypeFormat = NFCNdefTypeFormat.Empty, MimeType = null, Payload = new byte[0] };
            }
        }
    }
}
