/*
 * Splits one NMEA sentence into comma-separated fields and converts single fields into typed
 * values for the decoders. The constructor decodes the raw bytes as UTF-8, cuts them at the last
 * '*' so the checksum is not a field, and splits the rest. Field 0 is what GetID returns, and the
 * decoders count data fields from 1. Most getters take a field index and a fallback, which they
 * return when the index is out of range, the field is empty or the text does not parse.
 */
using System;
using System.Globalization;
using System.Text;
using Torvoza.Mobile.Include.Unit;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class NMEADecodeHelper
    {
        private string m_strSource;
        private string[] m_Fields;
        /// <summary>
        /// Sentinel passed as the fallback to GetDouble so the conversion helpers can tell a
        /// missing or unparsable field from a real value.
        /// </summary>
        private const double cdUnknownVal=1e+99;

        public NMEADecodeHelper(RawLog InputLog)
        {
            m_strSource = Encoding.UTF8.GetString(InputLog.Data, 0, InputLog.Data.Length);
            int iCSSepIndex = m_strSource.LastIndexOf('*');
            // Everything from the last '*' on is dropped; empty fields are kept, so "a,,b" splits
            // into three fields with an empty middle one.
            string strFields = m_strSource.Substring(0, iCSSepIndex);
            m_Fields = strFields.Split(',');
        }
        public int TotalFields
        {
            get
            {
                return m_Fields.Length;
            }
        }
        public string GetID()
        {
            if (m_Fields == null || m_Fields.Length < 1 || string.IsNullOrEmpty(m_Fields[0]))
            {
                return "";
            }
            return m_Fields[0];
        }
        public double GetDouble(int iIndex, double dDefault)
        {
            double dVal;
            // Parsing uses the invariant culture, so the decimal separator is '.' whatever the
            // device's locale; NumberStyles.Float also accepts exponents.
            if ((m_Fields == null) || (iIndex < 0) || (iIndex >= m_Fields.Length) || string.IsNullOrEmpty(m_Fields[iIndex]) ||
                double.TryParse(m_Fields[iIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out dVal) == false)
            {
                return dDefault;
            }
            else
            {
                return dVal;
            }
        }

        public double GetDegreeFromDegMin(int iIndex, double dDefault)
        {
            double dSource = GetDouble(iIndex, cdUnknownVal);
            if (dSource == cdUnknownVal)
            {
                return dDefault;
            }
            // Splits ddmm.mmmm into degrees and minutes: 4807.038 gives 7.038 minutes and 48
            // degrees, so 48 + 7.038 / 60 = 48.1173. A negative input gives negative minutes and
            // returns the fallback.
            double dMin = dSource % 100.0;
            double dDeg = (dSource - dMin) / 100.0;
            if ((dMin < 0) || (dMin > 60.0))
            {
                return dDefault;
            }
            return dDeg + (dMin / 60.0);
        }
        public double dGetSecondsFromHHMMSS(int iIndex, double dDefault)
        {
            double dSource = GetDouble(iIndex, cdUnknownVal);
            if (dSource == cdUnknownVal)
            {
                return dDefault;
            }
            // Peels hhmmss.ss apart with modulo: 123519.5 gives 3519.5 and hour 12, then 19.5
            // seconds and minute 35, for 12*3600 + 35*60 + 19.5 = 45319.5 seconds.
            double dBuf = dSource % 10000.0;
            double dH = (dSource - dBuf) / 10000.0;
            double dBuf2 = dBuf % 100.0;
            double dM = (dBuf - dBuf2) / 100.0;
            double dS = (dBuf2);
            // Out-of-range parts return the fallback; the bounds are inclusive, so an hour of 24
            // or a minute of 60 still passes.
            if ((dH < 0) || (dH > 24.0) || (dM < 0) || (dM > 60.0) || (dS < 0) || (dS > 60.0))
            {
                return dDefault;
            }
            return (dH*3600.0) + (dM*60.0) + dS;
        }
        /// <summary>
        /// Uses the same split as dGetSecondsFromHHMMSS but returns a TimeSpan; with no fallback
        /// parameter, TimeSpan.MinValue marks a missing or invalid field.
        /// </summary>
        public TimeSpan GetTimeFromHHMMSS(int iIndex)
        {
            double dSource = GetDouble(iIndex, cdUnknownVal);
            if (dSource == cdUnknownVal)
            {
                return TimeSpan.MinValue;
            }
            double dBuf = dSource % 10000.0;
            double dH = (dSource - dBuf) / 10000.0;
            double dBuf2 = dBuf % 100.0;
            double dM = (dBuf - dBuf2) / 100.0;
            double dS = (dBuf2);
            if ((dH < 0) || (dH > 24.0) || (dM < 0) || (dM > 60.0) || (dS < 0) || (dS > 60.0))
            {
                return TimeSpan.MinValue;
            }
            int iH = Convert.ToInt32(dH);
            int iM = Convert.ToInt32(dM);
            // Fractional seconds are truncated to whole milliseconds: 19.5 seconds becomes 19 s
            // and 500 ms.
            int iS = Convert.ToInt32(Math.Truncate(dS));
            double dFracPart = dS - Convert.ToDouble(iS);

            return new TimeSpan(0, iH, iM, iS, Convert.ToInt32(Math.Truncate(dFracPart * 1000.0)));
        }
        public int GetInt(int iIndex, int iDefault)
        {
            int iVal;
            // Unlike GetDouble, no culture or number style is passed, so a decimal value such as
            // "08.5" fails and returns the fallback.
            if ((m_Fields == null) || (iIndex < 0) || (iIndex >= m_Fields.Length) || string.IsNullOrEmpty(m_Fields[iIndex]) ||
                int.TryParse(m_Fields[iIndex], out iVal) == false)
            {
                return iDefault;
            }
            else
            {
                return iVal;
            }
        }

        public uint GetUInt(int iIndex, uint uiDefault)
        {
            uint iVal;
            if ((m_Fields == null) || (iIndex < 0) || (iIndex >= m_Fields.Length) || string.IsNullOrEmpty(m_Fields[iIndex]) ||
                uint.TryParse(m_Fields[iIndex], out iVal) == false)
            {
                return uiDefault;
            }
            else
            {
                return iVal;
            }
        }
        public char GetChar(int iIndex, char cDefault)
        {
            // Only a field of exactly one character is returned; a longer field counts as invalid
            // and yields the fallback.
            if ((m_Fields != null) && (iIndex >= 0) && (iIndex < m_Fields.Length) && !string.IsNullOrEmpty(m_Fields[iIndex]) &&
                 (m_Fields[iIndex].Length <= 1))
            {
                return m_Fields[iIndex][0];
            }
            else
            {
                return cDefault;
            }
        }
        public string GetString(int iIndex, string strDefault)
        {
            if ((m_Fields != null) && (iIndex >= 0) && (iIndex < m_Fields.Length) && !string.IsNullOrEmpty(m_Fields[iIndex]))
            {
                return m_Fields[iIndex];
            }
            else
            {
                return strDefault;
            }
        }
        public DateTime Getddmmyy(int iIndex)
        {
            DateTime dtReturn = DateTime.MinValue;
            if ((m_Fields != null) && (iIndex >= 0) && (iIndex < m_Fields.Length) && !string.IsNullOrEmpty(m_Fields[iIndex]))
            {
                // The field is read as ddmmyy in fixed two-character slices; a day or month that
                // forms no valid date throws inside the try and yields DateTime.MinValue.
                string strDayNum = m_Fields[iIndex].Substring(0, 2);
                string strMonthNum = m_Fields[iIndex].Substring(2, 2);
                string stryr = m_Fields[iIndex].Substring(4, 2);
                try
                {
                    int iDayNum, iMonthNum, iyr;

                    if ((int.TryParse(strDayNum, out iDayNum)) &&
                        (int.TryParse(strMonthNum, out iMonthNum)) &&
                        (int.TryParse(stryr, out iyr)))
                    {

                        // Two-digit years pivot at 80: 79 becomes 2079 and 80 becomes 1980.
                        if (iyr < 80)
                        {
                            iyr = iyr + 2000;
                        }
                        else
                        {
                            iyr = iyr + 1900;
                        }
                        return new DateTime(iyr, iMonthNum, iDayNum);
                    }
                }
                catch { }
            }
            return dtReturn;
        }

        public double GetSpeed(int iValueIndex, int iUnitIndex)
        {
            double dSpeedVal = GetDouble(iValueIndex, 0);
            char cUnit = GetChar(iUnitIndex, ' ');
            // Values with unit M, and zero values, are returned unconverted. K, S and N go through
            // SpeedConvert.UnitToSI with the km/h, mile/h and knot units. Any other or missing
            // unit letter leaves the value as read.
            if ((cUnit == 'M') || (dSpeedVal == 0))
            {
                return dSpeedVal;
            }
            switch(cUnit)
            {
                case 'K':
                    return SpeedConvert.UnitToSI(Unit_Speed.ceSPEED_KM_H, dSpeedVal);
                case 'S':
                    return SpeedConvert.UnitToSI(Unit_Speed.ceSPEED_MILE_H, dSpeedVal);
                case 'N':
                    return SpeedConvert.UnitToSI(Unit_Speed.ceSPEED_KNOTS, dSpeedVal);
                default:
                    return dSpeedVal;
            }
        }
        internal SatelliteInfo GetPRN(int iLogPrefix, int iIndex)
        {
            // A field that is missing or not an integer returns this default-constructed
            // SatelliteInfo; GSADecoder and GSVDecoder test the result through its Unknown flag.
            SatelliteInfo PRNInfo = new SatelliteInfo();

            int iPRN;
            if ((m_Fields == null) || (iIndex < 0) || (iIndex >= m_Fields.Length) || string.IsNullOrEmpty(m_Fields[iIndex]) ||
                 int.TryParse(m_Fields[iIndex], out iPRN) == false)
            {
                return PRNInfo;
            }
            Constellation constel;
            SatelliteSource src;

            // The talker prefix picks the source and a default constellation; GN is reported as
            // GPS with the mixed source, and an unlisted prefix falls back to GPS.
            switch(iLogPrefix)
            {
                case NMEALogHelper.ciNMEA_PREFIX_GP_ID:
                    constel = Constellation.GPS;
                    src = SatelliteSource.NMEA_GPS;
                    break;
                case NMEALogHelper.ciNMEA_PREFIX_GN_ID:
                    constel = Constellation.GPS;
                    src = SatelliteSource.NMEA_MixedGPS;
                    break;
                case NMEALogHelper.ciNMEA_PREFIX_GL_ID:
                    constel = Constellation.GLONASS;
                    src = SatelliteSource.NMEA_GLONASS;
                    break;
                case NMEALogHelper.ciNMEA_PREFIX_GA_ID:
                    constel = Constellation.Galileo;
                    src = SatelliteSource.NMEA_GALILEO;
                    break;
                case NMEALogHelper.ciNMEA_PREFIX_GB_ID:
                    constel = Constellation.BEIDOU;
                    src = SatelliteSource.NMEA_BeiDou;
                    break;
                case NMEALogHelper.ciNMEA_PREFIX_BD_ID:
                    constel = Constellation.BEIDOU;
                    src = SatelliteSource.NMEA_BeiDou;
                    break;
                case NMEALogHelper.ciNMEA_PREFIX_QZ_ID:
                    constel = Constellation.QZSS;
                    src = SatelliteSource.NMEA_QZSS;
                    break;
                default:
                    constel = Constellation.GPS;
                    src = SatelliteSource.NMEA_GPS;
                    break;
            }
            // Numbers 1 to 32 keep the prefix's constellation and their PRN unchanged.
            if ((iPRN >= 1) && (iPRN <= 32))
            {
               return new SatelliteInfo() { Source = src, Constel = constel, PRN = Convert.ToUInt16(iPRN) };
            }
            // Numbers 33 to 64 stay BeiDou or Galileo PRNs for those talkers; for any other talker
            // they are SBAS shifted by 87, so 33 becomes 120.
            if ((iPRN >= 33) && (iPRN <= 64))
            {
                if (src == SatelliteSource.NMEA_BeiDou)
                    return new SatelliteInfo() { Source = src, Constel = Constellation.BEIDOU, PRN = Convert.ToUInt16(iPRN) };
                else if (src == SatelliteSource.NMEA_GALILEO)
                    return new SatelliteInfo() { Source = src, Constel = Constellation.Galileo, PRN = Convert.ToUInt16(iPRN) };
                else
                return new SatelliteInfo() { Source = src, Constel = Constellation.SBAS, PRN = Convert.ToUInt16(iPRN + 87) };
            }
            // The remaining ranges rebase to PRN 1 regardless of talker: 65 gives GLONASS 1, 193
            // gives QZSS 1, 201 and 401 give BeiDou 1, and 301 gives Galileo 1.
            if ((iPRN >= 65) && (iPRN <= 96))
            {
                return new SatelliteInfo() { Source = src, Constel = Constellation.GLONASS, PRN = Convert.ToUInt16(iPRN - 64) };
            }
            if ((iPRN >= 193)&&(iPRN<=200))
            {
                return new SatelliteInfo() { Source = src, Constel = Constellation.QZSS, PRN = Convert.ToUInt16(iPRN + (1 - 193)) };
            }
            if ((iPRN >= 201) && (iPRN <= 235))
            {
                return new SatelliteInfo() { Source = src, Constel = Constellation.BEIDOU, PRN = Convert.ToUInt16(iPRN + (1 - 201)) };
            }
            if ((iPRN >= 301) && (iPRN <= 336))
            {
                return new SatelliteInfo() { Source = src, Constel = Constellation.Galileo, PRN = Convert.ToUInt16(iPRN + (1 - 301)) };
            }
            if ((iPRN >= 401) && (iPRN <= 437))
            {
                return new SatelliteInfo() { Source = src, Constel = Constellation.BEIDOU, PRN = Convert.ToUInt16(iPRN + (1 - 401)) };
            }
            // A number outside the listed ranges keeps its value and gets the Unknown
            // constellation.
            return new SatelliteInfo() { Source = src, Constel = Constellation.Unknown, PRN = Convert.ToUInt16(iPRN) };
        }
    }
}
