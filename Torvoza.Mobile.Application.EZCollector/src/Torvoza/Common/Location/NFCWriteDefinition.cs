/*
 * Stores a UTC timestamp as an invariant-culture string with one-second resolution, and offers a
 * DateTime view that parses the string on first read and caches the result.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Torvoza.Common.Location
{
    [Serializable]
    public class NFCWriteDefinition
    {
        private DateTime m_DateTimeAsDT;
        private const string TimeStampFormat = "yyyy-MM-dd HH:mm:ss";

        [XmlAttribute]
        public string DateTimeUTC { get; set; } = string.Empty;

        [XmlIgnore]
        [JsonIgnore]
        public DateTime DateTimeUTCAsDateTime
        {
            get
            {
                // Parses only while the cache still holds MinValue, so a failed parse returns
                // MinValue and is tried again on the next read; the cache is not cleared when
                // DateTimeUTC is assigned directly.
                if (m_DateTimeAsDT == DateTime.MinValue && !String.IsNullOrWhiteSpace(DateTimeUTC))
                {
                    if (DateTime.TryParseExact(DateTimeUTC, TimeStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime res))
                        m_DateTimeAsDT = res;
                }

                return m_DateTimeAsDT;
            }
            set
            {
                m_DateTimeAsDT = value;
                // The format drops fractions, so adding 500 ms rounds to the nearest second:
                // 12:00:00.600 is stored as "12:00:01". The cached value keeps the unrounded time.
                DateTimeUTC = m_DateTimeAsDT.AddMilliseconds(500).ToString(TimeStampFormat, CultureInfo.InvariantCulture);
            }
        }
    }
}
