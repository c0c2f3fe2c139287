/*
 * Decodes one GGA sentence into a position and a solution type. CanDecode requires a known header
 * with the GGA suffix and both NMEA start and end markers. Decode repeats that check and returns
 * null on failure. Otherwise it reads the fields through NMEADecodeHelper and adds a
 * DecodedPosition, then a DecodedSolutionType, to one DecodedLog.
 */
using System;
using Torvoza.Mobile.Include.Unit;
using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class GGADecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            NMEAHeaderInfo lineInfo = NMEALogHelper.GetInfoFromID(InputLog.ID);
            if (lineInfo.Unknown)
                return false;
            if (lineInfo.Suffix != NMEALogHelper.ciNMEA_SUFFIX_GGA_LogID)
                return false;
            if (!NMEALogHelper.HasLogStart(InputLog.Data) ||
                !NMEALogHelper.HasLogEnd(InputLog.Data))
                return false;
            return true;
        }

        public DecodedLog Decode(RawLog InputLog)
        {
            if (!CanDecode(InputLog))
                return null;
            DecodedLog decLog = new DecodedLog();
            decLog.Raw = InputLog;
            NMEADecodeHelper decodeLine = new NMEADecodeHelper(InputLog);

            // A missing or malformed coordinate becomes 0 degrees, and a missing hemisphere letter
            // defaults to N or E, so the value stays positive.
            double dLat = decodeLine.GetDegreeFromDegMin(2,0);
            double dLon = decodeLine.GetDegreeFromDegMin(4,0);
            char cVLat = decodeLine.GetChar(3, 'N');
            char cVLon = decodeLine.GetChar(5, 'E');
            int fixQuality = decodeLine.GetInt(6, 0);
            int iNumSat = decodeLine.GetInt(7,0);
            double dHDOP = decodeLine.GetDouble(8,0);
            double dMSLHeight = decodeLine.GetDouble(9,0);
            double dGeoidSep = decodeLine.GetDouble(11,0);
            double dTime = decodeLine.dGetSecondsFromHHMMSS(1, 0);

            if ((cVLat == 's') || (cVLat == 'S'))
                dLat *= -1;

            if ((cVLon == 'w') || (cVLon == 'W'))
                dLon *= -1;

            // Create a position with the gathered values
            DecodedPosition position = new DecodedPosition();

            var utcNow = DateTime.UtcNow;
            // The sentence carries only a time of day, so the date comes from the device's UTC
            // clock at decode time; a missing time gives midnight.
            var utcDateTime = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day);
            utcDateTime = utcDateTime.AddSeconds(dTime);

            // A fix stamped 23:59:59 but decoded at 00:00:01 belongs to the previous day; the next
            // check handles the reverse skew.
            if (utcDateTime.Hour == 23 && utcNow.Hour == 0) // in case of day crossing
                utcDateTime = utcDateTime.AddDays(-1);

            if(utcDateTime.Hour == 0 && utcNow.Hour == 23) // in case of day crossing
                utcDateTime = utcDateTime.AddDays(1);

            position.Time = GNSSTimeConverter.UTC2GNSS(utcDateTime);
            position.LatitudeDegree = dLat;
            position.LongitudeDegree = dLon;
            position.MSLHeight = dMSLHeight;
            // For example, 545.4 m MSL plus 46.9 m separation gives 592.3 m; a missing separation
            // leaves both heights equal.
            position.EllipsoidalHeight = dMSLHeight + dGeoidSep;
            decLog.Add(position);

            // Create the Solution type info and add it
            DecodedSolutionType solutionType = new DecodedSolutionType();
            // Fix quality 3 and any unlisted value map to unknown; a missing field parses as 0 and
            // reports no fix.
            switch (fixQuality)
            {
                case 0:
                    solutionType.SolutionType = GNSSSolutionTypeEnum.ceNoPositionFix;
                    break;
                case 1:
                   
                    solutionType.SolutionType = GNSSSolutionTypeEnum.ceGNSS;
                    break;
                case 2:
                    solutionType.SolutionType = GNSSSolutionTypeEnum.ceDGNSS;
                    break;
                case 4:
                    solutionType.SolutionType = GNSSSolutionTypeEnum.ceRTKFixed;
                    break;
                case 5:
                    solutionType.SolutionType = GNSSSolutionTypeEnum.ceRTKFloat;
                    break;
                default:
                    solutionType.SolutionType = GNSSSolutionTypeEnum.ceUnknown;
                    break;
            }
            decLog.Add(solutionType);

            return decLog;
        }
    }
}
