/*
 * Serializable post-processed location: a timestamp string and an optional GNSS time span paired
 * with a PPPositionItem. The Specified flags and the Valid check are excluded from both XML and
 * JSON.
 */
using System;
using System.Xml.Serialization;
using Torvoza.Common.Location;
using Newtonsoft.Json;

namespace Torvoza.Common.Session
{
    [Serializable]
    public class PPLocation
    {
        /// <summary>
        /// XmlSerializer honours a public bool named &lt;Member&gt;Specified, so TimeStamp is
        /// written only when it isn't blank. GNSSTimeSpecified does the same for GNSSTime.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool TimeStampSpecified
        {
            get { return !string.IsNullOrWhiteSpace(TimeStamp); }
        }
        

        [XmlElement("GNSS"), JsonProperty(PropertyName = "GNSS")]
        public GNSSTimeSpan GNSSTime { get; set; }

        [XmlIgnore, JsonIgnore]
        public bool GNSSTimeSpecified
        {
            get { return GNSSTime!=null && !GNSSTime.Empty; }
        }

        [XmlIgnore, JsonIgnore]
        public bool Valid
        {
            // A valid location needs either GNSS time or a non-blank timestamp. A GNSS span that
            // is present and non-empty must also itself be valid, and PP must be non-empty and
            // valid.
            get
            {
                //Since the fields are now optional, we need to make sure there is at least something we can use
                if (GNSSTime == null && string.IsNullOrWhiteSpace(TimeStamp))
                    return false;

                if (GNSSTime != null && !GNSSTime.Empty && !GNSSTime.Valid)
                    return false;

                if (PP.Empty)
                    return false;

                if (!PP.Valid)
                    return false;

                return true;
            }
        }

        [XmlAttribute("Time"), JsonProperty(PropertyName = "Time")]
        public string TimeStamp { get; set; } = string.Empty;

        /// <summary>
        /// Starts as a new instance, so an object built without a PP value still has one for Valid
        /// to read.
        /// </summary>
        [XmlElement()]
        public PPPositionItem PP { get; set; } = new PPPositionItem();
    }
}
