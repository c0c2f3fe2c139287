/*
 * Defines the per-attribute schema objects that are read from and written to XML, with one
 * specialized settings object per value format. AttributeDefinition is the hub: assigning its
 * Format creates the matching child definition and discards every other child, so at most one of
 * Double, Text, Bool, Date, Time, Picture, Video, Sound or Metadata is non-null after a Format
 * change. Enum-valued settings are stored twice, as text for the XML attribute and as an enum for
 * code, and an unparsable text leaves the enum at Unknown so HasUnknown can report it. The
 * XxxSpecified properties follow the XmlSerializer convention of suppressing members that carry no
 * information, and IsValid walks the description, the NFC index and the active child in that
 * order.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Torvoza.Common.Dictionary
{
    [Serializable]
    public class DateAttributeDefinition : DefaultDefinition<DateTime>
    {
        /// <summary>
        /// When true the current date is used as the default; it is independent of the
        /// DefaultDefinition default value.
        /// </summary>
        [XmlAttribute]
        public bool UseCurrentAsDefault { get; set; }

        [XmlAttribute]
        public string ExportFormat { get; set; }

        /// <summary>
        /// XmlSerializer omits ExportFormat when this is false, so null and empty formats are never
        /// written.
        /// </summary>
        [XmlIgnore]
        public bool ExportFormatSpecified => !string.IsNullOrEmpty(ExportFormat);

        /// <summary>
        /// Hides rather than overrides the base method, so a call through a
        /// DefaultDefinition&lt;DateTime&gt; reference runs the base check directly; here both
        /// paths give the same result.
        /// </summary>
        public new bool IsValid()
        {
            return base.IsValid();
        }
    }

    [Serializable]
    public class TimeAttributeDefinition : DefaultDefinition<DateTime>
    {
        [XmlAttribute]
        public bool UseCurrentAsDefault { get; set; }

        public new bool IsValid()
        {
            return base.IsValid();
        }
    }

    /// <summary>
    /// Shared settings for picture, video and sound attributes; the three subclasses only give each
    /// format its own XML element type.
    /// </summary>
    [Serializable]
    public class MediaAttributeDefinition
    {
        [XmlAttribute]
        public int ExportNameAttributeID { get; set; }

        [XmlAttribute][DefaultValue(null)]
        public string ExportNamePrefix { get; set; }

        [XmlAttribute][DefaultValue(null)]
        public string ExportNameSuffix { get; set; }

        /// <summary>
        /// An ID of 0 counts as "no export name attribute", and AttributeDefinition then skips
        /// writing the element through PictureSpecified, VideoSpecified and SoundSpecified.
        /// </summary>
        [XmlIgnore]
        public bool Empty
        {
            get
            {
                return ExportNameAttributeID == 0;
            }
        }
        /// <summary>
        /// Only negative IDs are rejected; 0 (empty) is valid.
        /// </summary>
        public bool IsValid()
        {
            if (ExportNameAttributeID < 0) return false;
            return true;
        }
    }

    [Serializable]
    public class PictureAttributeDefinition : MediaAttributeDefinition
    {
    }

    [Serializable]
    public class VideoAttributeDefinition : MediaAttributeDefinition
    {
    }

    [Serializable]
    public class SoundAttributeDefinition : MediaAttributeDefinition
    {
    }

    public static class MedatadaInfoExtensions
    {
        /// <summary>
        /// True for the seven position-related metadata kinds listed below; every other
        /// MetadataInfo value, including None and Unknown, returns false.
        /// </summary>
        public static bool IsCoordinate(this MetadataInfo meta)
        {
            return
                meta == MetadataInfo.LatY ||
                meta == MetadataInfo.LonX ||
                meta == MetadataInfo.MSLHeight ||
                meta == MetadataInfo.EllipsoidHeight ||
                meta == MetadataInfo.GeoidUndulation ||
                meta == MetadataInfo.OffsetDistance ||
                meta == MetadataInfo.OffsetBearing;
        }
    }

    [Serializable]
    public class MetadataAttributeDefinition
    {
        private MetadataInfo info;
        private string infoText;

        /// <summary>
        /// On a successful parse the field is written directly, so the text keeps the spelling it
        /// was given; on failure the enum ends at Unknown.
        /// </summary>
        [XmlAttribute("Info")]
        public string InfoText
        {
            get => infoText;
            set
            {
                if (infoText == value) return;
                infoText = value;
                if (!Enum.TryParse(value, out info))
                    Info = MetadataInfo.Unknown;
            }
        }

        [XmlIgnore]
        public MetadataInfo Info
        {
            get => info;
            // Keeps the text form in sync so the next serialization writes the enum name.
            set
            {
                if (info == value) return;
                info = value;
                infoText = value.ToString();
            }
        }

        public bool HasUnknown()
        {
            return Info == MetadataInfo.Unknown;
        }

        /// <summary>
        /// Only None is rejected; Unknown passes here and is reported separately by HasUnknown.
        /// </summary>
        public bool IsValid()
        {
            return Info != MetadataInfo.None;
        }

        /// <summary>
        /// Not serialized; each instance gets its own fixed range from -0.2 to 100.
        /// </summary>
        [XmlIgnore]
        public MinMaxDefinition<double> AntennaHeightLimitsM { get; } = new MinMaxDefinition<double>
        {
            Max = 100,
            Min = -0.2
        };
    }

    [Serializable]
    public class AttributeDescriptionDefinition
    {
        private AttributeDescriptionType type;
        private string typeText;

        [XmlAttribute("Type")]
        public string TypeText
        {
            get => typeText;
            set
            {
                if (typeText == value) return;
                typeText = value;
                if (!Enum.TryParse(value, out type))
                    Type = AttributeDescriptionType.Unknown;
            }
        }

        [XmlIgnore]
        public AttributeDescriptionType Type
        {
            get => type;
            set
            {
                if (type == value) return;
                type = value;
                typeText = value.ToString();
            }
        }

        public bool HasUnknown()
        {
            return Type == AttributeDescriptionType.Unknown;
        }

        [XmlAttribute]
        public string Data { get; set; }

        /// <summary>
        /// Worked cases: None with blank Data is valid, None with Data "x" falls through to false,
        /// Unknown is valid whatever Data holds, Text needs non-blank Data, and any other type is
        /// invalid.
        /// </summary>
        public bool IsValid()
        {
            if (Type == AttributeDescriptionType.None && string.IsNullOrWhiteSpace(Data)) return true;
            if (Type == AttributeDescriptionType.Unknown) return true;
            if (Type == AttributeDescriptionType.Text)
            {
                if (string.IsNullOrWhiteSpace(Data)) return false;
                return true;
            }
            return false;
        }
    }

    [Serializable]
    public class AttributeDefinition
    {
        private AttributeFormat format;
        private string formatText;

        [XmlAttribute]
        public int ID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// A successful parse goes through the Format setter, which rewrites formatText to the enum
        /// name and rebuilds the child definitions; a failed parse sets Format to Unknown, which
        /// clears all children.
        /// </summary>
        [XmlAttribute("Format")]
        public string FormatText
        {
            get => formatText;
            set
            {
                if (formatText == value) return;
                formatText = value;
                if (Enum.TryParse(value, out AttributeFormat form))
                {
                    Format = form;
                    return;
                }
                Format = AttributeFormat.Unknown;
            }
        }

        [XmlIgnore]
        public AttributeFormat Format
        {
            get => format;
            // The early return matters: re-assigning the same format keeps the existing child and
            // its settings.
            set
            {
                if (format == value) return;
                format = value;
                formatText = value.ToString();

                //create specialized definitions
                if (format == AttributeFormat.Double)
                {
                    if (Double == null) Double = new DoubleAttributeDefinition();
                }
                else Double = null;

                if (format == AttributeFormat.Text)
                {
                    if (Text == null) Text = new TextAttributeDefinition();
                }
                else Text = null;

                if (format == AttributeFormat.Bool)
                {
                    if (Bool == null) Bool = new BoolAttributeDefinition();

                }
                else Bool = null;

                if (format == AttributeFormat.Date)
                {
                    if (Date == null) Date = new DateAttributeDefinition();

                }
                else Date = null;

                if (format == AttributeFormat.Time)
                {
                    if (Time == null) Time = new TimeAttributeDefinition();
                }
                else Time = null;

                if (format == AttributeFormat.Picture)
                {
                    if (Picture == null) Picture = new PictureAttributeDefinition();
                }
                else Picture = null;

                if (format == AttributeFormat.Video)
                {
                    if (Video == null) Video = new VideoAttributeDefinition();
                }
                else Video = null;

                if (format == AttributeFormat.Sound)
                {
                    if (Sound == null) Sound = new SoundAttributeDefinition();
                }
                else Sound = null;

                if (format == AttributeFormat.Metadata)
                {
                    if (Metadata == null) Metadata = new MetadataAttributeDefinition();
                }
                else Metadata = null;
            }
        }

        [XmlAttribute]
        public bool Published { get; set; }

        [XmlAttribute]
        public bool Hidden { get; set; }

        [XmlAttribute]
        public bool NullPermitted { get; set; }

        [XmlAttribute]
        public bool RememberLastAnswer { get; set; }

        [XmlAttribute]
        public bool ReadOnly { get; set; }

        [XmlAttribute][DefaultValue(false)]
        public bool Deleted { get; set; }

        [XmlAttribute][DefaultValue(0)]
        public int NFCIndex { get; set; }

        [XmlAttribute][DefaultValue(false)]
        public bool NFCEncrypt { get; set; }

        /// <summary>
        /// Written only when the NFC index is in use and encryption is on; otherwise the attribute
        /// is omitted even if NFCEncrypt is true.
        /// </summary>
        [XmlIgnore]
        public bool NFCEncryptSpecified => NFCIndex > 0 && NFCEncrypt;

        [XmlElement]
        public DoubleAttributeDefinition Double { get; set; }

        [XmlIgnore]
        public bool DoubleSpecified => Double != null;

        internal bool HasDouble => Double != null;

        [XmlElement]
        public TextAttributeDefinition Text { get; set; }

        [XmlIgnore]
        public bool TextSpecified => Text != null;

        [XmlElement]
        public BoolAttributeDefinition Bool { get; set; }

        [XmlIgnore]
        public bool BoolSpecified => Bool != null;

        [XmlElement]
        public DateAttributeDefinition Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified => Date != null;

        [XmlElement]
        public TimeAttributeDefinition Time { get; set; }

        [XmlIgnore]
        public bool TimeSpecified => Time != null;

        [XmlElement]
        public PictureAttributeDefinition Picture { get; set; }

        /// <summary>
        /// Media elements are omitted when null or Empty, so an export name attribute ID of 0 is
        /// never written.
        /// </summary>
        [XmlIgnore]
        public bool PictureSpecified => Picture != null && !Picture.Empty;

        [XmlElement]
        public VideoAttributeDefinition Video { get; set; }

        [XmlIgnore]
        public bool VideoSpecified => Video != null && !Video.Empty;

        [XmlElement]
        public SoundAttributeDefinition Sound { get; set; }

        [XmlIgnore]
        public bool SoundSpecified => Sound != null && !Sound.Empty;

        /// <summary>
        /// True when either a Double or Text child has a non-empty value list, or the Text child
        /// has a non-empty external choice list; other formats always give false.
        /// </summary>
        [XmlIgnore]
        public bool HasDataDomain
        {
            get
            {
                if (Double != null)
                {
                    if (Double.DataDomain != null && Double.DataDomain.Count > 0) return true;
                }
                if (Text != null)
                {
                    if (Text.DataDomain != null && Text.DataDomain.Count > 0) return true;
                    if (Text.ExternalChoiceList != null && Text.ExternalChoiceList.Count > 0) return true;
                }
                return false;
            }
        }

        [XmlElement]
        public MetadataAttributeDefinition Metadata { get; set; }

        [XmlIgnore]
        public bool MetadataSpecified => HasMetadata;

        /// <summary>
        /// A Metadata child whose Info is None counts as absent and is not serialized.
        /// </summary>
        internal bool HasMetadata => Metadata != null && Metadata.Info != MetadataInfo.None;

        [XmlAttribute]
        public bool ParameterInACondition { get; set; }

        /// <summary>
        /// Starts as a non-null description; DescriptionSpecified keeps it out of XML while its
        /// Type is None.
        /// </summary>
        [XmlElement]
        public AttributeDescriptionDefinition Description { get; set; } = new AttributeDescriptionDefinition();

        [XmlIgnore]
        public bool DescriptionSpecified => Description != null && Description.Type != AttributeDescriptionType.None;

        public AttributeDefinition()
        {
            Name = string.Empty;
        }

        /// <summary>
        /// Assigning Format last runs the setter, which creates the child definition for the chosen
        /// format.
        /// </summary>
        public AttributeDefinition(int id, string name, AttributeFormat format)
        {
            ID = id;
            Name = name;
            Format = format;
        }

        /// <summary>
        /// Checks run in order: description, NFC index within 0 to 999, then the child matching the
        /// current format must exist and pass its own IsValid. Formats without a branch here, such
        /// as Unknown, pass this method.
        /// </summary>
        public bool IsValid()
        {
            if (Description != null && !Description.IsValid()) return false;

            if (NFCIndex < 0 || NFCIndex > 999) return false;

            if (format == AttributeFormat.Double)
            {
                if (Double == null) return false;
                if (!Double.IsValid()) return false;
            }
            else if (format == AttributeFormat.Text)
            {
                if (Text == null) return false;
                if (!Text.IsValid()) return false;

                // A barcode text attribute may not also remember the last answer.
                if (Text.Barcode && RememberLastAnswer) return false;
            }
            else if (format == AttributeFormat.Bool)
            {
                if (Bool == null) return false;
                if (!Bool.IsValid()) return false;
            }
            else if (format == AttributeFormat.Date)
            {
                if (Date == null) return false;
                if (!Date.IsValid()) return false;
            }
            else if (format == AttributeFormat.Time)
            {
                if (Time == null) return false;
                if (!Time.IsValid()) return false;
            }
            else if (format == AttributeFormat.Picture)
            {
                if (Picture == null) return false;
                if (!Picture.IsValid()) return false;
            }
            else if (format == AttributeFormat.Video)
            {
                if (Video == null) return false;
                if (!Video.IsValid()) return false;
            }
            else if (format == AttributeFormat.Sound)
            {
                if (Sound == null) return false;
                if (!Sound.IsValid()) return false;
            }
            else if (format == AttributeFormat.Metadata)
            {
                if (Metadata == null) return false;
                if (!Metadata.IsValid()) return false;
            }

            return true;
        }

        /// <summary>
        /// Reports an unparsed value in the format, in the description type, or, for metadata
        /// attributes, in the metadata kind.
        /// </summary>
        public bool HasUnknown()
        {
            if (format == AttributeFormat.Unknown) return true;
            if ((Description != null) && Description.HasUnknown()) return true;
            if (format == AttributeFormat.Metadata)
            {
                if (Metadata.HasUnknown()) return true;
            }
            return false;
        }
    }
}
