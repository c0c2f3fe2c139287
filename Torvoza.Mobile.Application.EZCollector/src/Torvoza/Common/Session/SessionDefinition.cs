/*
 * Serializable records for sessions: summaries and lists, device metadata, RT sessions with their
 * forms and features, and PP sessions with per-feature locations. Classes carry Newtonsoft.Json
 * and XmlSerializer attributes. Enum values travel as text through paired string and enum
 * properties whose setters update each other. Specified properties let XmlSerializer skip empty
 * elements. Validity is checked top-down: a session needs a non-blank GUID and every feature must
 * report Valid, which in turn asks its locations.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Torvoza.Common.Session
{
    /// <summary>
    /// App and device that produced a session, plus a nearby longitude and latitude.
    /// </summary>
    [Serializable()]
    public class SessionMetadata
    {
        [JsonProperty]
        [XmlAttribute]
        public string ApplicationName { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string ApplicationVersion { get; set; } = null;

        /// <summary>
        /// The enum field is the working value and devicePlatformText is the serialized one; the
        /// setters below keep them in step.
        /// </summary>
        private CollectorDevicePlatform devicePlatform = CollectorDevicePlatform.Unknown;
        private string devicePlatformText = null;
        [XmlAttribute("DevicePlatform")]
        [JsonProperty("DevicePlatform")]
        public string DevicePlatformText
        {
            get => devicePlatformText;
            set
            {
                // Setting the same text is a no-op. Text that doesn't parse is still kept, so an
                // unknown platform name round-trips unchanged while DevicePlatform reads Unknown;
                // null also yields Unknown, and Enum.TryParse accepts numeric strings.
                if (devicePlatformText == value)
                {
                    return;
                }

                devicePlatformText = value;
                if (!Enum.TryParse(value, out devicePlatform))
                {
                    devicePlatform = CollectorDevicePlatform.Unknown;
                }
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public CollectorDevicePlatform DevicePlatform
        {
            get => devicePlatform;
            set
            {
                // The fields start as Unknown and null, so assigning Unknown first returns early
                // and leaves the text null.
                if (devicePlatform == value)
                {
                    return;
                }

                devicePlatform = value;
                devicePlatformText = value.ToString();
            }
        }

        /// <summary>
        /// Same text and enum pairing as the device platform.
        /// </summary>
        private CollectorDeviceIdiom deviceIdiom = CollectorDeviceIdiom.Unknown;
        private string deviceIdiomText = null;
        [XmlAttribute("DeviceIdiom")]
        [JsonProperty("DeviceIdiom")]
        public string DeviceIdiomText
        {
            get => deviceIdiomText;
            set
            {
                if (deviceIdiomText == value)
                {
                    return;
                }

                deviceIdiomText = value;
                if (!Enum.TryParse(value, out deviceIdiom))
                {
                    deviceIdiom = CollectorDeviceIdiom.Unknown;
                }
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public CollectorDeviceIdiom DeviceIdiom
        {
            get => deviceIdiom;
            set
            {
                if (deviceIdiom == value)
                {
                    return;
                }

                deviceIdiom = value;
                deviceIdiomText = value.ToString();
            }
        }

        [JsonProperty]
        [XmlAttribute]
        public string OSVersion { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string DeviceModel { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string DeviceManufacturer { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public double NearLongitudeDD { get; set; } = 0;

        [JsonProperty]
        [XmlAttribute]
        public double NearLatitudeDD { get; set; } = 0;

        /// <summary>
        /// True only with no application name and both coordinates exactly 0, so a position at 0,0
        /// counts as none; drives MetadataSpecified.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool Empty => String.IsNullOrWhiteSpace(ApplicationName) && NearLongitudeDD == 0 && NearLatitudeDD == 0;

        /// <summary>
        /// Unlike Empty, this ignores the coordinates.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool DataAvailable => !String.IsNullOrWhiteSpace(ApplicationName);
    }

    /// <summary>
    /// One session's summary: project, creating user, start and end times and device metadata.
    /// </summary>
    [Serializable()]
    public class SessionDefinition
    {
        [JsonProperty]
        [XmlAttribute]
        public string SessionGuid { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string CreatedProjectName { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public bool CreatedProjectDeleted { get; set; } = false;

        [JsonProperty]
        [XmlAttribute]
        public string CreatedUserEmail { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public bool CreatedUserDeleted { get; set; } = false;

        [JsonProperty]
        [XmlAttribute]
        public string CreatedUserFirstName { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string CreatedUserLastName { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public DateTime CreatedStartUtcDateTime { get; set; }

        [JsonProperty]
        [XmlAttribute]
        public DateTime CreatedEndUtcDateTime { get; set; }

        /// <summary>
        /// XmlSerializer writes the Metadata element only when this is true; Metadata must stay
        /// non-null because this dereferences it.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool MetadataSpecified => !Metadata.Empty;

        [XmlElement]
        public SessionMetadata Metadata { get; set; } = new SessionMetadata();
    }

    [Serializable()]
    public class SessionToRestartDefinition : SessionDefinition
    {
        [JsonProperty]
        [XmlAttribute]
        public bool Removed { get; set; } = false;
    }

    /// <summary>
    /// Adds the last user and time; LastUtcDateTime defaults to DateTime.MinValue.
    /// </summary>
    [Serializable()]
    public class SessionFoundDefinition : SessionDefinition
    {
        [JsonProperty]
        [XmlAttribute]
        public bool Removed { get; set; } = false;

        [JsonProperty]
        [XmlAttribute]
        public string LastUserEmail { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public DateTime LastUtcDateTime { get; set; } = DateTime.MinValue;
    }

    [Serializable()]
    public class SessionListDefinition
    {
        /// <summary>
        /// Get-only: XmlSerializer adds items to the existing instance, so the field is created up
        /// front and never replaced; items appear as Session elements inside Sessions.
        /// </summary>
        [XmlArrayItem("Session", typeof(SessionDefinition))]
        [XmlArray("Sessions")]
        public System.Collections.ObjectModel.Collection<SessionDefinition> Sessions => sessions;
        private readonly System.Collections.ObjectModel.Collection<SessionDefinition> sessions = new System.Collections.ObjectModel.Collection<SessionDefinition>();
    }

    [Serializable()]
    public class SessionErrorDefinition
    {
        private SessionError error = SessionError.None;
        private string errorText = null;
        [XmlAttribute("Error")]
        [JsonProperty("Error")]
        public string ErrorText
        {
            get => errorText;
            set
            {
                if (errorText == value)
                {
                    return;
                }

                errorText = value;
                // On failure Enum.TryParse leaves error at the enum's zero value, and unlike
                // SessionMetadata this goes through the Error setter: if Unknown differs from that
                // zero value, errorText is rewritten to Unknown's name and the raw input is not
                // kept.
                if (!Enum.TryParse(value, out error))
                {
                    Error = SessionError.Unknown;
                }
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public SessionError Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                errorText = value.ToString();
            }
        }

        [JsonProperty]
        [XmlAttribute]
        public string UserEmail { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public DateTime UtcDateTime { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// A recorded session: identity, project, user, time range, optional error, device metadata and
    /// the forms and features collected in it.
    /// </summary>
    [Serializable()]
    public class RTSession
    {
        /// <summary>
        /// Empty by default, which keeps Valid false until a GUID is set.
        /// </summary>
        [JsonProperty("Session")]
        [XmlAttribute("Session")]
        public string SessionGUID { get; set; } = string.Empty;

        [JsonProperty]
        [XmlAttribute]
        public string ProjectName { get; set; } = null;

        [XmlElement]
        public SessionErrorDefinition Error { get; set; } = new SessionErrorDefinition();

        [JsonProperty]
        [XmlAttribute]
        public string UserEmail { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string UserFirstName { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public string UserLastName { get; set; } = null;

        [JsonProperty]
        [XmlAttribute]
        public DateTime StartUtcDateTime { get; set; } = DateTime.MinValue;

        [JsonProperty]
        [XmlAttribute]
        public DateTime EndUtcDateTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The Error element is written only when an error is set.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool ErrorSpecified => Error.Error != SessionError.None;

        [XmlElement]
        public SessionMetadata Metadata { get; set; } = new SessionMetadata();

        [JsonIgnore]
        [XmlIgnore]
        public bool MetadataSpecified => !Metadata.Empty;

        [XmlArrayItem("Form", typeof(RTForm))]
        [XmlArray("Forms")]
        public System.Collections.ObjectModel.Collection<RTForm> Forms => rtForms;
        private readonly System.Collections.ObjectModel.Collection<RTForm> rtForms =
            new System.Collections.ObjectModel.Collection<RTForm>();

        /// <summary>
        /// Empty Forms and Features arrays are left out of the XML.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool FormsSpecified => Forms.Count > 0;

        [XmlArrayItem("Feature", typeof(RTFeature))]
        [XmlArray("Features")]
        public System.Collections.ObjectModel.Collection<RTFeature> Features => rtFeatures;
        private readonly System.Collections.ObjectModel.Collection<RTFeature> rtFeatures =
            new System.Collections.ObjectModel.Collection<RTFeature>();

        [JsonIgnore]
        [XmlIgnore]
        public bool FeaturesSpecified => Features.Count > 0;

        /// <summary>
        /// An empty feature list counts as valid; the first invalid feature returns false.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool Valid
        {
            get
            {
                if (String.IsNullOrWhiteSpace(SessionGUID))
                {
                    return false;
                }

                foreach (var feature in rtFeatures)
                {
                    if (!feature.Valid)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Delegates to each feature's location, so every Location must be non-null.
        /// </summary>
        public void UpgradeVersion()
        {
            foreach (var feature in rtFeatures)
            {
                feature.Location.UpgradeVersion();
            }
        }

        /// <summary>
        /// For each location whose SessionGUID equals this session's (ordinal, case-sensitive)
        /// calls RevertToRT on its position; locations from other sessions are left untouched.
        /// </summary>
        public void CleanSessionPP()
        {
            foreach (var feature in rtFeatures)
            {
                foreach (var location in feature.Location.Locations)
                {
                    if (location.SessionGUID == SessionGUID)
                    {
                        location.Position.RevertToRT();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Form description: feature class id, name, geometry type, and a reference system and
    /// symbology that stay null until set.
    /// </summary>
    [Serializable()]
    public class RTForm
    {
        [XmlAttribute]
        public int FeatureClassID { get; set; } = 0;

        [XmlAttribute]
        public string Name { get; set; } = null;

        private Common.Dictionary.GeometryType geometry = Common.Dictionary.GeometryType.Unknown;
        private string geometryText = null;
        [XmlAttribute("Geometry")]
        public string GeometryText
        {
            get => geometryText;
            set
            {
                if (geometryText == value)
                {
                    return;
                }

                geometryText = value;
                // As in SessionErrorDefinition, a failed parse goes through the Geometry setter
                // and can replace the raw text with Unknown's name.
                if (!Enum.TryParse(value, out geometry))
                {
                    Geometry = Common.Dictionary.GeometryType.Unknown;
                }
            }
        }

        [XmlIgnore]
        public Common.Dictionary.GeometryType Geometry
        {
            get => geometry;
            set
            {
                if (geometry == value)
                {
                    return;
                }

                geometry = value;
                geometryText = value.ToString();
            }
        }

        [XmlElement]
        public Common.Dictionary.ReferenceSystemDefinition ReferenceSystem { get; set; } = null;

        [XmlElement]
        public Common.Dictionary.SymbologyDefinition Symbology { get; set; } = null;
    }

    [Serializable()]
    public class RTFeature
    {
        [JsonProperty("Guid")]
        [XmlAttribute("Guid")]
        public string FeatureGuid { get; set; } = null;

        [JsonProperty("Form")]
        [XmlAttribute("Form")]
        public int FeatureClassId { get; set; } = 0;

        [XmlAttribute]
        public string Label { get; set; } = String.Empty;

        [XmlElement]
        public Common.Location.LocationDefinition Location { get; set; } = new Common.Location.LocationDefinition();

        /// <summary>
        /// Needs a non-blank GUID, a positive feature class id and a valid location.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool Valid
        {
            get
            {
                if (String.IsNullOrWhiteSpace(FeatureGuid) || FeatureClassId <= 0)
                {
                    return false;
                }

                if (!Location.Valid)
                {
                    return false;
                }

                return true;
            }
        }

        public void Pack()
        {
            Location.Pack();
        }

        /// <summary>
        /// Public parameterless constructor, which XmlSerializer requires once a copy constructor
        /// exists.
        /// </summary>
        public RTFeature()
        {
        }

        /// <summary>
        /// A null copy leaves the defaults. The location becomes a new LocationDefinition built
        /// from the original's, so the two features never hold the same Location reference.
        /// </summary>
        public RTFeature(RTFeature copy)
        {
            if (copy != null)
            {
                FeatureGuid = copy.FeatureGuid;
                FeatureClassId = copy.FeatureClassId;
                Label = copy.Label;
                Location = new Common.Location.LocationDefinition(copy.Location);
            }
        }
    }

    /// <summary>
    /// Per-feature lists of PPLocation entries for one session GUID, with Version defaulting to 1.
    /// </summary>
    [Serializable()]
    public class PPSession
    {
        [XmlAttribute]
        public int Version { get; set; } = 1;

        [JsonProperty("Session")]
        [XmlAttribute("Session")]
        public string SessionGuid { get; set; } = String.Empty;

        [XmlArrayItem("Feature", typeof(PPFeature))]
        [XmlArray("Features")]
        public System.Collections.ObjectModel.Collection<PPFeature> Features => ppFeatures;
        private readonly System.Collections.ObjectModel.Collection<PPFeature> ppFeatures =
            new System.Collections.ObjectModel.Collection<PPFeature>();

        /// <summary>
        /// Same rule as RTSession.Valid: non-blank GUID and every feature valid; no features
        /// passes.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool Valid
        {
            get
            {
                if (String.IsNullOrWhiteSpace(SessionGuid))
                {
                    return false;
                }

                foreach (var feature in ppFeatures)
                {
                    if (!feature.Valid)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    [Serializable()]
    public class PPFeature
    {
        [JsonProperty("Guid")]
        [XmlAttribute("Guid")]
        public string FeatureGuid { get; set; } = null;

        [JsonProperty("Form")]
        [XmlAttribute("Form")]
        public int FeatureClassId { get; set; } = 0;

        /// <summary>
        /// Get-only and created once; XmlSerializer adds parsed Location items into it.
        /// </summary>
        [XmlArrayItem("Location", typeof(PPLocation))]
        [XmlArray("Locations")]
        public System.Collections.ObjectModel.Collection<PPLocation> Locations { get; } =
            new System.Collections.ObjectModel.Collection<PPLocation>();

        /// <summary>
        /// Every PPLocation must also be valid; an empty list passes.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool Valid
        {
            get
            {
                if (String.IsNullOrWhiteSpace(FeatureGuid) || FeatureClassId <= 0)
                {
                    return false;
                }

                foreach (var location in Locations)
                {
                    if (!location.Valid)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Calls PackVertices on each location's PP object, which must be non-null.
        /// </summary>
        public void PackVertices()
        {
            foreach (var location in Locations)
            {
                location.PP.PackVertices();
            }
        }
    }
}
