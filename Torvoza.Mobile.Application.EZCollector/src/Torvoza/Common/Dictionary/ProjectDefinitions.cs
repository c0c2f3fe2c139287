/*
 * Defines project-level recording and coordinate settings that are serialized to XML and, through
 * the Newtonsoft attributes, to JSON. Enum settings again pair a text form for serialization with
 * an enum for code, falling back to Unknown when the text cannot be parsed, and HasUnknown reports
 * that. Specified properties decide which values are written: auto-vertex writes only the interval
 * for its frequency type, and the reference system omits zero IDs and unused datum settings.
 * ReferenceSystemDefinition.IsValid applies a substring check to the WKT text rather than parsing
 * it.
 */
using System;
using Torvoza.Common.Project;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torvoza.Common.Dictionary
{
    [Serializable]
    public class AutoVertexDefinition
    {
        private AutoVertexFrequencyType frequencyType;
        private string frequencyTypeText;

        /// <summary>
        /// Defaults are 5 seconds and a distance of 1; only the one matching FrequencyType is
        /// serialized.
        /// </summary>
        [XmlAttribute]
        public int Seconds { get; set; } = 5;

        [XmlAttribute]
        public double Distance { get; set; } = 1;

        [XmlAttribute("FrequencyType")]
        public string FrequencyTypeText
        {
            get => frequencyTypeText;
            set
            {
                if (frequencyTypeText == value) return;
                frequencyTypeText = value;
                if (!Enum.TryParse(value, out frequencyType))
                    FrequencyType = AutoVertexFrequencyType.Unknown;
            }
        }
        [XmlIgnore]
        public AutoVertexFrequencyType FrequencyType
        {
            get => frequencyType;
            set
            {
                if (frequencyType == value) return;
                frequencyType = value;
                frequencyTypeText = value.ToString();
            }
        }

        public bool HasUnknown()
        {
            return FrequencyType == AutoVertexFrequencyType.Unknown;
        }

        /// <summary>
        /// Ignored by both serializers; for XML it suppresses Seconds unless the type is Time.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool SecondsSpecified => FrequencyType == AutoVertexFrequencyType.Time;

        [XmlIgnore, JsonIgnore]
        public bool DistanceSpecified => FrequencyType == AutoVertexFrequencyType.Distance;

        [XmlIgnore, JsonIgnore]
        public bool Empty => FrequencyType == AutoVertexFrequencyType.None;

        public AutoVertexDefinition() { }

        /// <summary>
        /// A null source leaves the defaults in place; the three values are copied one by one, not
        /// the text form.
        /// </summary>
        public AutoVertexDefinition(AutoVertexDefinition copy)
        {
            if (copy != null)
            {
                FrequencyType = copy.FrequencyType;
                Seconds = copy.Seconds;
                Distance = copy.Distance;
            }
        }
    }

    [Serializable]
    public class RecordingDefinition
    {
        private PointAverageType pointAverageType;
        private string pointAverageTypeText;

        /// <summary>
        /// Duration and ValidPositions both default to 1.
        /// </summary>
        [XmlAttribute]
        public int Duration { get; set; } = 1;

        [XmlAttribute]
        public int ValidPositions { get; set; } = 1;

        [XmlAttribute]
        public bool PointAverage { get; set; }

        [XmlAttribute("PointAverageType")]
        public string PointAverageTypeText
        {
            get => pointAverageTypeText;
            set
            {
                if (pointAverageTypeText == value) return;
                pointAverageTypeText = value;
                if (!Enum.TryParse(value, out pointAverageType))
                    PointAverageType = PointAverageType.Unknown;
            }
        }
        [XmlIgnore]
        public PointAverageType PointAverageType
        {
            get => pointAverageType;
            set
            {
                if (pointAverageType == value) return;
                pointAverageType = value;
                pointAverageTypeText = value.ToString();
            }
        }

        /// <summary>
        /// Starts non-null; it is only written when its frequency type is not None.
        /// </summary>
        [XmlElement]
        public AutoVertexDefinition AutoVertex { get; set; } = new AutoVertexDefinition();

        [XmlIgnore]
        public bool AutoVertexSpecified => (AutoVertex != null) && (AutoVertex.FrequencyType != AutoVertexFrequencyType.None);

        /// <summary>
        /// The auto-vertex type is only checked when PointAverage is true.
        /// </summary>
        public bool HasUnknown()
        {
            if (pointAverageType == PointAverageType.Unknown) return true;
            if (PointAverage)
                if (AutoVertex.HasUnknown()) return true;

            return false;
        }
    }

    [Serializable]
    public class ReferenceSystemDefinition
    {
        [XmlAttribute]
        public int Id { get; set; }

        /// <summary>
        /// IdSpecified and EPSGSpecified omit a value of 0 from XML.
        /// </summary>
        [XmlIgnore]
        public bool IdSpecified => Id != 0;

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int EPSG { get; set; }

        [XmlIgnore]
        public bool EPSGSpecified => EPSG != 0;

        [XmlAttribute]
        public string WKT { get; set; }

        [XmlAttribute]
        public bool UseDatumShift { get; set; }

        /// <summary>
        /// Only true is written; false is left out.
        /// </summary>
        [XmlIgnore]
        public bool UseDatumShiftSpecified => UseDatumShift;

        [XmlAttribute]
        public string DatumName { get; set; } = "";

        [XmlIgnore]
        public bool DatumNameSpecified => !string.IsNullOrWhiteSpace(DatumName);

        /// <summary>
        /// Builds a new instance on each access, so changes made by one caller do not affect the
        /// next.
        /// </summary>
        [XmlIgnore]
        public static ReferenceSystemDefinition WGS84 =>
            new ReferenceSystemDefinition
            {
                EPSG  = 4326,
                Name  = "WGS 84",
                WKT = @"GEOGCS[""GCS_WGS_1984"",DATUM[""D_WGS_1984"",SPHEROID[""WGS_1984"",6378137,298.257223563]],PRIMEM[""Greenwich"",0],UNIT[""Degree"",0.017453292519943295]]"
            };

        public ReferenceSystemDefinition()
        {
            Name = string.Empty;
            WKT = string.Empty;
        }

        /// <summary>
        /// Id must be positive; a blank WKT then passes. Example: WKT "GEOGCS[...]" with an empty
        /// Name fails, and so does a valid WKT with UseDatumShift true and a blank DatumName.
        /// </summary>
        public bool IsValid()
        {
            if (Id <= 0) return false;

            if (!string.IsNullOrWhiteSpace(WKT))
            {
                if (!ValidWKT()) return false;

                if (string.IsNullOrWhiteSpace(Name)) return false;
                if (UseDatumShift && string.IsNullOrWhiteSpace(DatumName)) return false;
            }
            return true;
        }

        /// <summary>
        /// Passes any text that contains PROJCS or GEOGCS anywhere, in any case; the structure is
        /// not checked.
        /// </summary>
        private bool ValidWKT()
        {
            //cheap validation of a WKT stream
            if (string.IsNullOrWhiteSpace(WKT)) return false; //something must be contents
            if (WKT.IndexOf("PROJCS", StringComparison.OrdinalIgnoreCase) != -1) return true;
            if (WKT.IndexOf("GEOGCS", StringComparison.OrdinalIgnoreCase) != -1) return true;
            return false;
        }
    }

    [Serializable]
    public class GeoidDefinition
    {
        [XmlAttribute]
        public int Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        public GeoidDefinition()
        {
            Id = 0;
            Name = string.Empty;
        }
    }

    [Serializable]
    public class HeightUnitDefinition
    {
        private MeasureUnitDefinition unit;
        private string unitText;

        /// <summary>
        /// The text form is serialized as "Unit" in both XML and JSON, while the enum property is
        /// ignored by both.
        /// </summary>
        [XmlAttribute("Unit"), JsonProperty("Unit")]
        public string UnitText
        {
            get => unitText;
            set
            {
                if (unitText == value) return;
                unitText = value;
                if (!Enum.TryParse(value, out unit))
                    Unit = MeasureUnitDefinition.Unknown;
            }
        }
        [XmlIgnore, JsonIgnore]
        public MeasureUnitDefinition Unit
        {
            get => unit;
            set
            {
                if (unit == value) return;
                unit = value;
                unitText = value.ToString();
            }
        }

        public bool HasUnknown()
        {
            return Unit == MeasureUnitDefinition.Unknown;
        }
    }
}
