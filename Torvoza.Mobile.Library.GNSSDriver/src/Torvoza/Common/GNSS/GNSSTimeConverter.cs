using System;

namespace Torvoza.Common.GNSS
{
    /// <summary>
    /// Static conversions between UTC, Julian day numbers and GNSS week and second.
    /// </summary>
    public sealed class GNSSTimeConverter
    {
        #region constantes
        /// <summary>
        /// Seconds in a minute
        /// </summary>
        private const long lSECONDES_MINUTE = 60;
        /// <summary>
        /// Seconds in an hour
        /// </summary>
        private const long lSECONDES_HEURE = 3600;
        /// <summary>
        /// Seconds en a day
        /// </summary>
        private const long lSECONDES_JOURNEE = 86400;
        /// <summary>
        /// Seconds in a week
        /// </summary>
        private const long lSECONDES_SEMAINE = 604800;
        /// <summary>
        /// Julian day of the GNSS time origin
        /// </summary>
        private const long lGNSS_JULIAN_BASE = 2444245;
        /// <summary>
        /// Minutes in an hour
        /// </summary>
        private const long clMINUTES_HOUR = 60;
        /// <summary>
        /// Hours in a day
        /// </summary>
        private const long clHOURS_DAY = 24;
        /// <summary>
        /// Days in a week
        /// </summary>
        private const long clDAYS_WEEK = 7;
        /// <summary>
        /// Hours in a week
        /// </summary>
        private const long clHOURS_WEEK = 7 * 24;
        /// <summary>
        /// Minutes in a day
        /// </summary>
        private const long clMINUTES_DAY = 60 * 24;
        /// <summary>
        /// Years before a leap cycle
        /// </summary>
        private const long clYEARS_LEAP = 4;
        /// <summary>
        /// Years in a century
        /// </summary>
        private const long clYEARS_CENTURY = 100;
        /// <summary>
        /// Years in a century with leap condition
        /// </summary>
        private const long clYEARS_CENTURY_LEAP = 400;
        /// <summary>
        /// Nb of weeks when GPS rollover
        /// </summary>
        private const Int32 ciGPSWEEK_ROLLOVER = 1024;
        /// <summary>
        /// Default leap seconds
        /// </summary>
        private const Int32 ciDefaultLeapSecond = 16;
        #endregion constantes

        /// <summary>
        /// Private constructor prevents instances.
        /// </summary>
        private GNSSTimeConverter()
        {
        }

        private static Int32 DayOfWeek(Int64 dayJul)
        {
            // Julian day numbers modulo 7 give 0 for Monday through 6 for Sunday.
            return (Int32)(dayJul % clDAYS_WEEK);
        }

        private static Int32 DayGNSS(Int64 dayJul)
        {
            // Shifts so Sunday is 0, the GNSS week start; the base day 2444245 gives 6, then 0.
            return (Int32)((DayOfWeek(dayJul) + 1) % clDAYS_WEEK);
        }

        /// <summary>
        /// Normalisation du temps GPS
        /// Week [   0; +oo [
        /// Second [   0; 604799.999
        /// </summary>
        private static GNSSTime Normalize(GNSSTime time, Double delta)
        {
            // Works on a copy so the caller's time is left untouched.
            GNSSTime Res = new GNSSTime(0, 0.0);
            Res.CopyFrom(time);
           
            Double Temp = Res.Second + delta;
            // Floor, not truncation, so negatives borrow correctly: -0.25 gives -1 and 0.75, then
            // 604799.75 in the previous week.
            Int64 iSec = (Int64)Math.Floor(Temp);
            Double fracSec = Temp - iSec;

            while (iSec < 0)
            {
                iSec += lSECONDES_SEMAINE;
                Res.Week--;
            }
            while (iSec >= lSECONDES_SEMAINE)
            {
                iSec -= lSECONDES_SEMAINE;
                Res.Week++;
            }

            Res.Second = iSec + fracSec;

            return Res;
        }

