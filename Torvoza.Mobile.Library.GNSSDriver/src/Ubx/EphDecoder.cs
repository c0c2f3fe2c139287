/*
 * Decoder that accepts three UBX log types and passes each whole raw frame on as post-processing
 * data, without extracting a time.
 */
using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	class EphDecoder : ILogDecoder
	{
		public bool CanDecode(RawLog InputLog)
		{
			// We already find Logs that have a validated Checksum.
			switch (UbxLogHelper.UbxIdFromDriverLogID(InputLog.ID))
			{
				case UbxLogHelper.csLog_RxmEph:
				case UbxLogHelper.csLog_AidEph:
				case UbxLogHelper.csLog_PosLlh:
					break;
				default:
					return false;
			}

			// The checksum is checked again from offset 0, so Data must begin with the sync bytes
			// and hold at least 8 bytes.
			if (!UbxLogHelper.ChecksumIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
				return false;

			return true;
		}
		public DecodedLog Decode(RawLog InputLog)
		{
			if (!CanDecode(InputLog))
				return null;

			DecodedLog decLog = new DecodedLog() { Raw = InputLog };
			PostProcessingData ppd = new PostProcessingData(InputLog.Data);
			// Because EphDecoder is registered before the other decoders, it also takes PosLlh
			// frames, and the log manager stops at the first decoder that succeeds.
			decLog.Add(ppd);
			return decLog;
		}
	}
}
