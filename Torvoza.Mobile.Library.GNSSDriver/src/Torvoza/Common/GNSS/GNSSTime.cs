/*
 * Represents a GNSS instant as a week number plus seconds into that week, with ordering, equality
 * and conversion to and from UTC. UTC, UTCDisplay and ToString go through GNSSTimeConverter, which
 * applies the leap-second table. Ordering and Compare use ExtendedTime, the total seconds since
 * week 0, while == and Equals compare the two stored fields exactly. Normalize and Align bring the
 * seconds into [0, 604800) so that both views agree.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Torvoza.Common.GNSS
{
    [Serializable]
    public class GNSSTime : IComparable
    {
        /// <summary>
        /// A new instance on every read, so callers can change it without affecting anyone else.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public static GNSSTime Zero
        {
            get { return new GNSSTime(); }
        }

        [XmlAttribute("W")]
        [JsonProperty(PropertyName = "W")]
        public Int32 Week
        {
            get { return m_iGNSSWeek; }
            set { this.m_iGNSSWeek = (Int16) value; }
        }

        [XmlAttribute("S")]
        [JsonProperty(PropertyName = "S")]
        public Double Second
        {
            get { return m_dGNSSSeconds; }
            set { this.m_dGNSSSeconds = value; }
        }

        /// <summary>
        /// True when the week is non-negative and the seconds lie in [0, 604800); 604800 itself is
        /// rejected because it belongs to the next week.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public Boolean Valid
        { 
            get 
            { 
                if (Week < 0) return false;
                if (Second < 0 || Second >= m_cdGNSSecondPerWeek) return false;
                return true;
            }
        }
        /// <summary>
        /// Only the week is tested, so week 0, second 3600 counts as empty.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public Boolean Empty
        {
            get { return m_iGNSSWeek == 0; }
        }
        [XmlIgnore, JsonIgnore]
        public Double SecondsSinceWeek0 
        { 
            get { return this.Week * m_cdGNSSecondPerWeek + this.Second; }
        }
        /// <summary>
        /// Week 2, second 10 gives 2 × 604800 + 10 = 1209610. The setter splits such a value back
        /// apart by remainder and floor division, and any value of zero or less gives week 0,
        /// second 0.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public Double ExtendedTime
        {
            get { return this.Week * m_cdGNSSecondPerWeek + this.Second; }
            set 
            {
                if (value <= 0)
                {
                    this.Second = 0;
                    this.Week = 0;
                }
                else
                {
                    this.Second = value % m_cdGNSSecondPerWeek;
                    this.Week = (UInt16)Math.Floor(value / m_cdGNSSecondPerWeek);
                }
            }
        }
        /// <summary>
        /// Both directions apply leap seconds; the setter overwrites week and seconds with the
        /// converted time.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public DateTime UTC
        {
            get
            {
                return GNSSTimeConverter.GNSS2UTC(this);
            }
            set
            {
                CopyFrom(GNSSTimeConverter.UTC2GNSS(value));
            }
        }
        [XmlIgnore, JsonIgnore]
        public String UTCDisplay
        {
            get
            {
                return GNSSTimeConverter.GNSS2UTC(this).ToString();
            }
        }
        [XmlIgnore, JsonIgnore]
        public String GNSSDisplay
        {
            get { return m_iGNSSWeek.ToString() + " " + m_dGNSSSeconds.ToString("F3"); }
        }

        public GNSSTime()
        {
            Week = 0;
            Second = 0.0;
        }

        public GNSSTime(Int32 iWeek, Double dSecond)
        {
            this.Week = iWeek;
            this.Second = dSecond;
        }

        public GNSSTime(GNSSTime copy)
        {
            if (copy != null)
            {
                Week = copy.Week;
                Second = copy.Second;
            }
        }

        /// <summary>
        /// Exact match of both fields after a reference check, so week 1, second 604800 and week 2,
        /// second 0 are not equal even though their ExtendedTime is the same.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            GNSSTime o = (GNSSTime)obj;
            if (o == (GNSSTime)null)
                return false;

            if ((object)this == (object)o)
                return true;

            if (this.GetType() != o.GetType())
                return false;

            return m_iGNSSWeek == o.m_iGNSSWeek && m_dGNSSSeconds == o.m_dGNSSSeconds;
        }

        /// <summary>
        /// Two nulls are equal and a single null is not; otherwise the fields must match exactly as
        /// in Equals, so the pair above is unequal yet neither is less than the other.
        /// </summary>
        public static Boolean operator ==(GNSSTime Time1, GNSSTime Time2)
        {
            if ((object)Time1 == (object)Time2)
                return true;

            // If one is null, but not both, return false.
            if ((object)Time1 == null || (object)Time2 == null)
                return false;

            return Time1.m_iGNSSWeek == Time2.m_iGNSSWeek && Time1.m_dGNSSSeconds == Time2.m_dGNSSSeconds;
        }

        public static Boolean operator !=(GNSSTime Time1, GNSSTime Time2)
        {
            return !(Time1 == Time2);
        }

        /// <summary>
        /// All four ordering operators reject null with ArgumentNullException and compare total
        /// seconds rather than the separate fields.
        /// </summary>
        public static Boolean operator <(GNSSTime Time1, GNSSTime Time2)
        {
            if ((object)Time1 == null)
                throw new ArgumentNullException("Time1");

            if ((object)Time2 == null)
                throw new ArgumentNullException("Time2");

            return Time1.ExtendedTime < Time2.ExtendedTime;
        }

        public static Boolean operator <=(GNSSTime Time1, GNSSTime Time2)
        {
            if ((object)Time1 == null)
                throw new ArgumentNullException("Time1");

            if ((object)Time2 == null)
                throw new ArgumentNullException("Time2");

            return Time1.ExtendedTime <= Time2.ExtendedTime;
        }

        public static Boolean operator >=(GNSSTime Time1, GNSSTime Time2)
        {
            if ((object)Time1 == null)
                throw new ArgumentNullException("Time1");

            if ((object)Time2 == null)
                throw new ArgumentNullException("Time2");

            return Time1.ExtendedTime >= Time2.ExtendedTime;
        }

        public static Boolean operator >(GNSSTime Time1, GNSSTime Time2)
        {
            if ((object)Time1 == null)
                throw new ArgumentNullException("Time1");

            if ((object)Time2 == null)
                throw new ArgumentNullException("Time2");

            return Time1.ExtendedTime > Time2.ExtendedTime;
        }

        /// <summary>
        /// Total seconds are truncated to whole seconds before the remainder, so times within the
        /// same second share a hash, and equal times always hash alike.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return (Int32)((Int64)this.ExtendedTime % Int32.MaxValue);
        }

        public static Int32 Compare(GNSSTime Time1, GNSSTime Time2)
        {
            if ((object)Time1 == null)
                throw new ArgumentNullException("Time1");

            if ((object)Time2 == null)
                throw new ArgumentNullException("Time2");

            double compare = Time1.ExtendedTime - Time2.ExtendedTime;
            if (compare < 0)
                return -1;
            else if (compare > 0)
                return 1;
            else
                return 0;
        }

        public void Reset()
        {
            m_iGNSSWeek = 0;
            m_dGNSSSeconds = 0.0;
        }

        /// <summary>
        /// Rounds the seconds to the nearest whole, with halves going up: 604799.6 becomes 604800,
        /// which Normalize then turns into the next week, second 0.
        /// </summary>
        public void Align()
        {
            double dTimeSecond = this.Second;

            this.Second = Math.Floor(dTimeSecond + 0.5);

            Normalize();
        }

        /// <summary>
        /// Moves whole weeks between the fields until the seconds lie in [0, 604800), so week 5,
        /// second -10 becomes week 4, second 604790. A loop runs only for out-of-range seconds and
        /// then always changes the week, so an unchanged week means there is nothing to write.
        /// </summary>
        public void Normalize()
        {
            double dTempSecond = Second;
            int iTempWeek = Week;
            while (dTempSecond < 0)
            {
                dTempSecond += m_cdGNSSecondPerWeek;
                iTempWeek--;
            }
            while (dTempSecond >= m_cdGNSSecondPerWeek)
            {
                dTempSecond -= m_cdGNSSecondPerWeek;
                iTempWeek++;
            }

            if (this.Week != iTempWeek)
            {
                this.Week = iTempWeek;
                this.Second = dTempSecond;
            }
        }

        public void CopyFrom(GNSSTime sCopy)
        {
            if (sCopy == null)
                throw new ArgumentNullException("sCopy");

            this.Week = sCopy.Week;
            this.Second = sCopy.Second;
        }

        /// <summary>
        /// A null obj reaches Compare and throws ArgumentNullException.
        /// </summary>
        public Int32 CompareTo(Object obj)
        {
            return GNSSTime.Compare(this, (GNSSTime)obj);
        }

        public override String ToString()
        {
            return (UTCDisplay);
        }

        private Int16 m_iGNSSWeek;
        private Double m_dGNSSSeconds;
        private const Double m_cdGNSSecondPerWeek = 604800.0;
    }
}