        /// <summary>
        /// Gregorian to Julian    
        /// </summary>
        private static JulianTemps UTC2Julian(DateTime gregorian)
        {
            JulianTemps Res = new JulianTemps();

            Int64 M = gregorian.Month;
            Int64 D = gregorian.Day;
            Int64 Y = gregorian.Year;
            // Integer-only Gregorian to Julian day formula; (M - 14) / 12 is -1 for January and
            // February and 0 otherwise, relying on division truncating toward zero.
            Res.JulianDate = D - 32075L + 1461L * (Y + 4800L + (M - 14L) / 12L) / 4L + 367L * (M - 2L - (M - 14L) / 12L * 12L) / 12L - 3L * ((Y + 4900L + (M - 14L) / 12L) / 100L) / 4L;

            // Seconds since midnight, with milliseconds kept as a fraction.
            Res.Second = (gregorian.Hour * lSECONDES_HEURE) + (gregorian.Minute * lSECONDES_MINUTE) +
                         gregorian.Second + (gregorian.Millisecond / 1000.0);

            return Res;
        }

        /// <summary>
        /// Julian to Gregorian 
        /// </summary>
        private static DateTime Julian2UTC(JulianTemps julian)
        {
            // Inverse integer formula turning a Julian day number back into year, month and day.
            Int64 P = julian.JulianDate + 68569L;
            Int64 Q = 4L * P / 146097L;
            P = P - (146097L * Q + 3L) / 4L;
            Int64 I = 4000L * (P + 1L) / 1461001L;
            P = P - 1461L * I / 4L + 31L;
            Int64 J = 80L * P / 2447L;
            Int32 iDay = (Int32)(P - 2447L * J / 80L);
            Int32 iJulianToDay = (Int32)(julian.Second / lSECONDES_JOURNEE);
            // Whole days held in Second are added to the day of month.
            iDay += iJulianToDay;
            P = J / 11L;
            Int32 iMonth = (Int32)(J + 2L - 12L * P);
            Int32 iYear = (Int32)(100L * (Q - 49L) + I + P);

            Int32 SecondesDuJour = (Int32)(julian.Second % lSECONDES_JOURNEE);
            Int32 RestantSansHeures = (Int32)(SecondesDuJour % lSECONDES_HEURE);
            Int32 RestantSansMinutes = (Int32)(RestantSansHeures % lSECONDES_MINUTE);
            // IEEERemainder returns a value in [-0.5, 0.5], so a fraction of 0.75 comes out as
            // -0.25; the resulting -250 is corrected to 750.
            Int32 iMilliSec = (Int32)(Math.Floor(1000.0 * Math.IEEERemainder(julian.Second, 1.0)));
            if (iMilliSec < 0)
                iMilliSec = 1000 + iMilliSec;
            return new DateTime(iYear, iMonth, iDay, (Int32)(SecondesDuJour / lSECONDES_HEURE), (Int32)(RestantSansHeures / lSECONDES_MINUTE), RestantSansMinutes, iMilliSec);
        }

        /// <summary>
        /// Get GNSS from Julian
        /// </summary>
        private static GNSSTime Julian2GNSS(JulianTemps julian, bool ApplyLeapSec)
        {
            GNSSTime Res = new GNSSTime(0, 0.0);
            try
            {
                // Dates before the GNSS origin return week 0, second 0.
                Int64 iGNSSDay = julian.JulianDate - lGNSS_JULIAN_BASE;
                if (iGNSSDay < 0)
                    return Res;
                
                Int64 iJulianDay = julian.JulianDate;

                // Get day and delta
                Double dDeltaSecond = julian.Second;
                // A second count past one day, as with a leap second, moves into the next day.
                if (dDeltaSecond > lSECONDES_JOURNEE)
                {
                    /* Take into consideration the leap second add a day to the Julian day and a day to GNSS day */
                    dDeltaSecond -= lSECONDES_JOURNEE;
                    iGNSSDay++;
                    iJulianDay++;
                }
                else if (dDeltaSecond < 0.0)
                {
                    /* Take into consideration the leap second remove a day to the Julian day and  and remove a day to GNSS day */
                    dDeltaSecond += lSECONDES_JOURNEE;
                    iGNSSDay--;
                    iJulianDay--;
                }

                // Integer division truncates toward zero; subtracting 6 turns day -1 into -7 so it
                // falls in week -1 before the cast.
                if (iGNSSDay < 0)
                    iGNSSDay -= 6;

                Res.Week = (UInt16)(iGNSSDay / clDAYS_WEEK);

                Int64 iJulianDayOfWeek = DayGNSS(iJulianDay);
                // Seconds of week: day 2 at 3600 s gives 2 × 86400 + 3600 = 176400.
                Res.Second = dDeltaSecond + iJulianDayOfWeek * lSECONDES_JOURNEE;

                // Leap seconds are applied after the week is built; Normalize carries any overflow
                // into the neighbouring week.
                double LeapSec = (ApplyLeapSec) ? LeapSecond.GetReverseLeapSecondFor(Res) : 0.0;
                return Normalize(Res, LeapSec);
            }
            catch { }
            return Res;
        }

