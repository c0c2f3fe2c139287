using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;
using Torvoza.Mobile.Library.AudioRecorder;
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver;
using Xunit;

namespace Platform.Tests
{
    // The device: a fresh device folder whose device.json pairs a Bluetooth receiver and gives the phone's
    // location provider a receiver, both the receiver stand-in started on a free loopback port.
    public sealed class Device : IDisposable
    {
        readonly Process m_Receiver;

        public Device()
        {
            // A fresh GUID name per fixture keeps runs apart. DeviceStandIn.Folder is static, so
            // every test in the class sees this folder.
            DeviceStandIn.Folder = Path.Combine(Path.GetTempPath(), "platform-tests-" + Guid.NewGuid().ToString("N"));
            m_Receiver = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "GnssReceiver.dll")}\" 0") { RedirectStandardOutput = true });
            string address = "127.0.0.1:" + m_Receiver.StandardOutput.ReadLine().Split(':', ',')[1];
            File.WriteAllText(Path.Combine(DeviceStandIn.Folder, "device.json"),
                "{\"Bluetooth\": [{\"Name\": \"RTK rover\", \"Address\": \"00:11:22:33:44:55\", \"Receiver\": \"" + address + "\"}], \"LocationReceiver\": \"" + address + "\"}");
        }

        public void Dispose()
        {
            // The process is killed before the folder is deleted recursively, files included.
            m_Receiver.Kill();
            Directory.Delete(DeviceStandIn.Folder, true);
        }
    }

    /// <summary>
    /// Implements both configuration interfaces so that one object serves network, Bluetooth,
    /// internal and playback connections. The playback members are used only with cePlayback.
    /// </summary>
    class GnssConfig : IGNSSDriverConfiguration, IGNSSDriverPlaybackConfig
    {
        public GNSSDriverConnectionType ConnectedThrough { get; set; }
        public object ConnectionParameters { get; set; }
        public GNSSDriverReceiverType DriverType { get; set; } = GNSSDriverReceiverType.ceNMEA;
        public FileAccessor_FolderEnum PlaybackFolder { get; set; }
        public string PlaybackSubFolder { get; set; }
        public string PlaybackFile { get; set; }
        public int PlaybackBytesPersSecond { get; set; }
    }

    public class PlatformTests : IClassFixture<Device>
    {
        static IFileSystem FileSystem => FileSystemSingleton.GetSingleton();

        [Fact]
        public async Task EachFolderResolvesUnderTheDeviceFolderAndAFileIsCreatedWrittenCopiedMovedAndDeleted()
        {
            foreach (FileAccessor_FolderEnum folder in new[] { FileAccessor_FolderEnum.eLocal, FileAccessor_FolderEnum.eMyDocuments, FileAccessor_FolderEnum.eMyPictures, FileAccessor_FolderEnum.eDownload, FileAccessor_FolderEnum.eGNSSData, FileAccessor_FolderEnum.eMyVideos, FileAccessor_FolderEnum.eMyRecordings, FileAccessor_FolderEnum.eDebugLocal })
                Assert.StartsWith(DeviceStandIn.Folder, (await FileSystem.GetFolderAsync(folder)).Path);
            Assert.EndsWith(Path.Combine("Documents", "Recordings"), FileSystem.GetFolder(FileAccessor_FolderEnum.SoundRecording).Path);

            IFolder documents = await FileSystem.GetFolderAsync(FileAccessor_FolderEnum.Documents);
            IFolder pictures = await FileSystem.GetFolderAsync(FileAccessor_FolderEnum.Pictures);
            IFile file = await documents.GetFileAsync("survey.txt", true);
            using (Stream stream = await file.OpenAsync(OpenFileAccess.ReadAndWrite))
                stream.Write(Encoding.UTF8.GetBytes("point 1"));
            // "point 1" in UTF-8 is 7 bytes.
            Assert.Equal(7UL, await file.GetLengthAsync());
            // Accepts a modification time within one minute either side of now.
            Assert.InRange((DateTimeOffset.Now - await file.GetLastModifiedAsync()).TotalMinutes, -1, 1);

            // The copy is made while survey.txt is still in documents. The move then takes the
            // original name into pictures.
            Assert.True(await file.CopyToAsync(pictures, "copy.txt"));
            Assert.True(await file.MoveToAsync(pictures));
            Assert.False(await documents.FileExistAsync("survey.txt"));
            IFile moved = await pictures.GetFileAsync("survey.txt", false);
            using (var reader = new StreamReader(await moved.OpenAsync(OpenFileAccess.ReadOnly)))
                Assert.Equal("point 1", reader.ReadToEnd());
            Assert.True(await pictures.FileExistAsync("copy.txt"));
            Assert.True(await moved.DeleteAsync());
            Assert.False(await pictures.FileExistAsync("survey.txt"));
        }

        [Fact]
        public async Task APairedBluetoothReceiverGivesPositionsThroughTheDriverManager()
        {
            // Single fails unless exactly one paired device is reported, which matches the single
            // Bluetooth entry in device.json.
            BluetoothDeviceInfo rover = (await new BluetoothAccessHelper().GetPairedDevicesAsync()).Single();
            Assert.Equal("RTK rover", rover.Name);
            var position = FirstPosition(new GnssConfig { ConnectedThrough = GNSSDriverConnectionType.ceBluetooth, ConnectionParameters = rover });
            Assert.Equal(45.5017, position.LatitudeDegree, 3);
        }

        [Fact]
        public void ThePhoneReceiverGivesPositionsThroughTheLocatorAndTheInternalDriver()
        {
            // Both the connection and the driver type are ceInternalAPI, and no connection
            // parameters are set.
            var position = FirstPosition(new GnssConfig { ConnectedThrough = GNSSDriverConnectionType.ceInternalAPI, DriverType = GNSSDriverReceiverType.ceInternalAPI });
            Assert.Equal(-73.5673, position.LongitudeDegree, 3);
        }

        [Fact]
        public async Task PlaybackReadsAnNmeaFileFromTheDeviceFolder()
        {
            IFolder data = await FileSystem.GetFolderAsync(FileAccessor_FolderEnum.eGNSSData);
            // Overwriting lets the copy succeed even when session.nmea already exists from an
            // earlier test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "receiver.nmea"), Path.Combine(data.Path, "session.nmea"), true);
            var position = FirstPosition(new GnssConfig { ConnectedThrough = GNSSDriverConnectionType.cePlayback, PlaybackFolder = FileAccessor_FolderEnum.eGNSSData, PlaybackFile = "session.nmea", PlaybackBytesPersSecond = 1000 });
            Assert.Equal(45.5017, position.LatitudeDegree, 3);
        }

        [Fact]
        public async Task TheAudioRecorderRecordsAndStopsWithAStream()
        {
            IAudioRecorder recorder = new AudioRecorderHelper().GetAudioRecorder();
            // The task is not awaited until after Stop, so recording runs during the 200 ms sleep.
            Task<Stream> recording = recorder.RecordAsync();
            Assert.True(recorder.IsRecording);
            Thread.Sleep(200);
            recorder.Stop();
            using (Stream sound = await recording)
            {
                Assert.False(recorder.IsRecording);
                // More than 1000 bytes shows that the 200 ms of recording produced data.
                Assert.True(sound.Length > 1000);
            }
        }

        static DecodedPosition FirstPosition(GnssConfig config)
        {
            var positions = new BlockingCollection<DecodedPosition>();
            IGNSSDriverManager driver = new GNSSDriverManagerCreator().GetDriver(config);
            // The handler runs on the driver's thread, so BlockingCollection hands positions to
            // the waiting test thread. Positions with a latitude of 0 are skipped.
            driver.DataEvent += (s, e) => { if (e.Data is DecodedPosition p && p.LatitudeDegree != 0) positions.Add(p); };
            driver.Connect();
            try
            {
                // Waits up to 15 s for the first position and fails the test with "no position"
                // otherwise.
                Assert.True(positions.TryTake(out DecodedPosition position, 15000), "no position");
                return position;
            }
            finally
            {
                // The driver is disconnected even when the assertion throws. This does not wait
                // for a stopped status, unlike ReceiverLink.Dispose.
                driver.Disconnect();
            }
        }
    }
}
