/*
 * Wraps selected NovAtel binary logs as post-processing data. CanDecode accepts seven log IDs
 * covering range, ephemeris, best position and version logs, then requires a valid CRC over the
 * whole record. Decode adds the raw bytes as PostProcessingData. For range logs only, it also
 * stamps them with the GPS time read from the header.
 */
using Torvoza.Common.GNSS;
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Novatel
{
    internal class RawObsDecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {

            var novatelID = NovatelLogHelper.NovatelIdFromDriverLogID(InputLog.ID);

            // The nested switches act as one membership test: any ID not listed in them returns
            // false, and the listed ones fall through to the CRC check.
            switch (novatelID)
            {
                case NovatelLogHelper.csLog_RANGEB:
                case NovatelLogHelper.csLog_RANGECMPB:
                    break;
                default:
                    switch (novatelID)
                    {
                        case NovatelLogHelper.csLog_RAWEPHEMB:
                        case NovatelLogHelper.csLog_GLORAWPHEMB:
                            break;
                        default:
                            switch (novatelID)
                            {
                                case NovatelLogHelper.csLog_BD2RAWEPHEMB:
                                case NovatelLogHelper.csLog_BESTPOSB:
                                case NovatelLogHelper.csLog_VERSIONB:
                                    break;
                                default:
                                    return false;
                            }
                            break;
                    }
                    break;
            }

            // The CRC is checked over the record from its first byte to its last index.
            if (!NovatelLogHelper.CRCIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
            {
                return false;
            }
            return true;
        }

        public DecodedLog Decode(RawLog InputLog)
        {
            if (!CanDecode(InputLog))
                return null;
            DecodedLog decodedLog = new DecodedLog();
            decodedLog.Raw = InputLog;
            var novatelID = NovatelLogHelper.NovatelIdFromDriverLogID(InputLog.ID);

            switch(novatelID)
            {
                case NovatelLogHelper.csLog_RANGEB:
                case NovatelLogHelper.csLog_RANGECMPB:
                    // Milliseconds of the GPS week become seconds, e.g. 345600000 ms gives
                    // 345600.0 s; the week number is read as an unsigned 16-bit value at its own
                    // header offset.
                    double secondsOfWeek = Convert.ToDouble(BitConverter.ToUInt32(InputLog.Data, NovatelLogHelper.ciLogGPSMSOffset)) / 1000.0;
                    GNSSTime time = new GNSSTime(Convert.ToInt32(BitConverter.ToUInt16(InputLog.Data, NovatelLogHelper.ciLogGPSWeekOffset)), secondsOfWeek);
                    decodedLog.Add(new PostProcessingData(InputLog.Data) { Time = time });
                    var decodedTime = new DecodedPPTime();
                    decodedTime.Time = time;
                    decodedLog.Add(decodedTime);
                    break;

                default:
                    decodedLog.Add(new PostProcessingData(InputLog.Data));
                    break;
            }

            return decodedLog;
        }
    }
}
