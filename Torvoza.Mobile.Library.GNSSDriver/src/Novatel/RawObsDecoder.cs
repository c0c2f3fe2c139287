using Torvoza.Common.GNSS;
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Novatel
{
    internal class RawObsDecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {

            var novatelID = NovatelLogHelper.NovatelIdFromDriverLogID(InputLog.ID);

            switch (novatelID)
            {
                case 43:
                case 140:
                    break;
                default:
                    switch (novatelID)
                    {
                        case 41:
                        case 792:
                            break;
                        default:
                            switch (novatelID)
                            {
                                case 413:
                                case 42:
                                case 37:
                                    break;
                                default:
                                    return false;
                            }
                            break;
                    }
                    break;
            }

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
                case 43:
                case 140:
                    double milliseconds = Convert.ToDouble(BitConverter.ToUInt32(InputLog.Data, 16)) / 1000.0;
                    GNSSTime time = new GNSSTime(Convert.ToInt32(BitConverter.ToUInt16(InputLog.Data, 14)), milliseconds);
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
