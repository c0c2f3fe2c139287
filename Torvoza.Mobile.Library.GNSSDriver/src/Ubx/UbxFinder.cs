/*
 * Adapts UbxLogHelper's frame search to the log manager. It converts the UBX id into a driver log
 * ID and reports Found=false when no complete, known frame is in the buffer.
 */
namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	class UbxFinder : ILogFinder
	{
		public FoundLogInfo FindLog(byte[] DataStream, int iValidBytesInBuffer)
		{
			UbxLogInfo info = UbxLogHelper.FindLog(DataStream, iValidBytesInBuffer);
			if (info != null)
			{
				return new FoundLogInfo() { Found = true, ID = UbxLogHelper.DriverLogIDFromUbxID(info.Id), Start = info.StartIndex, BytesInLog = info.LogLength};
			}
			return new FoundLogInfo() { Found = false };
		}
	}
}
