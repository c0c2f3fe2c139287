/*
 * Represents a span of GNSS time with a Start that is always created and an End that may be null.
 * EndSpecified decides whether End is written to XML, Valid checks that the two ends are in order,
 * and Empty depends on Start alone. Equality compares Start and End through GNSSTime's own ==
 * operator, and the copy constructor makes new GNSSTime instances.
 */
using System;
using Torvoza.Common.GNSS;
using Newtonsoft.Json;
using System.Xml.Serialization;


namespace Torvoza.Common.Location
{
    [Serializable()]
    public class GNSSTimeSpan
    {
        [XmlElement()]
        public GNSSTime End { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public bool EndSpecified
        {
            // End is written only when it exists, is not empty, and differs from Start in week or
            // in second; an End equal to Start is treated as no End.
            get
            {
                if (End == null)
                    return false;

                if (End.Empty)
                    return false;

                if (this.Start.Week == End.Week && this.Start.Second == End.Second)
                    return false;

                return true;
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool Valid
        {
            // Start must be valid, and an End that is not empty needs a Start that is not empty.
            // When both are set, the week is compared first and then the second, so Start at week
            // 2200, second 100 and End at week 2200, second 50 is invalid.
            get
            {
                if (!Start.Valid)
                    return false;

                if (End != null && !End.Valid)
                    return false;

                if (Start.Empty && End != null && !End.Empty)
                    return false;

                if (!Start.Empty && End != null && !End.Empty)
                {
                    if (Start.Week > End.Week)
                        return false;
                    if (Start.Week == End.Week && Start.Second > End.Second)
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
                // Whether End is set makes no difference here.
                return Start.Empty;
            }
        }

        [XmlElement()]
        public GNSSTime Start { get; set; } = new GNSSTime();

        public GNSSTimeSpan()
        {
        }

        /// <summary>
        /// An empty End is not copied, so the copy's End is null; a null source keeps the default
        /// empty Start.
        /// </summary>
        public GNSSTimeSpan(GNSSTimeSpan copy)
        {
            if (copy != null)
            {
                this.Start = new GNSSTime(copy.Start);

                if (copy.End != null && !copy.End.Empty)
                {
                    this.End = new GNSSTime(copy.End);
                }
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GNSSTimeSpan);
        }

        public bool Equals(GNSSTimeSpan p)
        {
            // If parameter is null, return false.
            if (Object.ReferenceEquals(p, null))
            {
                return false;
            }

            // Optimization for a common success case.
            if (Object.ReferenceEquals(this, p))
            {
                return true;
            }

            // If run-time types are not exactly the same, return false.
            if (this.GetType() != p.GetType())
                return false;

            // A null on only one side makes the spans unequal before == is applied to the GNSSTime
            // values.
            if ((this.Start == null && p.Start != null) || (this.Start != null && p.Start == null)
                || (this.End == null && p.End != null) || (this.End != null && p.End == null))
                return false;

            // Return true if the fields match.
            return (this.Start == p.Start) && (this.End == p.End);
        }

        /// <summary>
        /// Combines both ends through a value tuple, so a null End is allowed.
        /// </summary>
        public override int GetHashCode() => (Start, End).GetHashCode();

        /// <summary>
        /// Two null references are equal; otherwise Equals deals with a null right side.
        /// </summary>
        public static bool operator ==(GNSSTimeSpan lhs, GNSSTimeSpan rhs)
        {
            if (lhs is null)
            {
                if (rhs is null)
                {
                    return true;
                }

                // Only the left side is null.
                return false;
            }
            // Equals handles case of null on right side.
            return lhs.Equals(rhs);
        }

        public static bool operator !=(GNSSTimeSpan lhs, GNSSTimeSpan rhs) => !(lhs == rhs);
    }


}
