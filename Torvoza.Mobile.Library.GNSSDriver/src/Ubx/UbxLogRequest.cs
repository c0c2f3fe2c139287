/*
 * Two timed UBX commands that reuse the rate-setting frame from UbxLogHelper. One asks for a log
 * at rate 1 whenever the log has not been seen within its allowed interval. The other sends rate 0
 * for a log while its timestamp is recent. For both, sending the command or receiving the matching
 * log resets the timestamp.
 */
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	class UbxLogRequest : GNSSCommandAbstract
	{
		public UbxLogRequest(short logId, double secondsMaxBetweenReceptions)
		{
			this.LogId = logId;
			this.TimeBetween2Logs = secondsMaxBetweenReceptions;
		}

		public override bool NeedToSendCommand
		{
			// True only once more than TimeBetween2Logs seconds have passed since the last send or
			// matching reception.
			get { return (DateTime.Now - lastProcessed).TotalSeconds > TimeBetween2Logs; }
		}

		public override byte[] GenerateCommand()
		{
			lastProcessed = DateTime.Now;
			return UbxLogHelper.RequestUbxCommand(LogId, 1);
		}

		public override void UpdateReceivedLog(RawLog Log)
		{
			if ( UbxLogHelper.UbxIdFromDriverLogID(Log.ID) == LogId)
				this.lastProcessed = DateTime.Now;
		}
	}

	class UbxLogDisable : GNSSCommandAbstract
	{
		public UbxLogDisable(short logId)
		{
			this.LogId = logId;
			this.TimeBetween2Logs = 0;
		}

		public override bool NeedToSendCommand
		{
			// The opposite of the request: this is true while less than 10 seconds have passed
			// since the last send or matching reception.
			get { return (DateTime.Now - lastProcessed).TotalSeconds < 10; }
		}

		public override byte[] GenerateCommand()
		{
			lastProcessed = DateTime.Now;
			return UbxLogHelper.RequestUbxCommand(LogId, 0);
		}

		public override void UpdateReceivedLog(RawLog Log)
		{
			if (UbxLogHelper.UbxIdFromDriverLogID(Log.ID) == LogId)
				this.lastProcessed = DateTime.Now;
		}
	}
}
