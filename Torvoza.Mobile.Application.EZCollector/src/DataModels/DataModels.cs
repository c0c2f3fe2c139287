/*
 * Defines the records the collector stores in SQLite (history entries, sessions, an info row,
 * trace positions) and a bindable attribute wrapper used while editing a feature. The record types
 * keep raw JSON text in a stored column next to a parsed object that is not stored but is
 * serialized by Json.NET under the same name, and assigning the text re-parses it. SessionItem
 * makes compact base64 IDs from a seconds count shifted left 24 bits, OR'd with a random 24-bit
 * sub-ID and prefixed by a user byte, and GetTimeStamp reads the seconds back out. AttributeItem
 * takes an AttributeDefinition, seeds starting values for new features, turns date and time
 * strings into typed values, and re-validates on every value change, leaving a message in
 * InvalidityMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using SQLite;

using Torvoza.Common.Project;
using Torvoza.Common.Dictionary;
using Torvoza.Common;
using Torvoza.Common.Session;

using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.IValueConverters;
using Torvoza.Mobile.Application.EZCollector.Projections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    /// <summary>
    /// One action on a feature within a session, stored as a row of the "History" table.
    /// </summary>
    [Table("History")]
    public class HistoryItem
    {
        /// <summary>
        /// SQLite assigns this key on insert. It is left out of Equals and GetHashCode, so an
        /// unsaved item equals its stored copy.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? HistoryID { get; set; }
        public string FeatureGUID { get; set; }
        public int FeatureClassID { get; set; }
        public string SessionGUID { get; set; }
        public int UserID { get; set; }
        public string UtcDateTime { get; set; }
        /// <summary>
        /// Raw JSON text kept in the database column. It is left out of JSON output, where JValues
        /// appears under the name "Values" instead. The setter re-parses: blank text gives an empty
        /// JObject. A parse failure is swallowed, so m_Values holds the new text while JValues
        /// keeps its previous object. Assigning JValues directly does not update this string.
        /// </summary>
        [JsonIgnore]
        public string Values
        {
            get => m_Values;
            set
            {
                m_Values = value;
                try
                {
                    if(string.IsNullOrWhiteSpace(m_Values))
                    {
                        JValues = new JObject();
                    }
                    else
                    {
                        JValues = JObject.Parse(m_Values);
                    }
                }
                catch(Exception Ex)
                {
                    
                }
            }
        }
        /// <summary>
        /// The field initializer does not run the setter, so JValues gets its starting object from
        /// the constructor.
        /// </summary>
        string m_Values = "";

        /// <summary>
        /// [Ignore] keeps the parsed object out of the SQLite table. JsonProperty gives it the JSON
        /// name "Values", so the payload carries a nested object rather than a string.
        /// </summary>
        [JsonProperty(PropertyName = "Values")]
        [Ignore]
        public JObject JValues { get; set; }
        public HistoryActions ActionID { get; set; }
        /// <summary>
        /// Kept only in the local database; JsonIgnore leaves it out of serialized output.
        /// </summary>
        [JsonIgnore]
        public bool Sent { get; set; }
        /// <summary>
        /// The opposite of Sent: serialized but not stored, because [Ignore] keeps it out of the
        /// table.
        /// </summary>
        [Ignore]
        public string UtcDateTimeSavedOnServer { get; set; } = "";

        /// <summary>
        /// Unknown numeric IDs start at -1 and text fields start empty. The action defaults to
        /// Create, and JValues starts as an empty object so it is never null on a fresh item.
        /// </summary>
        public HistoryItem()
        {
            FeatureGUID = "";
            FeatureClassID = -1;
            SessionGUID = "";
            UserID = -1;
            UtcDateTime = "";
            ActionID = HistoryActions.Create;
            JValues = new JObject();
        }

        /// <summary>
        /// Two items are equal when feature, class, session, user, timestamp and action all match.
        /// HistoryID, Values and Sent are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            HistoryItem otherValue = obj as HistoryItem;
            if(otherValue != null)
            {
                return (otherValue.FeatureGUID == FeatureGUID
                    && otherValue.FeatureClassID == FeatureClassID
                    && otherValue.SessionGUID == SessionGUID
                    && otherValue.UserID == UserID
                    && otherValue.UtcDateTime == UtcDateTime
                    && otherValue.ActionID == ActionID);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the same six fields that Equals compares, through a ValueTuple, so equal items
        /// always give equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new System.ValueTuple<string, int, string, int, string, HistoryActions>(FeatureGUID, FeatureClassID, SessionGUID, UserID, UtcDateTime, ActionID);
            return hashCode.GetHashCode();
        }
    }

    /// <summary>
    /// A collecting session stored in the "Sessions" table. Its ID is also the source of the
    /// feature IDs made during the session.
    /// </summary>
    [Table("Sessions")]
    public class SessionItem
    {
        /// <summary>
        /// The key is the generated base64 ID string, not an auto-increment number.
        /// </summary>
        [PrimaryKey]
        public string SessionGUID { get; set; }

        public int UserID { get; set; }
        public string StartUtcDateTime { get; set; }
        public string EndUtcDateTime { get; set; }
        public bool Closed { get; set; }
        public int ProjectID { get; set; }

        /// <summary>
        /// Stored JSON text for the device metadata. The setter deserializes only while
        /// MetadataObject reports Empty and the text is not "". After that, later assignments only
        /// store the text. Deserialization errors are swallowed and leave MetadataObject unchanged.
        /// </summary>
        [JsonIgnore]
        public string Metadata
        {
            get => m_Metadata;
            set
            {
                m_Metadata = value;
                if(MetadataObject.Empty && m_Metadata != "")
                {
                    try
                    {
                        MetadataObject = JsonConvert.DeserializeObject<SessionMetadata>(m_Metadata);
                    }
                    catch(Exception Ex)
                    {

                    }
                }
            }
        }
        string m_Metadata = "";

        /// <summary>
        /// Not stored in the table, but serialized as a nested "Metadata" object.
        /// </summary>
        [JsonProperty(PropertyName = "Metadata")]
        [Ignore]
        public SessionMetadata MetadataObject { get; set; } = new SessionMetadata();

        /// <summary>
        /// Bit 0 (value 1) of Flags.
        /// </summary>
        [Ignore, JsonIgnore]
        public static int FLAG_HAS_TRACE { get; } = 0b1;
        /// <summary>
        /// Bit mask stored in the column named "HasPosition". For example, 3 means both
        /// FLAG_HAS_TRACE and FLAG_IS_SENT are set.
        /// </summary>
        [JsonIgnore]
        [Column("HasPosition")]
        public int Flags { get; set; }

        /// <summary>
        /// Bit 1 (value 2) of Flags.
        /// </summary>
        [Ignore, JsonIgnore]
        public static int FLAG_IS_SENT { get; } = 0b10;

        [JsonIgnore]
        public bool HasData { get; set; }

        /// <summary>
        /// Held in memory only; it is not written to the table or to JSON.
        /// </summary>
        [Ignore, JsonIgnore]
        public DateTime StartTimeStamp { get; set; }

        /// <summary>
        /// The random 24-bit part of the session ID, reused by CreateFeatureID. Only the
        /// constructors here set it; the parameterless one leaves it 0.
        /// </summary>
        [JsonIgnore]
        ulong SessionSubID;

        /// <summary>
        /// Starts a new session. It copies the start time by ticks (the copy has Kind Unspecified)
        /// and formats it with the invariant culture as "yyyy-MM-dd HH:mm:ss", with no time-zone
        /// conversion. The end time equals the start time until changed. It then builds the ID from
        /// a fresh random sub-ID and fills and serializes the device metadata.
        /// </summary>
        public SessionItem(int _UserID, int _ProjectID, DateTime _StartTime)
        {
            UserID = _UserID;
            ProjectID = _ProjectID;
            StartTimeStamp = new DateTime(_StartTime.Ticks);
            StartUtcDateTime = _StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            EndUtcDateTime = StartUtcDateTime;

            SessionSubID = CreateRandomSubID();
            SessionGUID = CreateID(true, SessionSubID, UserID);
            Closed = false;
            Flags = 0;
            Metadata = "";

            GetDeviceInfo();
        }
        /// <summary>
        /// Used when a session is built from stored or received data. StartTimeStamp is set to the
        /// current time, not taken from StartUtcDateTime.
        /// </summary>
        public SessionItem()
        {
            UserID = 0;
            ProjectID = 0;

            SessionSubID = 0;
            SessionGUID = "";
            StartUtcDateTime = "";
            EndUtcDateTime = "";
            Closed = false;
            StartTimeStamp = DateTime.UtcNow;
            Metadata = "";
        }

        /// <summary>
        /// The upper bound of Random.Next is exclusive, so the result is 0 to 16777214. That fits
        /// in the low 24 bits that CreateID leaves free below the shifted seconds.
        /// </summary>
        static ulong CreateRandomSubID()
        {
            return (ulong)new Random().Next(0, 0xFFFFFF);
        }

        /// <summary>
        /// Uses the 2001 epoch together with this session's sub-ID and user byte. Two calls within
        /// the same second therefore return the same string.
        /// </summary>
        public string CreateFeatureID()
        {
            return CreateID(false, SessionSubID, UserID);
        }

        /// <summary>
        /// Makes a standalone ID with the 2000 epoch, a random sub-ID and a random user byte from 0
        /// to 254.
        /// </summary>
        public static string CreatureUniqueID()
        {
            ulong SubID = CreateRandomSubID();
            int userID = new Random().Next(0, 0xFF);
            return CreateID(true, SubID, userID);
        }

        /// <summary>
        /// Builds the ID string. It counts whole seconds since 2000-01-01 when random is true, or
        /// since 2001-01-01 otherwise, shifts them left 24 bits and ORs in the sub-ID. The 8 ID
        /// bytes follow a leading byte holding the low 8 bits of userID. Example: 100 seconds and
        /// sub-ID 5 give 100&lt;&lt;24 | 5 = 1677721605.
        /// </summary>
        static string CreateID(bool random, ulong subID, int userID)
        {
            ulong seconds = (ulong)(DateTime.UtcNow - new DateTime(2001, 01, 01)).TotalSeconds;
            if(random)
            {
                seconds = (ulong)(DateTime.UtcNow - new DateTime(2000, 01, 01)).TotalSeconds;
            }
            seconds = seconds << 24;
            ulong ID = (seconds | subID);

            // Nine bytes encode to exactly 12 base64 characters with no '=' padding. GetTimeStamp
            // relies on this 12-character length.
            byte[] temp = new byte[9];
            // BitConverter uses the machine byte order, and GetTimeStamp reads the bytes back
            // assuming least-significant first.
            var idBytes = BitConverter.GetBytes(ID);
            Array.Copy(idBytes, 0, temp, 1, 8);
            temp[0] = (byte)userID;

            // Swapping '/' and '+' for '_' and '-' keeps the ID free of characters that have
            // meaning in paths and URLs. GetTimeStamp reverses the swap.
            return Convert.ToBase64String(temp).Replace('/', '_').Replace('+', '-');
        }

        /// <summary>
        /// Recovers the creation time from an ID. It undoes the character swap, requires exactly 12
        /// characters and decodes 9 bytes. Bytes 1 to 3 are the 24-bit sub-ID and are skipped with
        /// the user byte. Bytes 4 to 8 are summed least-significant first into seconds, which are
        /// added to 2000-01-01 as UTC. Example: bytes 4 to 8 of 100,0,0,0,0 give 2000-01-01
        /// 00:01:40. A null argument throws before the try block.
        /// </summary>
        public static DateTime? GetTimeStamp(string sessionGUID)
        {
            string temp = sessionGUID.Replace('_', '/').Replace('-', '+');
            if(temp.Length != 12)
            {
                return null;
            }

            try
            {
                byte[] dataArray = Convert.FromBase64String(temp);

                ulong longTemp = 0;
                //First byte is userID, discard
                for(int i = 4; i < dataArray.Length; i++)
                {
                    // Byte i contributes dataArray[i] × 256^(i−4), rebuilding ID >> 24, the
                    // seconds field.
                    longTemp += (ulong)(dataArray[i] * (ulong)Math.Pow(2, (i-4)*8));
                }

                // The 2000 epoch matches IDs built with random set to true, which includes session
                // IDs.
                long ticks = (long)(longTemp * (ulong)TimeSpan.TicksPerSecond) + new DateTime(2000, 01, 01).Ticks;
                DateTime precedent = new DateTime(ticks, DateTimeKind.Utc);

                return new DateTime?(precedent);
            }
            catch(Exception err)
            {
                // Text that is not valid base64 throws FormatException, which ends up here as
                // null.
                return null;
            }
        }

        /// <summary>
        /// An ID passes when it has 12 characters and decodes. Its contents are not checked
        /// further.
        /// </summary>
        public static bool IsValidID(string sessionGUID)
        {
            return GetTimeStamp(sessionGUID) != null;
        }

        public DateTime? GetTimeStamp()
        {
            return GetTimeStamp(SessionGUID);
        }

        /// <summary>
        /// Fills the metadata with the app name, "version.build" from the global
        /// VersionAndBuildInfo service, and the Xamarin.Essentials device manufacturer, model, OS
        /// version, platform and idiom. Platforms and idioms it does not list map to Unknown. It
        /// finally serializes the object back into Metadata, so the stored column matches it. A
        /// serialization error is swallowed and Metadata keeps its previous text.
        /// </summary>
        public void GetDeviceInfo()
        {
            if(MetadataObject == null)
            {
                MetadataObject = new SessionMetadata();
            }

            MetadataObject.ApplicationName = App.AppNameToShow;

            var versionService = DependencyService.Get<VersionAndBuildInfo>(DependencyFetchTarget.GlobalInstance);
            MetadataObject.ApplicationVersion = versionService.GetVersionNumber() + "." + versionService.GetBuildNumber();
            MetadataObject.DeviceManufacturer = DeviceInfo.Manufacturer;
            MetadataObject.DeviceModel = DeviceInfo.Model;
            MetadataObject.OSVersion = DeviceInfo.VersionString;

            if(DeviceInfo.Platform == DevicePlatform.Android)
                MetadataObject.DevicePlatform = CollectorDevicePlatform.Android;
            else if(DeviceInfo.Platform == DevicePlatform.iOS)
                MetadataObject.DevicePlatform = CollectorDevicePlatform.iOS;
            else if(DeviceInfo.Platform == DevicePlatform.UWP)
                MetadataObject.DevicePlatform = CollectorDevicePlatform.UWP;
            else
                MetadataObject.DevicePlatform = CollectorDevicePlatform.Unknown;

            if(DeviceInfo.Idiom == DeviceIdiom.Desktop)
                MetadataObject.DeviceIdiom = CollectorDeviceIdiom.Desktop;
            else if(DeviceInfo.Idiom == DeviceIdiom.Phone)
                MetadataObject.DeviceIdiom = CollectorDeviceIdiom.Phone;
            else if(DeviceInfo.Idiom == DeviceIdiom.Tablet)
                MetadataObject.DeviceIdiom = CollectorDeviceIdiom.Tablet;
            else
                MetadataObject.DeviceIdiom = CollectorDeviceIdiom.Unknown;

            try
            {
                Metadata = JsonConvert.SerializeObject(MetadataObject);
            }
            catch(Exception Ex)
            {
            }
        }
    }

    /// <summary>
    /// A single version number plus the server save time, stored in the "Info" table. No primary
    /// key is declared. The parameterless constructor starts at version 1.
    /// </summary>
    [Table("Info")]
    public class InfoItem
    {
        public int Version { get; set; }
        public string UtcDateTimeSavedOnServer { get; set; }

        public InfoItem()
        {
            Version = 1;
            UtcDateTimeSavedOnServer = "";
        }
        public InfoItem(int _Version)
        {
            Version = _Version;
            UtcDateTimeSavedOnServer = "";
        }
    }

    /// <summary>
    /// One recorded position of a session, stored in the "Positions" table and linked by
    /// SessionGUID.
    /// </summary>
    [Table("Positions")]
    public class TraceItem
    {
        [PrimaryKey, AutoIncrement]
        public int? PositionID { get; set; }
        public string SessionGUID { get; set; }
        public string UtcDateTime { get; set; }
        /// <summary>
        /// Stored GeoJSON-style text, exposed in JSON through JGeometry. Unlike HistoryItem.Values,
        /// blank text gives a null object rather than an empty one. Parse errors are swallowed and
        /// the previous JGeometry is kept.
        /// </summary>
        [JsonIgnore]
        public string Geometry
        {
            get => m_Geometry;
            set
            {
                m_Geometry = value;
                try
                {
                    JGeometry = string.IsNullOrWhiteSpace(m_Geometry) ? null : JObject.Parse(m_Geometry);
                }
                catch (Exception Ex)
                {

                }
            }
        }
        string m_Geometry;
        [Ignore]
        [JsonProperty(PropertyName = "Geometry")]
        public JObject JGeometry { get; set; }

        /// <summary>
        /// The setter has already parsed the text once. The extra JObject.Parse throws on blank or
        /// malformed geometry, so this constructor rejects input that the setter alone would
        /// accept.
        /// </summary>
        public TraceItem(string _SessionGUID, string _UtcDateTime, string _Geometry)
        {
            SessionGUID = _SessionGUID;
            UtcDateTime = _UtcDateTime;
            Geometry = _Geometry;
            JGeometry = JObject.Parse(_Geometry);
        }
        /// <summary>
        /// Blank geometry, so JGeometry stays null.
        /// </summary>
        public TraceItem()
        {
            SessionGUID = "";
            UtcDateTime = "";
            Geometry = "";
        }
    }

    /// <summary>
    /// Bindable state for one attribute of a feature being edited. It holds the value, its allowed
    /// values and the result of validating it against its definition.
    /// </summary>
    public class AttributeItem : INotifyPropertyChanged
    {
        private object _AttributeValue;
        public string Name { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Validation runs only once AttrDef is set. The first assignment in the constructor comes
        /// before AttrDef, so it only stores the value. Every assignment raises PropertyChanged,
        /// including those made during construction.
        /// </summary>
        public object AttributeValue
        {
            get => _AttributeValue;
            set
            {
                _AttributeValue = value;
                if(AttrDef != null)
                {
                    IsValid = IsValidAttribute();
                }
                OnPropertyChanged("AttributeValue");
            }
        }
        /// <summary>
        /// Allowed values copied from the definition for Double and Text formats; empty for all
        /// other formats.
        /// </summary>
        public List<object> DataDomain { get; set; }
        /// <summary>
        /// Recomputed on each value change after construction, but no PropertyChanged is raised for
        /// it.
        /// </summary>
        public bool IsValid { get; private set; }
        public bool IsVisible { get; set; }
        public bool HasChanged { get; set; }
        public AttributeDefinition AttrDef { get; private set; }
        bool m_IsBusy;
        public bool IsBusy
        {
            get => m_IsBusy;
            set
            {
                m_IsBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Filled by IsValidAttribute with the reason for the last failed check, or cleared when a
        /// check starts.
        /// </summary>
        string m_InvalidityMessage = string.Empty; 
        public string InvalidityMessage
        {
            get => m_InvalidityMessage;
            set => m_InvalidityMessage = value;
        }

        /// <summary>
        /// The empty-delegate initializer means there is always at least one handler, so
        /// OnPropertyChanged can invoke the event without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// For a new feature with no value yet, so last answers and defaults get applied.
        /// </summary>
        public AttributeItem(int id, AttributeDefinition _AttrDef)
            : this(id, _AttrDef, null, true)
        {
        }

        /// <summary>
        /// Sets the name and raw value first, then AttrDef. It then applies the per-format starting
        /// value and domain, and validates once at the end. Seeding happens only when the value is
        /// null and isNewFeature is true.
        /// </summary>
        public AttributeItem(int id, AttributeDefinition _AttrDef, object _AttributeValue, bool isNewFeature = false)
        {
            Id = id;
            Name = _AttrDef.Name;
            AttributeValue = _AttributeValue;
            AttrDef = _AttrDef;
            DataDomain = new List<object>();

            // Double precedence: the remembered last value first, then the default unless
            // auto-increment already has a last value, then auto-increment. A default is still
            // used with auto-increment when no last value exists yet.
            if (AttrDef.Format == AttributeFormat.Double)
            {
                if (AttributeValue == null & isNewFeature)
                {
                    if (AttrDef.RememberLastAnswer && AttrDef.Double.LastValue != null)
                    {
                        AttributeValue = AttrDef.Double.LastValue;
                    }
                    else if (AttrDef.Double.Default != null && (AttrDef.Double.AutoIncrement == false || AttrDef.Double.LastValue == null))
                    {
                        AttributeValue = AttrDef.Double.Default.Value;
                    }
                    else if (AttrDef.Double.AutoIncrement)
                    {
                        // Auto-increment adds 1 to the last value, or to -1 when there is none, so
                        // the first value is 0. Example: last value 7 with Max 5 gives 8, which is
                        // clamped to 5.
                        double increment = (AttrDef.Double.LastValue ?? -1) + 1;
                        if (AttrDef.Double.Limits != null && increment > AttrDef.Double.Limits.Max)
                        {
                            increment = AttrDef.Double.Limits.Max;
                        }
                        if (AttrDef.Double.Limits != null && increment < AttrDef.Double.Limits.Min)
                        {
                            increment = AttrDef.Double.Limits.Min;
                        }
                        AttributeValue = increment;
                    }
                }

                // The domain is copied whether or not the feature is new.
                if (AttrDef.Double.DataDomain != null)
                {
                    foreach (double value in AttrDef.Double.DataDomain)
                    {
                        DataDomain.Add(value);
                    }
                }
            }
            else if (AttrDef.Format == AttributeFormat.Bool)
            {
                // Bool uses the remembered answer, then the default. Otherwise it stays null.
                if (AttributeValue == null & isNewFeature)
                {
                    if (AttrDef.RememberLastAnswer && AttrDef.Bool.LastValue != null)
                    {
                        AttributeValue = AttrDef.Bool.LastValue;
                    }
                    else if (AttrDef.Bool.Default != null)
                    {
                        AttributeValue = AttrDef.Bool.Default.Value;
                    }
                }
            }
            else if (AttrDef.Format == AttributeFormat.Text)
            {
                // Text uses the remembered answer, then the default. An empty default string is
                // not applied.
                if (AttributeValue == null & isNewFeature)
                {
                    if (AttrDef.RememberLastAnswer && AttrDef.Text.LastValue != null)
                    {
                        AttributeValue = AttrDef.Text.LastValue;
                    }
                    else if (AttrDef.Text.Default != null && AttrDef.Text.Default.Value != "")
                    {
                        AttributeValue = AttrDef.Text.Default.Value;
                    }
                }
                

                if (AttrDef.Text.DataDomain != null)
                {
                    foreach (string value in AttrDef.Text.DataDomain)
                    {
                        DataDomain.Add(value);
                    }
                }
            }
            else if (AttrDef.Format == AttributeFormat.Date)
            {
                // Any existing value must be a string that DateTime.TryParse accepts under the
                // current culture. Anything else, including a value that is already a DateTime,
                // becomes null.
                if (AttributeValue != null)
                {
                    string aString = AttributeValue as string;
                    if(aString != null && DateTime.TryParse(aString, out DateTime parsedDate))
                    {
                        AttributeValue = parsedDate;
                    }
                    else
                    {
                        AttributeValue = null;
                    }
                }

                // The default applies only to new features whose value ended up null, including
                // one dropped because it did not parse.
                if (AttrDef.Date.Default != null && AttributeValue == null & isNewFeature)
                {
                    AttributeValue = AttrDef.Date.Default.Value;
                }
            }
            else if (AttrDef.Format == AttributeFormat.Time)
            {
                // Same rule as dates, using TimeSpan.TryParse, so a non-string value becomes null.
                if (AttributeValue != null)
                {
                    string aString = AttributeValue as string;
                    if (aString != null && TimeSpan.TryParse(aString, out TimeSpan parsedTime))
                    {
                        AttributeValue = parsedTime;
                    }
                    else
                    {
                        AttributeValue = null;
                    }
                }

                if (AttrDef.Time.Default != null && AttributeValue == null & isNewFeature)
                {
                    // The time default is stored as a DateTime, so only its time of day is kept.
                    AttributeValue = AttrDef.Time.Default.Value.TimeOfDay;
                }
            }

            // AttrDef is set now, so this is the first real validation of the value.
            IsValid = IsValidAttribute();
        }

        /// <summary>
        /// Checks either the current value or a candidate passed with WithNewValue. The candidate
        /// is not assigned, but InvalidityMessage is still overwritten. Checks return at the first
        /// failure, so the message describes only that failure.
        /// </summary>
        public bool IsValidAttribute(bool WithNewValue = false, object NewAttributeValue = null)
        {
            InvalidityMessage = string.Empty; //On commence par effacer le message d'invalidité pour être sûr d'en connaître la bonne valeur en fin de procédure.

            // Metadata attributes other than antenna height are not entered by the user.
            if(AttrDef.Format == AttributeFormat.Metadata && AttrDef.Metadata.Info != MetadataInfo.AntennaHeightM)
            {
                //Metadata and not AntennaHeightM is always valid because it's no input attribute
                return true;
            }

            object value;
            if (WithNewValue)
            {
                value = NewAttributeValue;
            }
            else
            {
                value = AttributeValue;
            }

            // A null antenna height is accepted. Otherwise NullPermitted decides, and pictures get
            // their own message.
            if (value == null)
            {
                if(AttrDef.Format == AttributeFormat.Metadata && AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM)
                {
                    return true;
                }
                if (AttrDef.NullPermitted == false)
                {
                    if (AttrDef.Format == AttributeFormat.Picture)
                    {
                        InvalidityMessage = Resources.Language.Collecting_Warning_EmptyPicture;
                    }
                    else
                    {
                        InvalidityMessage = Resources.Language.Collecting_Warning_EmptyAttribute;
                    }
                }
                return AttrDef.NullPermitted;
            }

            if (AttrDef.Format == AttributeFormat.Double)
            {
                if (AttrDef.Double.Limits != null)
                {
                    // Limits are inclusive: with Min 0 and Max 10, both 0 and 10 pass and 10.5
                    // fails.
                    if (Convert.ToDouble(value) < AttrDef.Double.Limits.Min || Convert.ToDouble(value) > AttrDef.Double.Limits.Max)
                    {
                        InvalidityMessage = string.Format(Resources.Language.Collecting_Warning_NumAttributeValidityRange, AttrDef.Double.Limits.Min.ToString(), AttrDef.Double.Limits.Max.ToString());
                        return false;
                    }
                }

                // An empty domain list places no restriction on the value. Matching is exact
                // double equality.
                if (AttrDef.Double.DataDomain != null && AttrDef.Double.DataDomain.Count > 0)
                {
                    bool IsValid = false;
                    foreach (double value2 in AttrDef.Double.DataDomain)
                    {
                        if (value2 == Convert.ToDouble(value))
                        {
                            IsValid = true;
                            break;
                        }
                    }

                    if (IsValid == false)
                    {
                        InvalidityMessage = Resources.Language.Collecting_Warning_InvalidValue;
                        return false;
                    }
                }

                return true;
            }
            else if (AttrDef.Format == AttributeFormat.Text)
            {
                // A Text attribute whose value is not a string skips every check below and reaches
                // the final return true.
                string aString = value as string;
                if (aString != null)
                {
                    if (AttrDef.Text.Regex != null && AttrDef.Text.Regex != string.Empty)
                    {
                        // A pattern whose first two '@'-separated parts match the special marker,
                        // ignoring case, hands validation to VerifCAB. Its result is returned
                        // directly and the length, regex and domain checks are skipped.
                        string[] cabCheck = AttrDef.Text.Regex.Split('@');
                        if (cabCheck.Length > 1 && 
                            cabCheck[0].ToLowerInvariant() == "cab" &&
                            cabCheck[1].ToLowerInvariant() == "torvoza")
                        {
                            // Set before the call so the message is already in place if VerifCAB
                            // returns false.
                            InvalidityMessage = Resources.Language.Collecting_Warning_InvalidValue;
                            return SpecialAttributeValidators.VerifCAB(aString, out string cabValue, out int seqNo);
                        }
                    }

                    // An empty string counts as missing, so NullPermitted decides it just as it
                    // does for null.
                    if (aString == string.Empty)
                    {
                        if (AttrDef.NullPermitted == false)
                        {
                            InvalidityMessage = Resources.Language.Collecting_Warning_EmptyAttribute;
                            return false;
                        }
                        return true;
                    }

                    // A Max of 0 means there is no upper bound. Example: Min 3, Max 0 and "ab"
                    // fail with the minimum-length message for 3.
                    if (AttrDef.Text.Length != null)
                    {
                        if (aString.Length < AttrDef.Text.Length.Min || (aString.Length > AttrDef.Text.Length.Max && AttrDef.Text.Length.Max != 0))
                        {
                            // Equal bounds mean an exact length. Min 1 uses the single-character
                            // wording, and larger values use the X-characters wording.
                            if(AttrDef.Text.Length.Min == AttrDef.Text.Length.Max)
                            {
                                if(AttrDef.Text.Length.Min == 1)
                                {
                                    InvalidityMessage = Resources.Language.Collecting_Warning_TextAttribute1Character;
                                }
                                else if(AttrDef.Text.Length.Min > 1)
                                {
                                    InvalidityMessage = string.Format(Resources.Language.Collecting_Warning_TextAttributeXCharacters,AttrDef.Text.Length.Min.ToString());
                                }
                            }
                            else if(AttrDef.Text.Length.Max == 0)
                            {
                                if (AttrDef.Text.Length.Min == 1)
                                {
                                    InvalidityMessage = Resources.Language.Collecting_Warning_TextAttributeMin1Character;
                                }
                                else
                                {
                                    InvalidityMessage = string.Format(Resources.Language.Collecting_Warning_TextAttributeMinCharacters, AttrDef.Text.Length.Min.ToString());
                                }
                            }
                            else
                            {
                                InvalidityMessage = string.Format(Resources.Language.Collecting_Warning_TextAttributeCharactersRange, AttrDef.Text.Length.Min.ToString(), AttrDef.Text.Length.Max.ToString());
                            }
                            return false;
                        }
                    }

                    // The stored pattern may use /pattern/flags form, so it is converted before
                    // matching.
                    if (AttrDef.Text.Regex != null && AttrDef.Text.Regex != string.Empty)
                    {
                        var dotNetRegex = MakeDotNetRegex(AttrDef.Text.Regex);
                        if (System.Text.RegularExpressions.Regex.IsMatch(aString, dotNetRegex) == false)
                        {
                            InvalidityMessage = Resources.Language.Collecting_Warning_TextAttributeRegex;
                            return false;
                        }
                    }

                    // Domain matching uses ordinal string equality, so case and spacing must match
                    // exactly.
                    if (AttrDef.Text.DataDomain != null && AttrDef.Text.DataDomain.Count > 0)
                    {
                        bool IsValid = false;
                        foreach (string value2 in AttrDef.Text.DataDomain)
                        {
                            if (value2 == aString)
                            {
                                IsValid = true;
                                break;
                            }
                        }

                        if (IsValid == false)
                        {
                            InvalidityMessage = Resources.Language.Collecting_Warning_InvalidValue;
                            return false;
                        }
                    }

                    return true;
                }
            }
            else if (AttrDef.Format == AttributeFormat.Metadata && AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM)
            {
                // The antenna height must lie within the inclusive metadata limits in meters.
                if (Convert.ToDouble(value) < AttrDef.Metadata.AntennaHeightLimitsM.Min || Convert.ToDouble(value) > AttrDef.Metadata.AntennaHeightLimitsM.Max)
                {
                    InvalidityMessage = string.Format(Resources.Language.Collecting_Warning_NumAttributeValidityRange, AttrDef.Metadata.AntennaHeightLimitsM.Min, AttrDef.Metadata.AntennaHeightLimitsM.Max);
                    return false;
                }
            }

            // Non-null values of formats with no specific checks (for example Bool, Date, Time,
            // Picture) are valid.
            return true;
        }

        /// <summary>
        /// Turns the value into display text. Null gives "". Typed Bool, Date, Double and Time
        /// values get fixed formats. Metadata values go through a converter chosen by their kind.
        /// Any other string is returned as is, and everything else gives "".
        /// </summary>
        public string GetAttributeValueAsStringToPresent(PresentationDefinition presentationDefinition = null)
        {
            if (AttributeValue == null)
            {
                return "";
            }

            if (AttrDef.Format == AttributeFormat.Bool && AttributeValue is bool boolAnswer)
            {
                // bool.ToString gives "True" or "False".
                return boolAnswer.ToString();
            }

            if (AttrDef.Format == AttributeFormat.Date && AttributeValue is DateTime dateTimeAnswer)
            {
                return dateTimeAnswer.ToString("yyyy-MM-dd");
            }

            if (AttrDef.Format == AttributeFormat.Double && AttributeValue is double doubleAnswer)
            {
                return doubleAnswer.ToString();
            }

            if (AttrDef.Format == AttributeFormat.Time && AttributeValue is TimeSpan timeAnswer)
            {
                // Only hours, minutes and seconds are shown; any whole days in the TimeSpan are
                // not.
                return timeAnswer.ToString("hh\\:mm\\:ss");
            }

            if (AttrDef.Format == AttributeFormat.Metadata)
            {
                bool measureInImperial = presentationDefinition == null ? false : presentationDefinition.MeasureUnit == MeasureUnitDefinition.Imperial;
                bool measureInUSSurvey = presentationDefinition == null ? false : presentationDefinition.MeasureUnit == MeasureUnitDefinition.USSurvey;

                // Read from the projection manager on every call, so the result follows the
                // current mapping.
                bool isGeo = ProjectionManager.Singleton().CurrentMappingIsGeo;

                Xamarin.Forms.IValueConverter converter = null;
                object converterParameter = null;

                // Metadata kinds not listed here leave converter null and fall through to the
                // string check below.
                switch(AttrDef.Metadata.Info)
                {
                    case MetadataInfo.AntennaHeightM:
                    case MetadataInfo.HorizontalAccuracy:
                    case MetadataInfo.Length:
                    case MetadataInfo.StdDevHgt:
                    case MetadataInfo.StdDevLat:
                    case MetadataInfo.StdDevLon:
                        converter = new LengthFormattedConverter();
                        converterParameter = presentationDefinition?.MeasureUnit;
                        break;
                    case MetadataInfo.Area:
                        converter = new AreaWithUnitConverter();
                        // With no presentation definition, square meters are used.
                        converterParameter = presentationDefinition?.AreaUnit ?? AreaUnitDefinition.SquareMeter;
                        break;
                    case MetadataInfo.SatCount:
                    case MetadataInfo.VerticesCount:
                        converter = new ConverterIntegerNumericToString();
                        break;
                    case MetadataInfo.Duration:
                        converter = new ConverterFloatSecondsToString();
                        converterParameter = new int?(0);
                        break;
                    case MetadataInfo.PDOP:
                    case MetadataInfo.HDOP:
                        converter = new ConverterFloatNumericToString();
                        converterParameter = new int?(1);
                        break;
                    case MetadataInfo.CreatedDateTime:
                    case MetadataInfo.LastChangedDateTime:
                    case MetadataInfo.StartDateTime:
                        converter = new ConverterUTCStringToLocalDateTimeString();
                        break;
                    case MetadataInfo.CreatedDate:
                    case MetadataInfo.LastChangedDate:
                        converter = new ConverterUTCStringToLocalDateString();
                        break;
                    case MetadataInfo.CreatedTime:
                    case MetadataInfo.LastChangedTime:
                        converter = new ConverterUTCStringToLocalTimeString();
                        break;
                    case MetadataInfo.SolutionType:
                        converter = new ConverterSolutionType();
                        break;
                    case MetadataInfo.Source:
                        converter = new ConverterPositionSource();
                        break;
                    case MetadataInfo.LatY:
                    case MetadataInfo.LonX:
                        converter = new ConverterFloatNumericToString();
                        // Coordinates get a parameter of 8 when the current mapping is geographic,
                        // and 3 otherwise.
                        converterParameter = isGeo ? 8 : 3;
                        break;
                    case MetadataInfo.EllipsoidHeight:
                    case MetadataInfo.GeoidUndulation:
                    case MetadataInfo.MSLHeight:
                        converter = new ConverterFloatNumericToString();
                        converterParameter = 3;
                        break;
                }

                if(converter != null)
                {
                    // The converter receives the current culture, so the text can differ between
                    // devices with different settings.
                    return (string)converter.Convert(AttributeValue, null, converterParameter, CultureInfo.CurrentCulture);
                }
            }

            if (AttributeValue is string stringValue)
            {
                return stringValue;
            }

            return "";
        }

        /// <summary>
        /// Turns a /pattern/flags expression into .NET form, carrying i, m, s and x as an inline
        /// option group and dropping any other flag. Example: "/^ab+$/i" becomes "(?i)^ab+$". Text
        /// without any '/' is returned unchanged.
        /// </summary>
        private string MakeDotNetRegex(string originalRegex)
        {
            if (originalRegex.IndexOf("/") == -1)
            {
                return originalRegex;
            }

            string mainRexex;
            string modifiers = "";
            // Everything after the last '/' is read as flags. For example, "a/b" gives flags "b"
            // and pattern "a".
            int lastIndex = originalRegex.LastIndexOf("/");
            // When the only '/' is at index 0, there are no flags, and the leading slash is
            // removed below.
            if (lastIndex > 0)
            {
                if (lastIndex < originalRegex.Length - 1)
                {
                    modifiers = originalRegex.Substring(lastIndex + 1);
                }
                mainRexex = originalRegex.Substring(0, lastIndex);
            }
            else
            {
                mainRexex = originalRegex;
            }

            if (mainRexex.IndexOf("/") == 0)
            {
                mainRexex = mainRexex.Remove(0, 1);
            }

            if (modifiers.Length > 0)
            {
                string dotNetModifiers = "";
                if (modifiers.IndexOf("i") != -1)
                {
                    dotNetModifiers += "i";
                }
                if (modifiers.IndexOf("m") != -1)
                {
                    dotNetModifiers += "m";
                }
                if (modifiers.IndexOf("s") != -1)
                {
                    dotNetModifiers += "s";
                }
                if (modifiers.IndexOf("x") != -1)
                {
                    dotNetModifiers += "x";
                }
                if (dotNetModifiers.Length > 0)
                {
                    // Prefixes the pattern with an inline option group, such as "(?im)", which
                    // .NET applies to the whole expression.
                    mainRexex = "(?" + dotNetModifiers + ")" + mainRexex;
                }
            }

            return mainRexex;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Invokes the event directly; the empty-delegate initializer keeps it from being null.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
