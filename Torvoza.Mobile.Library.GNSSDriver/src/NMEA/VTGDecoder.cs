/*
 * Turns a VTG sentence into a DecodedSpeed carrying a direction in degrees and a horizontal speed.
 * CanDecode accepts only known VTG ids with NMEA framing, and Decode returns null for anything
 * else.
 */
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class VTGDecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            NMEAHeaderInfo stHeader = NMEALogHelper.GetInfoFromID(InputLog.ID);
            if(stHeader.Unknown)
            {
                return false;
            }

            if(stHeader.Suffix != NMEALogHelper.ciNMEA_SUFFIX_VTG_LogID)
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
                return null;
            }

            var RetVal = new DecodedLog() { Raw = InputLog };
            var decoder = new NMEADecodeHelper(InputLog);

            // $--VTG,(1)x.x,(2)T,(3)x.x,(4)M,(5)x.x,(6)N,(7)x.x,(8)K,(9)m,(10)*hh

            Double dTrack = decoder.GetDouble(1, 0d);
            // 'T' and 'M' are the fallback values passed for the unit letters.
            Char cTrack = decoder.GetChar(2, 'T');
            Double dMag = decoder.GetDouble(3, 0d);
            Char cMag = decoder.GetChar(4, 'M');
            // Speed is read from field 5, with field 6 passed alongside it.
            Double dSpeed = decoder.GetSpeed(5, 6);

            var Speed = new DecodedSpeed();

            // Field 1 is used when field 2 is 'T'. Otherwise field 3 is used only if its own
            // letter is 'T', and if neither matches the direction is left unset while the speed is
            // still filled.
            if(cTrack == 'T')
            {
                Speed.HorizontalDirectionDegree = dTrack;
            }
            else if(cMag == 'T')
            {
                Speed.HorizontalDirectionDegree = dMag;
            }

            Speed.HorizontalMeterPerSecond = dSpeed;
            RetVal.Add(Speed);

            return RetVal;
        }
    }
}
