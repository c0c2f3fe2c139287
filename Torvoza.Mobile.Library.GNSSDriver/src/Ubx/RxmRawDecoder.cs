/*
 * Two decoders that read the GNSS week and time of week from the first payload fields of a UBX
 * raw-measurement frame. Each one returns the whole frame as post-processing data stamped with
 * that time, plus a separate time entry.
 */
using Torvoza.Common.GNSS;
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	class RxmRawDecoder : ILogDecoder
	{
		public bool CanDecode(RawLog InputLog)
		{
			// We already find Logs that have a validated Checksum.
			if (UbxLogHelper.UbxIdFromDriverLogID(InputLog.ID) != UbxLogHelper.csLog_RxmRaw)
				return false;

			if (!UbxLogHelper.ChecksumIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
				return false;

			return true;
		}
		public DecodedLog Decode(RawLog InputLog)
		{
			if (!CanDecode(InputLog))
				return null;

			DecodedLog result = new DecodedLog() { Raw = InputLog };
			// The payload starts right after the 6-byte header.
			int dataOffset = UbxLogHelper.ciHeaderLength;
			int weekOffset = dataOffset + 4;
			// The first payload field holds milliseconds as a UInt32. For example, 345600500
			// becomes 345600.5 seconds of week.
			double secondsOfWeek = Convert.ToDouble(BitConverter.ToUInt32(InputLog.Data, dataOffset)) / 1000.0;
			// The week number is the UInt16 just after the 4-byte time field, at frame offset 10.
			GNSSTime time = new GNSSTime(Convert.ToInt32(BitConverter.ToUInt16(InputLog.Data, weekOffset)), secondsOfWeek);
			result.Add(new PostProcessingData(InputLog.Data) { Time = time });
			result.Add(new DecodedPPTime() { Time = time });
			return result;
		}
	}

	class RxmRawXDecoder : ILogDecoder
	{
		public bool CanDecode(RawLog InputLog)
		{
			// We already find Logs that have a validated Checksum.
			if (UbxLogHelper.UbxIdFromDriverLogID(InputLog.ID) != UbxLogHelper.csLog_RxmRawX)
				return false;

			if (!UbxLogHelper.ChecksumIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
				return false;

			return true;
		}
		public DecodedLog Decode(RawLog InputLog)
		{
			if (!CanDecode(InputLog))
				return null;

			DecodedLog result = new DecodedLog() { Raw = InputLog };
			int dataOffset = UbxLogHelper.ciHeaderLength;
			int weekOffset = dataOffset + 8;
			// Unlike RxmRaw, the time of week here is already a double in seconds, so there is no
			// division. The 8-byte field places the week number at frame offset 14.
			double s = BitConverter.ToDouble(InputLog.Data, dataOffset);
			GNSSTime time = new GNSSTime(Convert.ToInt32(BitConverter.ToUInt16(InputLog.Data, weekOffset)), s);
			result.Add(new PostProcessingData(InputLog.Data) { Time = time });
			result.Add(new DecodedPPTime() { Time = time });
			return result;
		}
	}
}