        /// <summary>
        /// Conversion GNSS -> Julien
        /// </summary>
        private static JulianTemps GNSS2Julian(GNSSTime gnssTemps, bool ApplyLeapSec)
        {
            JulianTemps Res = new JulianTemps();

            double LeapSec = (ApplyLeapSec) ? LeapSecond.GetLeapSecondFor(gnssTemps) : 0.0;
            // Leap seconds are removed before splitting into days, mirroring Julian2GNSS.
            GNSSTime temps = Normalize(gnssTemps, -LeapSec);
            Int64 iJulianDay = (Int64)(temps.Second / lSECONDES_JOURNEE);
            Int64 iGNSSDay = (temps.Week * clDAYS_WEEK) + iJulianDay;
            Res.JulianDate = iGNSSDay + lGNSS_JULIAN_BASE;
            Res.Second = temps.Second % lSECONDES_JOURNEE;
            return Res;
        }

        public static GNSSTime UTC2GNSSWithoutApplyingLeapSecond(DateTime gregorian)
        {
            // MinValue maps to week 0, second 0 instead of being converted.
            if (gregorian == DateTime.MinValue)
                return new GNSSTime(0, 0);
            
            DateTime maintenant = DateTime.UtcNow;

            GNSSTime Start = Julian2GNSS(UTC2Julian(maintenant), false);
            GNSSTime Ret = Julian2GNSS(UTC2Julian(gregorian), false);
            
            // Adds 1024-week rollovers until the week is within 1024 of the current one; with now
            // at week 2300, 252 becomes 1276 then 2300.
            while (Start.Week - Ret.Week >= ciGPSWEEK_ROLLOVER)
            {
                Ret.Week += ciGPSWEEK_ROLLOVER;
            }
            
            return Ret;
        }

        /// <summary>
        /// Conversion UTC -> GNSS 
        /// </summary>
        public static GNSSTime UTC2GNSS(DateTime gregorian)
        {
            if (gregorian == DateTime.MinValue)
                return new GNSSTime(0, 0);

            DateTime maintenant = DateTime.UtcNow;
            
            // The current time is the reference for the rollover correction below.
            GNSSTime Start = Julian2GNSS(UTC2Julian(maintenant), true);
            GNSSTime Ret = Julian2GNSS(UTC2Julian(gregorian), true);

            while (Start.Week - Ret.Week >= ciGPSWEEK_ROLLOVER) //taking in account contradiction between System Time and GPS Time
            {
                Ret.Week += ciGPSWEEK_ROLLOVER;
            }

            return Ret;
        }

        public static DateTime GNSS2UTCWithoutApplyingLeapSecond(GNSSTime gnssTemps)
        {
            // Without leap seconds, GNSS seconds are taken as UTC seconds unchanged.
            return Julian2UTC(GNSS2Julian(gnssTemps, false));
        }

        /// <summary>
        /// Conversion GNSS -> UTC 
        /// </summary>
        public static DateTime GNSS2UTC(GNSSTime gnssTemps)
        {
            return (Julian2UTC(GNSS2Julian(gnssTemps, true)));
        }
    }

    public sealed class JulianTemps
    {
        public JulianTemps()
        {
        }

        /// <summary>
        /// Getter/Setter of julian date
        /// </summary>
        public Int64 JulianDate
        {
            get { return julianDate; }
            set { julianDate = value; }
        }

        /// <summary>
        /// Getter/Setter of julian second
        /// </summary>
        /// <value>Second</value>
        public Double Second
        {
            get { return second; }
            set { second = value; }
        }

        private Int64 julianDate;
        private Double second;
    }	
}
