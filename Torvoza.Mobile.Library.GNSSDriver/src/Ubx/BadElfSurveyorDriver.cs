/*
 * Driver for a Bad Elf Surveyor that receives UBX and NMEA data over Bluetooth. Its command
 * manager adds a single request that sends a fixed byte command when no relevant log has arrived
 * for 5 seconds. Each ProcessRawDataAsync call advances the command timers, reads and parses one
 * chunk through the log manager, and then sends every queued command back on the same stream.
 */
using Torvoza.Mobile.Library.GNSSDriver.NMEA;
using System;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	/// <summary>
	/// Timer-based request. lastProcessed is reset by sending the command and by receiving matching
	/// logs.
	/// </summary>
	class BadElfSurveyorLogRequest : GNSSCommandAbstract
	{
		public BadElfSurveyorLogRequest(short logId, double secondsMaxBetweenReceptions)
		{
			this.LogId = logId;
			this.TimeBetween2Logs = secondsMaxBetweenReceptions;
		}

		public override bool NeedToSendCommand
		{
			get { return (DateTime.Now - lastProcessed).TotalSeconds > TimeBetween2Logs; }
		}

		public override byte[] GenerateCommand()
		{
			lastProcessed = DateTime.Now;
			// This always returns the same 17-byte sequence, whatever LogId is.
			return new byte[]{36, 190, 0, 17, 4, 1, 2, 6, 49, 1, 50, 4, 51, 4, 97, 13, 10};
		}

		public override void UpdateReceivedLog(RawLog Log)
		{
			short logid = UbxLogHelper.UbxIdFromDriverLogID(Log.ID);
			if (logid == LogId)
				this.lastProcessed = DateTime.Now;
			// When this request is built with csLog_BadElfSurv, the arrival of any of these five
			// UBX logs counts as activity. That keeps the 5-second resend from firing while data
			// is flowing.
			switch (logid)
			{
				case UbxLogHelper.csLog_RxmRaw:
				case UbxLogHelper.csLog_RxmRawX:
				case UbxLogHelper.csLog_RxmEph:
				case UbxLogHelper.csLog_AidEph:
				case UbxLogHelper.csLog_PosLlh:
				if (LogId == UbxLogHelper.csLog_BadElfSurv)
				{
					this.lastProcessed = DateTime.Now;
				}
				break;
			}
		}
	}
	class BadElfSurveyorCommandManager : CommandManagerAbstract
	{
		protected override void GenerateCommands()
		{
			base.GenerateCommands();
			// Allows 5 seconds between receptions before the command is sent again.
			this.m_Commands.Add(new BadElfSurveyorLogRequest(UbxLogHelper.csLog_BadElfSurv, 5));
		}
	}
	class BadElfSurveyorPPDriver : GNSSDriverAbstract
	{
		public BadElfSurveyorPPDriver() : base(GNSSDriverConnectionType.ceBluetooth)
		{ }

		protected override void CreateLogFinders()
		{
			this.m_LogManager.AddFinder(new UbxFinder());
			this.m_LogManager.AddFinder(new NMEAFinder());
		}
		protected override void CreateLogDecoders()
		{
			this.m_LogManager.AddDecoder(new EphDecoder());
			this.m_LogManager.AddDecoder(new RxmRawDecoder());
			this.m_LogManager.AddDecoder(new GGADecoder());
			this.m_LogManager.AddDecoder(new GSTDecoder());
			this.m_LogManager.AddDecoder(new VTGDecoder());
			this.m_LogManager.AddDecoder(new GSADecoder());
			this.m_LogManager.AddDecoder(new GSVDecoder());
		}

		protected override void CreateCommandManager()
		{
			this.m_CommandManager = new BadElfSurveyorCommandManager();
			this.m_CommandManager.CommandRequests += CommandRequested;
		}

		public override async Task ProcessRawDataAsync(object GNSSSource)
		{
			try
			{
				IGNSSDataStream sr = GNSSSource as IGNSSDataStream;
				if (sr != null)
				{
					await ProcessStreamData(sr);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// All exceptions are swallowed, so a failed read or send only ends this pass. The caller
		/// is expected to call again.
		/// </summary>
		async Task ProcessStreamData(IGNSSDataStream dataStream)
		{
			try
			{

				// The timers are ticked before reading, so commands raised now are sent in this
				// same pass, after the received chunk is parsed.
				this.m_CommandManager.TickCommandsInTime();
				if (dataStream.Connected)
				{
					IGNSSDataReceived data = await dataStream.ReceiveAsync();
					if (data.Status == GNSSDataStatus.eOK)
					{
						if (data.Data != null)
							this.m_LogManager.ParseStream(data);
					}

					while (this.m_CommandsToSendToReceiverStack.Count > 0)
					{
						CommandRequiredEventArgs args = this.m_CommandsToSendToReceiverStack.Pop();
						// Each send is waited on synchronously, which keeps commands in the order
						// they are popped.
						dataStream.SendAsync(args.Command).Wait();
					}
				}
			}
			catch
			{
			}
		}
	}
}
