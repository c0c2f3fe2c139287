/*
 * Decodes one GST sentence into a DecodedStdDev holding the latitude, longitude and height error
 * values from fields 6, 7 and 8, after the same acceptance check as the other NMEA decoders.
 */
using Torvoza.Mobile.Include.Unit;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class GSTDecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            NMEAHeaderInfo lineInfo = NMEALogHelper.GetInfoFromID(InputLog.ID);
            if (lineInfo.Unknown)
                return false;
            if (lineInfo.Suffix != NMEALogHelper.ciNMEA_SUFFIX_GST_LogID)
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
            double dTimepStamp = decodeLine.dGetSecondsFromHHMMSS(1, 0);
            double dRangeRMS = decodeLine.GetDouble(2, 0);
            // Missing error fields become 0 rather than being left out.
            double dLatError = decodeLine.GetDouble(6, 0);
            double dLonError = decodeLine.GetDouble(7, 0);
            double dHError = decodeLine.GetDouble(8, 0);

            DecodedStdDev stdDev = new DecodedStdDev();
            // The time is stored as seconds since midnight with no date attached, e.g. 172814.0
            // becomes 62894.0; a missing time gives 0.
            stdDev.Time.ExtendedTime = dTimepStamp;
            stdDev.Latitude = dLatError;
            stdDev.Longitude = dLonError;
            stdDev.Height = dHError;
            decLog.Add(stdDev);
            return decLog;
        }
    }
}
