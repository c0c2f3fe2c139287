/*
 * Describes one recorded position: coordinates, ellipsoid height, accuracy, DOP values, satellite
 * counts and solution type, written to XML and JSON under short names. Horizontal accuracy and
 * satellite count have backing fields, and a zero field makes the getter derive the value from
 * StdDevItem or SatsItem. SolutionTypeText and SolutionType update each other, so the string form
 * is serialized while code works with the enum. Valid applies range rules and checks each
 * non-empty nested item, and PackVertices removes detail to make stored trails smaller.
 */
using System;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torvoza.Common.Location
{
    [Serializable()]
    public class PositionItem
    {
        /// <summary>
        /// Zero or null in these fields means "not supplied", and the getters fall back to derived
        /// values.
        /// </summary>
        int nbsat;
        double hacc;
        LocationSolutionType solutionType;
        string solutionTypeText;

        [XmlIgnore]
        [JsonIgnore]
        public bool PostProcessed { get; set; }

        [XmlAttribute("Lat")]
        [JsonProperty(PropertyName = "Lat")]
        public double LatitudeDD { get; set; }

        [XmlAttribute("Lon")]
        [JsonProperty(PropertyName = "Lon")]
        public double LongitudeDD { get; set; }

        [XmlAttribute("EllH")]
        [JsonProperty(PropertyName = "EllH")]
        public double EllipsoidHeightM { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public bool EllipsoidHeightMSpecified
        {
            get { return EllipsoidHeightM != 0.0; }
        }

        [XmlElement()]
        public StdDevItem StdDev { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public bool StdDevSpecified
        {
            get { return StdDev != null && !StdDev.Empty; }
        }

        [XmlAttribute("HAcc")]
        [JsonProperty(PropertyName = "HAcc")]
        public double HorizontalAccuracyM
        {
            get
            {
                // With no stored value, the accuracy is the horizontal length of the latitude and
                // longitude standard deviations, rounded to 3 decimals: 0.3 and 0.4 give 0.5. It
                // is 0 when StdDev is missing or empty.
                if (hacc==0.0)
                {
                    if (StdDev == null || StdDev.Empty)
                        return 0.0;

                    return Math.Round(Math.Sqrt(StdDev.LongitudeM * StdDev.LongitudeM + StdDev.LatitudeM * StdDev.LatitudeM), 3);
                }

                return hacc;
            }

            set
            {
                hacc = value;
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public bool HorizontalAccuracyMSpecified
        {
            // Like the other Specified flags, this checks the field, so a derived accuracy is not
            // written out.
            get { return hacc != 0.0; }
        }

        [XmlElement()]
        public DopsItem DOPS { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public bool DOPSSpecified
        {
            get { return DOPS != null && !DOPS.Empty; }
        }

        [XmlAttribute("NbSat")]
        [JsonProperty(PropertyName = "NbSat")]
        public int NumberOfSatellites
        {
            get
            {
                // With no stored count, the count is the sum over the four constellations: 8 GPS,
                // 6 GLONASS, 5 Galileo and 3 BeiDou give 22.
                if (nbsat == 0)
                {
                    if (Satellites == null)
                        return 0;

                    return Satellites.GPS + Satellites.GLONASS + Satellites.Galileo + Satellites.BeiDou;
                }
                
                return nbsat;
            }

            set
            {
                nbsat = value;
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public bool NumberOfSatellitesSpecified
        {
            get { return nbsat != 0; }
        }

        [XmlElement("Sats")]
        [JsonProperty(PropertyName = "Sats")]
        public SatsItem Satellites { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool SatellitesSpecified
        {
            get { return Satellites != null && !Satellites.Empty; }
        }

        [XmlAttribute("SolType")]
        [JsonProperty(PropertyName = "SolType")]
        public LocationObsoleteSolutionType ObsoleteSolutionType { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool ObsoleteSolutionTypeSpecified
        {
            get { return this.ObsoleteSolutionType != LocationObsoleteSolutionType.Undefined; }
        }

        [XmlAttribute("Sol")]
        [JsonProperty(PropertyName = "Sol")]
        public string SolutionTypeText
        {
            get { return solutionTypeText; }
            set
            {
                // Returning early when the value is unchanged keeps a repeated set from
                // re-parsing. Text that does not parse as an enum name or number still becomes the
                // stored text, but the enum becomes Unknown.
                if (solutionTypeText == value)
                    return;

                solutionTypeText = value;

                if (!Enum.TryParse(value, out solutionType))
                    solutionType=LocationSolutionType.Unknown;
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public LocationSolutionType SolutionType
        {
            get { return solutionType; }
            set
            {
                // Writes the enum name back into the text, so what is serialized always matches
                // the enum that was set.
                if (solutionType == value)
                    return;

                solutionType = value;
                solutionTypeText = value.ToString();
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public bool SolutionTypeTextSpecified
        {
            // Depends on the enum, not the text, so text that did not parse is still written
            // because it maps to Unknown.
            get { return SolutionType != LocationSolutionType.Undefined; }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool CollectedWithAlarm { get; set; }

        public PositionItem()
        {
        }

        /// <summary>
        /// Copies the raw nbsat and hacc fields so that derived values stay derived. Nested items
        /// are cloned only when they are not empty, so empty ones become null in the copy.
        /// Assigning SolutionType through its setter also sets the text.
        /// </summary>
        public PositionItem(PositionItem copy)
        {
            if (copy != null)
            {
                nbsat = copy.nbsat;
                hacc = copy.hacc;

                PostProcessed = copy.PostProcessed;

                LatitudeDD = copy.LatitudeDD;
                LongitudeDD = copy.LongitudeDD;
                EllipsoidHeightM = copy.EllipsoidHeightM;

                if (copy.StdDev!=null && !copy.StdDev.Empty)
                    StdDev = new StdDevItem(copy.StdDev);

                if (copy.DOPS != null && !copy.DOPS.Empty)
                    DOPS = new DopsItem(copy.DOPS);

                if (copy.Satellites != null && !copy.Satellites.Empty)
                    Satellites = new SatsItem(copy.Satellites);

                ObsoleteSolutionType = copy.ObsoleteSolutionType;
                SolutionType = copy.SolutionType;
                CollectedWithAlarm = copy.CollectedWithAlarm;
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Valid
        {
            get
            {
                // Range rules: latitude within ±90, longitude within ±180, ellipsoid height within
                // ±10000 m, and a stored satellite count of 0 or 4 to 255.
                if (LatitudeDD < -90.0 || LatitudeDD > 90.0)
                {
                    return false;
                }

                if (LongitudeDD < -180.0 || LongitudeDD > 180.0)
                {
                    return false;
                }

                if (EllipsoidHeightM < -10000.0 || EllipsoidHeightM > 10000.0)
                {
                    return false;
                }

                if (nbsat < 0 || nbsat > 255)
                {
                    return false;
                }

                // A count of 1 to 3 is invalid, while 0 means not supplied and is accepted.
                if (nbsat > 0 && nbsat < 4)
                {
                    return false;
                }
              
                // Nested items are checked only when they are present and not empty.
                if (Satellites != null && !Satellites.Empty)
                {
                    if (!Satellites.Valid)
                        return false;
                }

                if (StdDev != null && !StdDev.Empty)
                {                    
                    if (!StdDev.Valid)
                        return false;
                }

                // Uses the getter, but a derived value is a square root and cannot be negative, so
                // only a negative stored hacc fails here.
                if (HorizontalAccuracyM<0.0)
                    return false;

                if (DOPS != null && !DOPS.Empty)
                {
                    if (!DOPS.Valid)
                        return false;
                }

                // The solution type must agree with PostProcessed: real-time types are rejected
                // for post-processed fixes, and post-processed types are rejected for live ones.
                if (PostProcessed)
                {
                    if (SolutionType == LocationSolutionType.RT ||
                        SolutionType == LocationSolutionType.RTKFloat ||
                        SolutionType == LocationSolutionType.RTKFixed)
                            return false;

                }

                if (!PostProcessed)
                {
                    if (SolutionType == LocationSolutionType.PPPSR ||
                        SolutionType == LocationSolutionType.PPFloat ||
                        SolutionType== LocationSolutionType.PPFixed )
                        return false;
                }

                return true;
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Empty
        {
            get
            {
                // A fix at exactly 0, 0 with zero height counts as empty.
                return LatitudeDD == 0.0 && LongitudeDD == 0.0 && EllipsoidHeightM == 0.0;
            }
        }


        /// <summary>
        /// Removes DOPs and satellite data. It clears the stored accuracy only when StdDev can
        /// supply it, so HorizontalAccuracyM still returns a value afterwards, now the one derived
        /// from StdDev.
        /// </summary>
        internal void PackVertices()
        {
            //Minimize number of sigs in trails
            DOPS = null;
            nbsat = 0;
            Satellites = null;

            if (hacc > 0 && StdDev != null && !StdDev.Empty)
            {
                hacc = 0;
            }
        }

    }
}
