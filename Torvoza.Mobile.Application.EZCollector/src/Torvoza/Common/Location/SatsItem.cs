/*
 * Counts of the satellites used in each constellation, written to XML and JSON as G, R, E and C.
 * GLONASS, Galileo and BeiDou are left out of XML when they are zero, while GPS is always written.
 * PositionItem uses the sum as a fallback satellite count, and uses Valid and Empty to decide
 * whether to check or copy this item.
 */
using System;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torvoza.Common.Location
{
    [Serializable()]
    public class SatsItem
    {
        [XmlAttribute("G")]
        [JsonProperty(PropertyName = "G")]
        public int GPS { get; set; }

        [XmlAttribute("R")]
        [JsonProperty(PropertyName = "R")]
        public int GLONASS { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool GLONASSSpecified
        {
            get { return this.GLONASS != 0; }
        }

        [XmlAttribute("E")]
        [JsonProperty(PropertyName = "E")]
        public int Galileo { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool GalileoSpecified
        {
            get { return this.Galileo != 0; }
        }

        [XmlAttribute("C")]
        [JsonProperty(PropertyName = "C")]
        public int BeiDou { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool BeiDouSpecified
        {
            get { return this.BeiDou != 0; }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Valid
        {
            get
            {
                // Counts must not be negative and must stay within fixed limits of 32 GPS, 24
                // GLONASS, 32 Galileo and 32 BeiDou, so 25 GLONASS makes the item invalid.
                if (GPS < 0 || GLONASS < 0 || Galileo < 0 || BeiDou < 0)
                    return false;

                if (GPS > 32)
                    return false;

                if (GLONASS > 24)
                    return false;

                if (Galileo > 32)
                    return false;

                if (BeiDou > 32)
                    return false;

                return true;
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Empty
        {
            get
            {
                // Tests the sum, so for valid (non-negative) counts the item is empty only when
                // every count is zero.
                return GPS + GLONASS + Galileo + BeiDou == 0;
            }
        }

        public SatsItem()
        {
        }

        /// <summary>
        /// A null source leaves every count at zero.
        /// </summary>
        public SatsItem(SatsItem copy)
        {
            if (copy != null)
            {
                GPS = copy.GPS;
                GLONASS=copy.GLONASS;
                Galileo=copy.Galileo;
                BeiDou=copy.BeiDou;
            }
        }
    }
}
