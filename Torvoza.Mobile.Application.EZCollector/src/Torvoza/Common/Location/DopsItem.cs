/*
 * Holds the dilution-of-precision values of one position fix and writes them to XML and JSON under
 * one-letter names. GDOP, PDOP and HDOP keep their own backing fields, and a zero field makes the
 * getter work the value out from the others as a root sum of squares rounded to one decimal. NDOP,
 * EDOP, VDOP and TDOP are plain stored values. Each XxxSpecified property follows the
 * XmlSerializer pattern, so a zero stored value is left out of the XML. Valid checks that the
 * supplied values fit together, and Empty tells PositionItem whether the item is worth keeping or
 * copying.
 */
using System;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torvoza.Common.Location
{
    [Serializable()]
    public class DopsItem
    {
        /// <summary>
        /// Zero in these fields means "not supplied", which is what lets the G, P and H getters
        /// fall back to a derived value.
        /// </summary>
        double gdop;
        double pdop;
        double hdop;

        [XmlAttribute("G")]
        [JsonProperty(PropertyName = "G")]
        public double GDOP
        {
            get
            {
                // Fallback order is PDOP and TDOP, then HDOP, VDOP and TDOP, then all four
                // components; for example, pdop 2.0 and TDOP 1.5 give sqrt(4 + 2.25) = 2.5.
                if (this.gdop == 0.0)
                {
                    if (this.pdop != 0.0)
                        return Math.Round(Math.Sqrt(this.pdop * this.pdop + this.TDOP * this.TDOP), 1);

                    // With pdop 0, hdop 1.2, VDOP 1.6 and TDOP 0, this gives sqrt(1.44 + 2.56) =
                    // 2.0.
                    if (this.hdop != 0.0)
                        return Math.Round(Math.Sqrt(this.hdop * this.hdop + this.VDOP * this.VDOP + this.TDOP * this.TDOP), 1);

                    // If every component is also zero, this returns 0.
                    return Math.Round(Math.Sqrt(this.NDOP * this.NDOP + this.EDOP * this.EDOP + this.VDOP * this.VDOP + this.TDOP * this.TDOP), 1);
                }

                return gdop;
            }

            set
            {
                this.gdop = value;
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public bool GDOPSpecified
        {
            // This checks the field and not the getter, so a derived GDOP is not serialized and is
            // worked out again after reading.
            get { return this.gdop != 0.0; }
        }

        [XmlAttribute("P")]
        [JsonProperty(PropertyName = "P")]
        public double PDOP
        {
            get
            {
                // With no hdop, NDOP 1, EDOP 2 and VDOP 2 give sqrt(1 + 4 + 4) = 3.0.
                if (this.pdop == 0.0)
                {
                    if (this.hdop != 0.0)
                        return Math.Round(Math.Sqrt(this.hdop * this.hdop + this.VDOP * this.VDOP), 1);

                    return Math.Round(Math.Sqrt(this.NDOP * this.NDOP + this.EDOP * this.EDOP + this.VDOP * this.VDOP), 1);
                }

                return pdop;
            }

            set
            {
                this.pdop = value;
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public bool PDOPSpecified
        {
            get { return this.pdop != 0.0; }
        }

        [XmlAttribute("H")]
        [JsonProperty(PropertyName = "H")]
        public double HDOP
        {
            get
            {
                // NDOP 0.6 and EDOP 0.8 give sqrt(0.36 + 0.64) = 1.0.
                if (this.hdop == 0.0)
                    return Math.Round(Math.Sqrt(this.NDOP * this.NDOP + this.EDOP * this.EDOP), 1);

                return hdop;
            }

            set
            {
                this.hdop = value;
            }
        }

        [XmlIgnore()]
        [JsonIgnore]
        public bool HDOPSpecified
        {
            get { return this.hdop != 0.0; }
        }

        [XmlAttribute("N")]
        [JsonProperty(PropertyName = "N")]
        public double NDOP { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool NDOPSpecified
        {
            get { return this.NDOP != 0.0; }
        }

        [XmlAttribute("E")]
        [JsonProperty(PropertyName = "E")]
        public double EDOP { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool EDOPSpecified
        {
            get { return this.EDOP != 0.0; }
        }

        [XmlAttribute("V")]
        [JsonProperty(PropertyName = "V")]
        public double VDOP { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool VDOPSpecified
        {
            get { return this.VDOP != 0.0; }
        }

        [XmlAttribute("T")]
        [JsonProperty(PropertyName = "T")]
        public double TDOP { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool TDOPSpecified
        {
            get { return this.TDOP != 0.0; }
        }

        public DopsItem()
        {
        }

        /// <summary>
        /// Copies the raw fields rather than the getters, so values that were derived in the source
        /// stay derived in the copy; a null source leaves every value at zero.
        /// </summary>
        public DopsItem(DopsItem copy)
        {
            if (copy != null)
            {
                gdop = copy.gdop;
                pdop = copy.pdop;
                hdop = copy.hdop;

                this.NDOP = copy.NDOP;
                this.EDOP = copy.EDOP;
                this.VDOP = copy.VDOP;
                this.TDOP = copy.TDOP;
            }
        }

        /// <summary>
        /// Only P and H are stored, so GDOP comes out as pdop rounded to one decimal, because TDOP
        /// is zero.
        /// </summary>
        public DopsItem(double pDOP, double hDOP)
        {
            this.pdop = pDOP;
            this.hdop = hDOP;
        }

        /// <summary>
        /// Only the components are stored, so H, P and G are all derived from them.
        /// </summary>
        public DopsItem(double nDOP, double eDOP, double vDOP, double tDOP)
        {
            this.NDOP = nDOP;
            this.EDOP = eDOP;
            this.VDOP = vDOP;
            this.TDOP = tDOP;
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Valid
        {
            get
            {
                // The rules are: no stored value may be negative, a PDOP needs an HDOP with it,
                // and an NDOP needs nonzero EDOP, VDOP and TDOP; gdop is not checked.
                if (pdop < 0.0 || hdop < 0.0 || NDOP < 0.0 || EDOP < 0.0 || VDOP < 0.0 || TDOP < 0.0)
                    return false;

                if (pdop > 0.0 && hdop == 0.0)
                    return false;

                if (NDOP > 0.0)
                {
                    if (EDOP == 0.0 || VDOP == 0.0 || TDOP == 0.0)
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
                // Only the pdop field and NDOP are tested, so an item that holds nothing but hdop
                // or gdop still counts as empty.
                return pdop == 0.0 && NDOP == 0.0;
            }
        }

    }
}
