
/*
 * Adapts DalnofenLogHelper.FindLog to ILogFinder. It converts the binary id to the driver id (1000
 * plus the id, so 95 becomes 1095) and reports the start and total length. When nothing is found,
 * only Found=false is set.
 */
namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class DalnofenFinder : ILogFinder
    {
        public FoundLogInfo FindLog(byte[] DataStream, int iValidBytesInBuffer)
        {
            DalnofenLogInfo foundLog = DalnofenLogHelper.FindLog(DataStream, iValidBytesInBuffer);
            if (foundLog != null)
            {
                return new FoundLogInfo { Found = true, ID = DalnofenLogHelper.DriverLogIDFromHemiID(foundLog.Id), Start = foundLog.StartIndex, BytesInLog = foundLog.LogLength };
            }

            return new FoundLogInfo { Found = false };
        }
    }
}
