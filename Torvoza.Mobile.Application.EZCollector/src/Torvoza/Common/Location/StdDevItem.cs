/*
 * Holds standard deviations in metres for latitude, longitude and ellipsoid height, written to XML
 * and JSON as Lat, Lon and EllH, with height left out of XML when it is zero. PositionItem derives
 * horizontal accuracy from the latitude and longitude values and uses Empty to decide whether to
 * keep or copy this item.
 */
using System;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Torvoza.Common.Location
{
    [Serializable()]
    public class StdDevItem
    {
        [XmlAttribute("Lat")]
        [JsonProperty(PropertyName = "Lat")]
        public double LatitudeM { get; set; }

        [XmlAttribute("Lon")]
        [JsonProperty(PropertyName = "Lon")]
        public double LongitudeM { get; set; }

        [XmlAttribute("EllH")]
        [JsonProperty(PropertyName = "EllH")]
        public double EllipsoidHeightM { get; set; }

        [XmlIgnore()]
        [JsonIgnore]
        public bool EllipsoidHeightMSpecified
        {
            get { return this.EllipsoidHeightM != 0.0; }
        }

        public StdDevItem()
        {
        }

        /// <summary>
        /// A null source leaves all three values at zero.
        /// </summary>
        public StdDevItem(StdDevItem copy)
        {
            if (copy != null)
            {
                LatitudeM = copy.LatitudeM;
                LongitudeM = copy.LongitudeM;
                EllipsoidHeightM = copy.EllipsoidHeightM;
            }
        }

        public StdDevItem(double lat, double lon, double hgt)
        {
            this.LatitudeM = lat;
            this.LongitudeM = lon;
            this.EllipsoidHeightM = hgt;
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Valid
        {
            get
            {
                // Only negative values are rejected; zero is allowed here and is handled by Empty.
                if (this.LatitudeM < 0.0 || this.LongitudeM < 0.0 || this.EllipsoidHeightM<0.0)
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
                // All three values must be zero, so an item with only a height value is still used
                // when PositionItem derives accuracy, which then comes out as 0.
                return LatitudeM == 0.0 && LongitudeM == 0.0 && EllipsoidHeightM == 0.0;
            }
        }
    }
}
