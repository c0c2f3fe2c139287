/*
 * Builds one location record per receiver epoch out of separate driver callbacks for position,
 * time, DOPs, standard deviation, satellites, solution type and extra data, and also buffers raw
 * post-processing data for saving. A new position closes the pending location: that location is
 * checked, filled from the previously published one and sent through MessagingCenter before a
 * fresh one is started. Positions and GNSS times are matched in either arrival order, using a 100
 * ms tolerance or half the estimated data rate. Raw post-processing data goes into a locked queue
 * and is flushed in batches, on a background task serialized by a semaphore, to one file per
 * project and session, each batch preceded by a position block.
 */
using Torvoza.Common.GNSS;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Library.GNSSDriver;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
	public class GNSSHelperClient : IGNSSClient
	{
		/// <summary>
		/// Created lazily on the first Singleton call; the constructor registers the instance with
		/// GNSSManager, which is how the callbacks below reach it.
		/// </summary>
		private static GNSSHelperClient m_stSingleton = null;
		public static GNSSHelperClient Singleton()
		{
			InitializeSingleton();
			return m_stSingleton;
		}
		static private void InitializeSingleton()
		{
			if (m_stSingleton == null)
				m_stSingleton = new GNSSHelperClient();
		}

		/// <summary>
		/// Used only by StatusUpdateAsync to check whether the configured receiver is still paired.
		/// </summary>
		private readonly Library.Bluetooth.BluetoothAccessHelper m_BTHelper = new Library.Bluetooth.BluetoothAccessHelper();

		private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();
		private readonly FileManager m_FileMngr = FileManager.Instance();

		/// <summary>
		/// The flush threshold counts queued entries, not elapsed time; ProcessPPData compares it
		/// with the queue length.
		/// </summary>
		const int RAW_DATA_BUFFER_SIZE_SECONDS = 300;

		/// <summary>
		/// The most recently published location. CheckAndFillMissingInfo borrows values from it,
		/// and CheckRawDataAndSave writes its position ahead of raw data.
		/// </summary>
		private LocationItem m_LastReceivedLocation;

		/// <summary>
		/// Every access goes through the lock in ProcessPPData; the background saver only receives
		/// a copied array.
		/// </summary>
		private readonly System.Collections.Generic.Queue<RawDataInfo> m_RawBinaryObsBuffer = new System.Collections.Generic.Queue<RawDataInfo>();
		private static readonly object m_BinaryBufferLock = new object();

		/// <summary>
		/// Lets only one CheckRawDataAndSave run write files at a time, even though each flush
		/// starts its own task.
		/// </summary>
		private readonly SemaphoreSlim semaphoreBinaryFile = new SemaphoreSlim(1);

		/// <summary>
		/// Restarted on every time message and read by the other callbacks as "time since the
		/// current epoch began". Extra data is attached only while this is under 2000 ms.
		/// </summary>
		public System.Diagnostics.Stopwatch GNSSTimeAge { get; private set; } = new Stopwatch();
		/// <summary>
		/// Restarted on every position; time callbacks use it to decide whether a time still
		/// belongs to the pending position.
		/// </summary>
		public System.Diagnostics.Stopwatch GNSSLocationAge { get; private set; } = new Stopwatch();

		/// <summary>
		/// Gap between the last two time messages, starting at 1000. Half of it is the matching
		/// window: at 200 ms between epochs, a time and a position must be less than 100 ms apart.
		/// </summary>
		public long EstimatedDataRateMilliSeconds { get; private set; } = 1000;
		/// <summary>
		/// Trimmed to the four newest entries in the time callbacks; positions search it newest
		/// first.
		/// </summary>
		public ConcurrentQueue<GNSSTime> LastFourReceivedGNSSTime { get; private set; } = new ConcurrentQueue<GNSSTime>();
		/// <summary>
		/// -1 means no project; raw data is then never saved, only kept in a sliding queue.
		/// </summary>
		public int CurrentProjectId { get; set; } = -1;

		private GNSSHelperClient()
		{
			GNSSManager.Singleton().AddClient(this);
		}

		/// <summary>
		/// The location being built for the current epoch; the other callbacks add to it until the
		/// next position replaces it.
		/// </summary>
		public LocationItem ReceivedLocation { get; private set; }
		public GNSSTime LastReceivedGNSSTime { get; private set; }

		public string CurrentSessionGUID { get; set; }

		/// <summary>
		/// Kept across satellite-list messages, so a message that covers one constellation resets
		/// only that constellation's count. Cleared when data is interrupted.
		/// </summary>
		System.Collections.Generic.Dictionary<Constellation, int> m_SatCountPerConstel = new System.Collections.Generic.Dictionary<Constellation, int>();

		/// <summary>
		/// Newest post-processing timestamp accepted so far; older or equal timestamps are dropped.
		/// </summary>
		System.DateTime m_LastPPDataTimeStampUTC = System.DateTime.MinValue;

		public bool ActiveWhileAsleep { get; set; } = false;
		bool IGNSSClient.ActiveWhileAsleep => ActiveWhileAsleep;

		public Task GNSSConnectionTimedOut()
		{
			return Task.CompletedTask;
		}

		public async Task GNSSDataInterruptedAsync()
		{
			// Clearing the counts stops satellites seen before the interruption from being added
			// into totals after it.
			await Task.Run(() =>
			{
				m_SatCountPerConstel.Clear();
				MessagingCenter.Send(this, "GNSSDataInterrupted");
			});
		}

		public Task GNSSDataResumedAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// The previous pending location is published only if CheckAndFillMissingInfo accepts it,
		/// and only then does it become m_LastReceivedLocation; a rejected one is dropped.
		/// </summary>
		public Task PositionReceivedAsync(DecodedPosition Data)
		{
			if (ReceivedLocation != null)
			{
				if (CheckAndFillMissingInfo())
				{
					MessagingCenter.Send(ReceivedLocation, "ReceivedLocation");
					m_LastReceivedLocation = ReceivedLocation;
				}
				ReceivedLocation = null;
			}
			// Starts as plain RT; SolutionTypeReceivedAsync or LocationExtrasReceivedAsync may
			// upgrade it later in the epoch.
			ReceivedLocation = new LocationItem();
			ReceivedLocation.Position.RT = new RTPositionItem()
			{
				LatitudeDD = Data.LatitudeDegree,
				LongitudeDD = Data.LongitudeDegree,
				EllipsoidHeightM = Data.EllipsoidalHeight,
				SolutionType = LocationSolutionType.RT
			};

			GNSSLocationAge.Restart();

			// A position with its own time is snapped to the newest recent GNSS time within 100
			// ms, which supplies week and second. Example: a position at t+50 ms matches a time at
			// t, and the location takes that time's exact UTC.
			if ((Data.Time != null) && (!Data.Time.Empty))
			{
				ReceivedLocation.TimeStampAsDateTime = Data.Time.UTC;

				// Try to match GNSS Time format now since it will always be sent before a Position from Device
				foreach (var time in LastFourReceivedGNSSTime.Reverse())
				{
					if (Math.Abs((time.UTC - ReceivedLocation.TimeStampAsDateTime).TotalMilliseconds) < 100)
					{
						ReceivedLocation.TimeStampAsDateTime = time.UTC;
						ReceivedLocation.GNSSTime = new GNSSTimeSpan();
						ReceivedLocation.GNSSTime.Start.Week = time.Week;
						ReceivedLocation.GNSSTime.Start.Second = time.Second;
						break;
					}
				}
			}
			else if ((LastReceivedGNSSTime != null) && (GNSSTimeAge.IsRunning) && (GNSSTimeAge.ElapsedMilliseconds < EstimatedDataRateMilliSeconds / 2))
			{
				// No own time: the last GNSS time is used only if it is younger than half the data
				// rate. At 1000 ms, a time 300 ms old is used, but one 600 ms old is not.
				ReceivedLocation.TimeStampAsDateTime = LastReceivedGNSSTime.UTC;
				ReceivedLocation.GNSSTime = new GNSSTimeSpan();
				ReceivedLocation.GNSSTime.Start.Week = LastReceivedGNSSTime.Week;
				ReceivedLocation.GNSSTime.Start.Second = LastReceivedGNSSTime.Second;
			}

			return Task.CompletedTask;
		}
		public Task DOPsReceivedAsync(DecodedDOPs Data)
		{
			if (ReceivedLocation != null)
			{
				// Replaces any DOPs set earlier in this epoch, including ones from
				// LocationExtrasReceivedAsync.
				if (GNSSTimeAge.ElapsedMilliseconds < 2000) //Need an epoch within two second or stop adding it
				{
					ReceivedLocation.Position.RT.DOPS = new DopsItem()
					{
						HDOP = Data.HDOP,
						PDOP = Data.PDOP,
					};
				}
			}
			return Task.CompletedTask;
		}

		public Task SatellitesListReceivedAsync(DecodedSatellitesList Data)
		{
			if (ReceivedLocation != null)
			{
				if (GNSSTimeAge.ElapsedMilliseconds < 2000) //Need an epoch within two second or stop adding it
				{
					int satCountTotal = 0;

					var allConstel = Data.Satellites.Select(x => x.Constel).Distinct();
					// The guess draws on the sky plot history kept by SkyPlotReceivedAsync. When
					// it names a constellation, every satellite in this list is counted under it,
					// whatever its own tag.
					Constellation guessedConstellation = GNSSConstellationHelper.GuessWhichConstellation(
						Data.Satellites,
						m_SkyPlotListAll);

					// Without a guess, only the constellations present in this message are reset;
					// the others keep their counts from earlier messages.
					if (guessedConstellation == Constellation.Unknown)
					{
						//We have no other infos, so we put all the current infos without filters to all constellation
						foreach (Constellation constel in allConstel)
						{
							m_SatCountPerConstel[constel] = 0;
						}
					}
					else
					{
						m_SatCountPerConstel[guessedConstellation] = 0;
					}

					foreach (var data in Data.Satellites)
					{
						// Satellites tagged Unknown are never counted, even when a guessed
						// constellation would take them.
						if (data.Constel == Constellation.Unknown)
						{
							continue;
						}

						Constellation logicalConstel = (guessedConstellation == Constellation.Unknown) ? data.Constel : guessedConstellation;
						m_SatCountPerConstel[logicalConstel]++;
					}

					// The total includes counts kept from earlier messages. Example: a GPS list
					// with 8 satellites and then a GLONASS list with 6 give 14.
					foreach (var item in m_SatCountPerConstel)
					{
						satCountTotal += item.Value;
					}

					ReceivedLocation.Position.RT.NumberOfSatellites = satCountTotal;
				}
			}

			return Task.CompletedTask;
		}
		/// <summary>
		/// Merged sky plot entries, keyed by PRN and constellation. Entries not refreshed for 10
		/// seconds are removed, so only recent satellites inform the constellation guess.
		/// </summary>
		System.Collections.Generic.List<SkyPlotInfo> m_SkyPlotListAll = new System.Collections.Generic.List<SkyPlotInfo>();
		public Task SkyPlotReceivedAsync(DecodedSkyPlot Data)
		{
			foreach (SkyPlotInfo infoReceived in Data.Satellites)
			{
				var dup = m_SkyPlotListAll.FirstOrDefault(x => x.PRN == infoReceived.PRN && x.Constel == infoReceived.Constel);
				if (dup == null)
				{
					// The received object itself is stored and stamped; later messages update it
					// in place.
					infoReceived.LastReceived = DateTime.UtcNow;
					m_SkyPlotListAll.Add(infoReceived);
				}
				else
				{
					dup.AzimuthDegree = infoReceived.AzimuthDegree;
					dup.ElevationDegree = infoReceived.ElevationDegree;
					dup.SNR = infoReceived.SNR;
					dup.Status = infoReceived.Status;
					dup.LastReceived = DateTime.UtcNow;
				}
			}

			// Walking backwards keeps RemoveAt from shifting entries that have not been checked
			// yet.
			for (int idx = m_SkyPlotListAll.Count - 1; idx >= 0; idx--)
			{
				if (DateTime.UtcNow - m_SkyPlotListAll[idx].LastReceived > TimeSpan.FromSeconds(10))
				{
					m_SkyPlotListAll.RemoveAt(idx);
				}
			}

			return Task.CompletedTask;
		}

		public Task SolutionTypeReceivedAsync(DecodedSolutionType Data)
		{
			if (ReceivedLocation != null)
			{
				if (GNSSTimeAge.ElapsedMilliseconds < 2000) //Need an epoch within two second or stop adding it
				{
					// RTK fixed and float are reported only when RTK is selected in settings;
					// every other case becomes RT.
					if (AppSettings.GNSS.RTK_Selected)
					{
						if (Data.SolutionType == GNSSSolutionTypeEnum.ceRTKFixed)
						{
							ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RTKFixed;
						}
						else if (Data.SolutionType == GNSSSolutionTypeEnum.ceRTKFloat)
						{
							ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RTKFloat;
						}
						else
						{
							ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RT;
						}
					}
					else
					{
						ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RT;
					}
				}
			}
			return Task.CompletedTask;
		}
		public Task SpeedReceivedAsync(DecodedSpeed Data)
		{
			return Task.CompletedTask;
		}
		public async Task StatusUpdateAsync(GNSSDriverStatus status)
		{
			// Every status is broadcast before the iOS Bluetooth check, so listeners see
			// reconnecting even if the manager is then stopped.
			MessagingCenter.Send(this, "GNSSReceiverStatusUpdate", status);

			if ((status == GNSSDriverStatus.ceReconnecting)
				&& (Device.RuntimePlatform == Device.iOS)
				&& (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth))
			{
				//This to fix the constant logoff when bluetooth is disconnected
				//Make sure we are in an exception due to BT connection not just some random error
				System.Collections.ObjectModel.Collection<Library.Bluetooth.BluetoothDeviceInfo> deviceInfo = await m_BTHelper.GetPairedDevicesAsync();

				bool isDeviceStillPaired = false;

				// A device counts as still paired if either its connect ID or its name matches the
				// settings.
				foreach (Library.Bluetooth.BluetoothDeviceInfo info in deviceInfo)
				{
					if ((info.ConnectID == AppSettings.GNSS.BluetoothConnectString)
						|| (info.Name == AppSettings.GNSS.BluetoothDeviceName))
					{
						isDeviceStillPaired = true;
						break;
					}
				}

				// Stops the manager only when the configured device is gone from the paired list,
				// not on every reconnect.
				if (!isDeviceStillPaired)
				{
					GNSSManager.Singleton().Stop();
				}
			}
		}

		public Task StdDevReceivedAsync(DecodedStdDev Data)
		{
			if (ReceivedLocation != null)
			{
				if (GNSSTimeAge.ElapsedMilliseconds < 2000) //Need an epoch within two second or stop adding it
				{
					ReceivedLocation.Position.RT.StdDev = new StdDevItem();
					// When the latitude and longitude values are equal, the per-axis fields stay
					// unset, but height and horizontal accuracy are still filled.
					if (Data.Latitude != Data.Longitude)
					{
						ReceivedLocation.Position.RT.StdDev.LatitudeM = Math.Round(Data.Latitude, 2);
						ReceivedLocation.Position.RT.StdDev.LongitudeM = Math.Round(Data.Longitude, 2);
					}

					ReceivedLocation.Position.RT.StdDev.EllipsoidHeightM = Math.Round(Data.Height, 2);

					// Horizontal accuracy is the root sum of squares of both axes, rounded to 2
					// decimals. Example: 0.03 and 0.04 give 0.05.
					ReceivedLocation.Position.RT.HorizontalAccuracyM = Math.Round(Math.Sqrt((Data.Latitude * Data.Latitude) + (Data.Longitude * Data.Longitude)), 2);
				}
			}

			return Task.CompletedTask;
		}

		public Task LocationExtrasReceivedAsync(MockLocationExtraData Data)
		{
			if ((Data.ExtraData != null) && (ReceivedLocation != null))
			{
				MockLocationExtraParser mockParser = new MockLocationExtraParser();
				// Nothing is applied if the extra data fails to parse.
				if (mockParser.Initialize(Data.ExtraData))
				{
					if (GNSSTimeAge.ElapsedMilliseconds < 2000) //Need an epoch within two second or stop adding it
					{
						double horizontalAccuracy = mockParser.GetHorizontalAccuracy();
						double verticalAccuracy = mockParser.GetVerticalAccuracy();

						// Zero accuracy or a zero satellite count is treated as absent and keeps
						// the earlier value. DOPs, by contrast, are always replaced.
						if (horizontalAccuracy != 0.0)
						{
							ReceivedLocation.Position.RT.HorizontalAccuracyM = horizontalAccuracy;
						}
						if (verticalAccuracy != 0.0)
						{
							if (ReceivedLocation.Position.RT.StdDev == null)
							{
								ReceivedLocation.Position.RT.StdDev = new StdDevItem();
							}
							// Vertical accuracy is stored as the height standard deviation,
							// creating the StdDev item if no StdDev message came first.
							ReceivedLocation.Position.RT.StdDev.EllipsoidHeightM = verticalAccuracy;
						}

						double nHDOP = mockParser.GetHdop();
						double nPDOP = mockParser.GetPdop();

						ReceivedLocation.Position.RT.DOPS = new DopsItem(nPDOP, nHDOP);

						int nb_sats = mockParser.GetNbUsedSatellites();
						if (nb_sats != 0)
						{
							ReceivedLocation.Position.RT.NumberOfSatellites = nb_sats;
						}

						GNSSSolutionTypeEnum solutionType = mockParser.GetSolutionType();
						if (AppSettings.GNSS.RTK_Selected)
						{
							if (solutionType == GNSSSolutionTypeEnum.ceRTKFixed)
							{
								ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RTKFixed;
							}
							else if (solutionType == GNSSSolutionTypeEnum.ceRTKFloat)
							{
								ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RTKFloat;
							}
							else
							{
								ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RT;
							}
						}
						else
						{
							ReceivedLocation.Position.RT.SolutionType = LocationSolutionType.RT;
						}
					}
				}
			}

			return Task.CompletedTask;
		}

		public Task TimeReceivedAsync(DecodedRTKTime Data)
		{
			if ((LastReceivedGNSSTime != null) && (!LastReceivedGNSSTime.Empty) && (!Data.Time.Empty))
			{
				// Example: times at t and t+200 ms give 200; equal or backward times give zero or
				// a negative value, which shrinks the matching window.
				EstimatedDataRateMilliSeconds = (long)(Data.Time.UTC - LastReceivedGNSSTime.UTC).TotalMilliseconds;

			}
			LastReceivedGNSSTime = Data.Time;
			LastReceivedGNSSTime.Second = Math.Round(LastReceivedGNSSTime.Second, 4);
			GNSSTimeAge.Restart();
			LastFourReceivedGNSSTime.Enqueue(Data.Time);
			// Keeps only the four newest times for position matching.
			while (LastFourReceivedGNSSTime.Count > 4)
			{
				LastFourReceivedGNSSTime.TryDequeue(out var time);
			}

			// Try to find a match with pending Location Item
			if (ReceivedLocation != null)
			{
				// A pending position without its own time takes this time if it is less than half
				// the data rate old. This mirrors the fallback in PositionReceivedAsync for when
				// time follows position.
				if (ReceivedLocation.TimeStamp == "")
				{
					if (GNSSLocationAge.IsRunning && (GNSSLocationAge.ElapsedMilliseconds < EstimatedDataRateMilliSeconds / 2))
					{
						ReceivedLocation.TimeStampAsDateTime = LastReceivedGNSSTime.UTC;
						ReceivedLocation.GNSSTime = new GNSSTimeSpan();
						ReceivedLocation.GNSSTime.Start.Week = LastReceivedGNSSTime.Week;
						ReceivedLocation.GNSSTime.Start.Second = LastReceivedGNSSTime.Second;
					}
				}
				else if (ReceivedLocation.GNSSTime == null)  // We only look in case it's a millisecond precision Location (don't override Seconds)
				{
					// A position that has a UTC time but no week and second is snapped to any of
					// the last four times within 100 ms.
					foreach (var time in LastFourReceivedGNSSTime.Reverse())
					{
						if (Math.Abs((time.UTC - ReceivedLocation.TimeStampAsDateTime).TotalMilliseconds) < 100)
						{
							ReceivedLocation.TimeStampAsDateTime = time.UTC;
							ReceivedLocation.GNSSTime = new GNSSTimeSpan();
							ReceivedLocation.GNSSTime.Start.Week = time.Week;
							ReceivedLocation.GNSSTime.Start.Second = time.Second;
							break;
						}
					}
				}
			}

			return Task.CompletedTask;
		}

		public Task TimePPReceivedAsync(DecodedPPTime Data)
		{
			// The same handling as TimeReceivedAsync, for times that come from post-processing
			// messages; both share the rate, queue and age state.
			if ((LastReceivedGNSSTime != null) && (!LastReceivedGNSSTime.Empty) && (!Data.Time.Empty))
			{
				EstimatedDataRateMilliSeconds = (long)(Data.Time.UTC - LastReceivedGNSSTime.UTC).TotalMilliseconds;

			}
			LastReceivedGNSSTime = Data.Time;
			LastReceivedGNSSTime.Second = Math.Round(LastReceivedGNSSTime.Second, 4);
			GNSSTimeAge.Restart();
			LastFourReceivedGNSSTime.Enqueue(Data.Time);
			while (LastFourReceivedGNSSTime.Count > 4)
			{
				LastFourReceivedGNSSTime.TryDequeue(out var time);
			}

			// Try to find a match with pending Location Item
			if (ReceivedLocation != null)
			{
				if (ReceivedLocation.TimeStamp == "")
				{
					if (GNSSLocationAge.IsRunning && (GNSSLocationAge.ElapsedMilliseconds < EstimatedDataRateMilliSeconds / 2))
					{
						ReceivedLocation.TimeStampAsDateTime = LastReceivedGNSSTime.UTC;
						ReceivedLocation.GNSSTime = new GNSSTimeSpan();
						ReceivedLocation.GNSSTime.Start.Week = LastReceivedGNSSTime.Week;
						ReceivedLocation.GNSSTime.Start.Second = LastReceivedGNSSTime.Second;
					}
				}
				else if (ReceivedLocation.GNSSTime == null)  // We only look in case it's a millisecond precision Location (don't override Seconds)
				{
					foreach (var time in LastFourReceivedGNSSTime.Reverse())
					{
						if (Math.Abs((time.UTC - ReceivedLocation.TimeStampAsDateTime).TotalMilliseconds) < 100)
						{
							ReceivedLocation.TimeStampAsDateTime = time.UTC;
							ReceivedLocation.GNSSTime = new GNSSTimeSpan();
							ReceivedLocation.GNSSTime.Start.Week = time.Week;
							ReceivedLocation.GNSSTime.Start.Second = time.Second;
							break;
						}
					}
				}
			}

			return Task.CompletedTask;
		}

		public Task PPDataReceivedAsync(PostProcessingData PPData)
		{
			// Data with a zero time bypasses the ordering check and does not move
			// m_LastPPDataTimeStampUTC.
			if (PPData.Time == GNSSTime.Zero)
			{
				ProcessPPData(PPData);
			}
			else if (PPData.Time.UTC > m_LastPPDataTimeStampUTC)
			{
				ProcessPPData(PPData);
				m_LastPPDataTimeStampUTC = PPData.Time.UTC;
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// A null PPData adds nothing, so ProcessPPData(null, true) flushes what is already queued.
		/// The queue is handled under the lock, and files are written outside it.
		/// </summary>
		public void ProcessPPData(PostProcessingData PPData, bool doForceSave = false)
		{
			var rawObs = new RawDataInfo[0];

			lock (m_BinaryBufferLock)
			{
				// Test presence
				if (PPData != null)
				{
					m_RawBinaryObsBuffer.Enqueue(new RawDataInfo
					{
						SessionGUID = CurrentSessionGUID,
						ProjectId = CurrentProjectId,
						RawData = PPData.Data,
					});
				}

				// Example: the 300th queued entry triggers a flush of all 300.
				bool hasToProcessRawObs = m_RawBinaryObsBuffer.Count >= RAW_DATA_BUFFER_SIZE_SECONDS;

				// With no project the oldest entry is dropped instead, so the queue slides at just
				// under the threshold and never reaches the disk.
				if (hasToProcessRawObs && CurrentProjectId == -1)
				{
					// Don't save RawObs if there is no project (saving each second kills the device after few hours but only GUI shows bad time)
					m_RawBinaryObsBuffer.Dequeue();
					return;
				}
				else if (hasToProcessRawObs || (doForceSave && CurrentProjectId != -1))
				{
					// The array is copied and the queue cleared under the lock, so data arriving
					// meanwhile goes to the next batch.
					rawObs = m_RawBinaryObsBuffer.ToArray();
					m_RawBinaryObsBuffer.Clear();
				}
			}

			if (rawObs.Length != 0)
			{
				// Not awaited; CheckRawDataAndSave catches and logs its own failures.
				Task.Run(async () =>
				{
					await CheckRawDataAndSave(rawObs);
				});
			}
		}

		/// <summary>
		/// Groups the batch by target file, taken from each entry's project and session, so data
		/// queued before a session change still goes to its own file.
		/// </summary>
		private async Task CheckRawDataAndSave(RawDataInfo[] rawDataInfos)
		{
			await semaphoreBinaryFile.WaitAsync();

			try
			{
				var filePathToData = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<byte>>();

				// Make one file for each session GUID
				foreach (var rawData in rawDataInfos)
				{
					// Entries with no session GUID are dropped.
					if (rawData.SessionGUID != null)
					{
						string filePath = m_FileMngr.GetRawGNSSFileName(rawData.ProjectId, rawData.SessionGUID);

						if (!filePathToData.ContainsKey(filePath))
						{
							filePathToData[filePath] = new System.Collections.Generic.List<byte>();
						}
						filePathToData[filePath].AddRange(rawData.RawData);
					}
				}

				foreach (var Element in filePathToData)
				{
					//Add VGI basic position block
					if (m_LastReceivedLocation != null)
					{
						// A latitude and longitude that are both zero are treated as having no
						// fix, and no position block is written.
						if ((m_LastReceivedLocation.Position.Latest.LatitudeDD != 0.0) ||
							(m_LastReceivedLocation.Position.Latest.LongitudeDD != 0.0))
						{
							VGIBasicPositionV2Struct vgiBasic = new VGIBasicPositionV2Struct(
								m_LastReceivedLocation.Position.Latest.LatitudeDD,
								m_LastReceivedLocation.Position.Latest.LongitudeDD,
								m_LastReceivedLocation.Position.Latest.EllipsoidHeightM);
							// The position block is written before this batch's raw bytes for each
							// file.
							await m_FileMngr.SaveRawGNSSData(Element.Key, vgiBasic.ToArray());
						}
					}

					await m_FileMngr.SaveRawGNSSData(Element.Key, Element.Value.ToArray());
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Saving raw GNSS data failed: " + ex);
			}
			finally
			{
				semaphoreBinaryFile.Release();
			}

		}

		/// <summary>
		/// Check and fill missing info from last received location.
		/// </summary>
		/// <returns>
		/// True if correct data are added to current location.
		/// False if the data need to be removed.
		/// </returns>
		private bool CheckAndFillMissingInfo()
		{
			// Rejects the pending location if its time does not come after the last published one.
			// Otherwise it copies DOPs (within 5 s) and standard deviation, accuracy and satellite
			// count (within 3 s) into fields still empty. Example: no DOPs and a 1 s gap means
			// DOPs are copied; a 6 s gap means they are not.
			LocationItem currentLocation = ReceivedLocation;
			LocationItem oldLocation = m_LastReceivedLocation;

			// With no earlier location, the pending one is accepted as it is.
			if ((oldLocation != null) && (currentLocation != null))
			{
				TimeSpan deltaBetweenPosition = currentLocation.TimeStampAsDateTime
					- oldLocation.TimeStampAsDateTime;

				if ((deltaBetweenPosition.TotalMilliseconds <= 0))
				{
					// This data is no more valid, remove it
					return false;
				}

				if ((currentLocation.Position.RT.DOPS == null)
					&& (oldLocation.Position.RT.DOPS != null)
					&& !oldLocation.Position.RT.DOPS.Empty
					&& (deltaBetweenPosition < TimeSpan.FromSeconds(5)))
				{
					// New objects are built, so the two locations never share DOPs or StdDev
					// instances.
					currentLocation.Position.RT.DOPS = new DopsItem()
					{
						HDOP = oldLocation.Position.RT.DOPS.HDOP,
						PDOP = oldLocation.Position.RT.DOPS.PDOP
					};
				}

				if ((currentLocation.Position.RT.StdDev == null)
					&& (oldLocation.Position.RT.StdDev != null)
					&& !oldLocation.Position.RT.StdDev.Empty
					&& (deltaBetweenPosition < TimeSpan.FromSeconds(3)))
				{
					currentLocation.Position.RT.StdDev = new StdDevItem()
					{
						LatitudeM = oldLocation.Position.RT.StdDev.LatitudeM,
						LongitudeM = oldLocation.Position.RT.StdDev.LongitudeM,
						EllipsoidHeightM = oldLocation.Position.RT.StdDev.EllipsoidHeightM
					};
				}

				if ((currentLocation.Position.RT.HorizontalAccuracyM == 0.0)
					&& (oldLocation.Position.RT.HorizontalAccuracyM != 0.0)
					&& (deltaBetweenPosition < TimeSpan.FromSeconds(3)))
				{
					currentLocation.Position.RT.HorizontalAccuracyM = oldLocation.Position.RT.HorizontalAccuracyM;
				}

				if ((currentLocation.Position.RT.NumberOfSatellites == 0)
					&& (oldLocation.Position.RT.NumberOfSatellites != 0)
					&& (deltaBetweenPosition < TimeSpan.FromSeconds(3)))
				{
					currentLocation.Position.RT.NumberOfSatellites = oldLocation.Position.RT.NumberOfSatellites;
				}
			}

			return true;
		}

		public Task GNSSSkyPlotInterruptedAsync()
		{
			return Task.CompletedTask;
		}

		public Task BackgroundProcessTerminated()
		{
			MessagingCenter.Send(this, "BackgroundProcessTerminated");
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// One queued post-processing chunk, stamped with the session and project current at enqueue
	/// time.
	/// </summary>
	public class RawDataInfo
	{
		public string SessionGUID { get; set; }

		public int ProjectId { get; set; }

		public byte[] RawData { get; set; }
	}

	/// <summary>
	/// Binary position block. The offsets in the field comments add up to 4+2+4+8×3 = 34, the value
	/// stored in BlockSize.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	internal struct VGIBasicPositionV2Struct
	{
		//0 u1[4]
		public byte[] Synch;
		//4 u2	BlockId
		public ushort BlockId;
		//6 u4	BlockSize
		public uint BlockSize;
		//10 R8
		public double LatitudeRad;
		//18 R8
		public double LongitudeRad;
		//26 R8
		public double HeightMeter;

		//34 Total length

		public VGIBasicPositionV2Struct(
			double latitudeDD,
			double longitudeDD,
			double heightMeter)
		{
			Synch = new byte[] { 0xAC, 0xE4, 0x9A, 0x54 };
			BlockId = 5000;
			BlockSize = 34;
			// Degrees become radians, for example 45 → 0.7854.
			LatitudeRad = latitudeDD * Math.PI / 180.0;
			LongitudeRad = longitudeDD * Math.PI / 180.0;
			HeightMeter = heightMeter;
		}

		public byte[] ToArray()
		{
			using (var memoryStream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(memoryStream))
				{
					// Fields are written in declared order with BinaryWriter's little-endian
					// encoding. Synch must hold exactly 4 bytes for the offsets to hold.
					writer.Write(Synch);
					writer.Write(BlockId);
					writer.Write(BlockSize);
					writer.Write(LatitudeRad);
					writer.Write(LongitudeRad);
					writer.Write(HeightMeter);

					return memoryStream.ToArray();
				}
			}
		}
	}
}
