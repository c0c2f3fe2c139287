/*
 * Turns an RMC sentence into a DecodedRTKTime. CanDecode accepts only known RMC ids with NMEA
 * framing. Decode joins the sentence's time of day with its date, converts that UTC instant to
 * GNSS time, and returns it inside a DecodedLog.
 */
using System;
using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class RMCDecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            NMEAHeaderInfo stHeader = NMEALogHelper.GetInfoFromID(InputLog.ID);
            if(stHeader.Unknown)
            {
                return false;
            }

            if(stHeader.Suffix != NMEALogHelper.ciNMEA_SUFFIX_RMC_LogID)
            {
                return false;
            }

            if (!NMEALogHelper.HasLogStart(InputLog.Data) || !NMEALogHelper.HasLogEnd(InputLog.Data))
            {
                return false;
            }

            return true;

        }

        public DecodedLog Decode(RawLog InputLog)
        {
            if (!CanDecode(InputLog))
            {
                // Decode re-runs CanDecode and returns null for anything CanDecode would reject.
                return null;
            }

            var RetVal = new DecodedLog() { Raw = InputLog };
            var decoder = new NMEADecodeHelper(InputLog);

            // $--RMC,(1)hhmmss(R),A,(2)llll.ll(R),v,(3)yllll.ll(R),v,(4)x.x(R),(5)vvv.v(R),(6)ddmmyy(R),(7)vvv.v(O),(8)x.x(O),(9)m(O),(10)n(O)

            TimeSpan timeSpan = decoder.GetTimeFromHHMMSS(1);



            // Field 9 is read as the ddmmyy date. A result of DateTime.MinValue is treated as no
            // date, and today's UTC date is used instead.
            DateTime time = decoder.Getddmmyy(9);

            if( time == DateTime.MinValue)
            {
                time = DateTime.UtcNow.Date;
            }

            // The date is at midnight, so adding the span gives the full instant; for example, the
            // date plus 10:15:30.
            time = time.Add(timeSpan);

            GNSSTime gnssTime = GNSSTimeConverter.UTC2GNSS(time);

            var RTKTime = new DecodedRTKTime() { Time = gnssTime };

            RetVal.Add(RTKTime);

            return RetVal;
        }
    }
}
