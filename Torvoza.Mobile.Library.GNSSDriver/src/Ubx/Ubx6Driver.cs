/*
 * Driver for u-blox 6 receivers over Bluetooth in post-processing mode. Its command manager asks
 * for raw measurements and position every 5 seconds and ephemerides every hour whenever those logs
 * stop arriving. Each ProcessRawDataAsync call advances the command timers, reads one chunk,
 * parses it with the UBX and NMEA finders and decoders, and then writes all queued commands to the
 * stream.
 */
using Torvoza.Mobile.Library.GNSSDriver.NMEA;
using System;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	/// <summary>
	/// Logs used by PolyPost for ublox products.
	/// </summary>
  class Ubx6PPCommandManager : CommandManagerAbstract
  {
		protected override void GenerateCommands()
		{
			base.GenerateCommands();
			// The numbers are the seconds allowed without receiving the log before the request is
			// sent again.
			this.m_Commands.Add(new UbxLogRequest(UbxLogHelper.csLog_RxmRaw, 5));
			this.m_Commands.Add(new UbxLogRequest(UbxLogHelper.csLog_PosLlh, 5));

			this.m_Commands.Add(new UbxLogRequest(UbxLogHelper.csLog_RxmEph, 3600));
			this.m_Commands.Add(new UbxLogRequest(UbxLogHelper.csLog_AidEph, 3600));
		}
  }
  /// <summary>
  /// Driver used for ublox GNS devices in Polypost PP mode.
  /// </summary>
	class Ubx6PPDriver : GNSSDriverAbstract
	{
		public Ubx6PPDriver() : base(GNSSDriverConnectionType.ceBluetooth)
		{ }

		protected override void CreateLogFinders()
		{
			this.m_LogManager.AddFinder(new UbxFinder());
			this.m_LogManager.AddFinder(new NMEAFinder());
		}
		protected override void CreateLogDecoders()
		{
			this.m_LogManager.AddDecoder(new EphDecoder());
			// RxmRawDecoder matches the csLog_RxmRaw request above. The M8 driver uses RxmRawX
			// instead.
			this.m_LogManager.AddDecoder(new RxmRawDecoder());
			this.m_LogManager.AddDecoder(new GGADecoder());
			this.m_LogManager.AddDecoder(new GSTDecoder());
			this.m_LogManager.AddDecoder(new VTGDecoder());
			this.m_LogManager.AddDecoder(new GSADecoder());
			this.m_LogManager.AddDecoder(new GSVDecoder());
		}

		protected override void CreateCommandManager()
		{
			this.m_CommandManager = new Ubx6PPCommandManager();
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

		async Task ProcessStreamData(IGNSSDataStream dataStream)
		{
			try
			{

				// The timers are ticked first, so requests raised here are sent later in the same
				// pass, after parsing.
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
						// This blocks on each send. If a send throws, the catch below skips any
						// commands still queued until the next call.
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
