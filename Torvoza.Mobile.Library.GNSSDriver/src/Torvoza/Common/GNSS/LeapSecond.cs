/*
 * Answers how many leap seconds apply at a given GNSS time, using a fixed table of the times at
 * which the count steps up. The table is built on the first call to either lookup and is scanned
 * from its newest entry backwards. GNSSTimeConverter calls GetLeapSecondFor when turning GNSS time
 * into UTC. It calls GetReverseLeapSecondFor when turning a UTC-derived time into GNSS, where the
 * input still lacks the offset, so that lookup shifts the input by each candidate count before
 * comparing.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Common.GNSS
{
    class LeapSecondData
    {
        public Int32 LeapSecond { get; set; }

        public GNSSTime Time { get; set; }

        public LeapSecondData()
        {
            Time = new GNSSTime();
        }
    }

    public sealed class LeapSecond
    {
        /// <summary>
        /// Ordered by ascending Time; both lookups take the first entry found when scanning
        /// backwards, so this order is what selects the count in force.
        /// </summary>
        private static List<LeapSecondData> m_stListLeapSecond;
        private static bool m_boInitialized = false;
        /// <summary>
        /// Count of the newest table entry, and also the answer when no entry matches.
        /// </summary>
        private const Int32 m_ciDefaultLeapSecond = 18;
        const double cdOneMillisec = 0.001001;

        private LeapSecond()
        {
        }

        public static double GetLeapSecondFor(GNSSTime time)
        {
            if(m_boInitialized == false)
            {
                m_stListLeapSecond = new List<LeapSecondData>();
                UseStaticTable();
                m_boInitialized = true;
            }

            // Week 1900, second 0 is before the week-1930 entry but after week 1851, second
            // 259217, so 17 is returned. A time equal to an entry's Time gives that count minus
            // cdOneMillisec, and any time after the last entry gives 18.
            for (int i = m_stListLeapSecond.Count - 1; i >= 0; i--)
            {
                if(time == m_stListLeapSecond[i].Time)
                {
                    return m_stListLeapSecond[i].LeapSecond - cdOneMillisec;
                }
                else if(time > m_stListLeapSecond[i].Time)
                {
                    return m_stListLeapSecond[i].LeapSecond;
                }
            }

            // Reached only for a time earlier than the first entry, week 0, second 0, such as one
            // with a negative week.
            return m_ciDefaultLeapSecond;
        }

        public static double GetReverseLeapSecondFor(GNSSTime time)
        {
            if(m_boInitialized == false)
            {
                m_stListLeapSecond = new List<LeapSecondData>();
                UseStaticTable();
                m_boInitialized = true;
            }

            GNSSTime temp;
            for (int i = m_stListLeapSecond.Count - 1; i >= 0; i--)
            {
                // Rebuilt from time before each shift, so offsets tried for newer entries do not
                // pile up and the caller's object is left unchanged.
                temp = new GNSSTime(time.Week, time.Second);
                temp.Second += m_stListLeapSecond[i].LeapSecond - 0.001;
                if(temp == m_stListLeapSecond[i].Time)
                {
                    return m_stListLeapSecond[i].LeapSecond - 0.001;
                }
                temp = new GNSSTime(time.Week, time.Second);
                // Second may now exceed 604800, but the > operator compares ExtendedTime, so the
                // shifted time still orders correctly against entries in a later week.
                temp.Second += m_stListLeapSecond[i].LeapSecond;

                if (temp > m_stListLeapSecond[i].Time)
                {
                    return m_stListLeapSecond[i].LeapSecond;
                }
            }

            return m_ciDefaultLeapSecond;
        }

        /// <summary>
        /// Entries are added in ascending time order, which both lookups depend on; the last entry
        /// uses m_ciDefaultLeapSecond so that it agrees with the fallback.
        /// </summary>
        static private void UseStaticTable()
        {
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 0, Time = new GNSSTime(0, 0) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 1, Time = new GNSSTime(77, 259201) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 2, Time = new GNSSTime(129, 345602) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 3, Time = new GNSSTime(181, 432003) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 4, Time = new GNSSTime(286, 86404) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 5, Time = new GNSSTime(416, 432005) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 6, Time = new GNSSTime(521, 86406) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 7, Time = new GNSSTime(573, 172807) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 8, Time = new GNSSTime(651, 259208) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 9, Time = new GNSSTime(703, 345609) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 10, Time = new GNSSTime(755, 432010) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 11, Time = new GNSSTime(834, 86411) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 12, Time = new GNSSTime(912, 172812) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 13, Time = new GNSSTime(990, 432013) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 14, Time = new GNSSTime(1356, 14) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 15, Time = new GNSSTime(1512, 345615) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 16, Time = new GNSSTime(1695, 16) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = 17, Time = new GNSSTime(1851, 259217) });
            m_stListLeapSecond.Add(new LeapSecondData() { LeapSecond = m_ciDefaultLeapSecond, Time = new GNSSTime(1930, 18) });
        }
    }
}
