using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Android.Runtime;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Library.GNSSDriver;
using Xamarin.Forms;
using Xunit;

namespace App.Tests
{
    // The receiver: a fresh device folder, and the receiver stand-in started on a free loopback port, replaying the first
    // epochs of each stretch of its log (RTK fixed, RTK float, plain GNSS), so that one pass shows all three.
    public sealed class GnssReceiverFixture : IDisposable
    {
        public const int EpochsPerStretch = 4;

        readonly Process m_Receiver;

        public int Port { get; }

        public GnssReceiverFixture()
        {
            string log = Path.Combine(DeviceStandIn.Folder, "receiver.nmea");
            File.WriteAllLines(log, FirstEpochsOfEachStretch(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "receiver.nmea"))));
            m_Receiver = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "GnssReceiver.dll")}\" 0 \"{log}\"") { RedirectStandardOutput = true });
            Port = int.Parse(m_Receiver.StandardOutput.ReadLine().Split(':', ',')[1]);
        }

        // An epoch runs from a GGA to the next; a stretch is a run of epochs with the same GGA fix quality.
        static IEnumerable<string> FirstEpochsOfEachStretch(string[] lines)
        {
            string quality = null;
            int epochs = 0;
            bool keep = false;
            foreach (string line in lines)
            {
                if (line.StartsWith("$GPGGA"))
                {
                    string lineQuality = line.Split(',')[6];
                    epochs = lineQuality == quality ? epochs + 1 : 1;
                    quality = lineQuality;
                    keep = epochs <= EpochsPerStretch;
                }
                if (keep)
                    yield return line;
            }
        }

        public void Dispose()
        {
            m_Receiver.Kill();
            m_Receiver.WaitForExit();
        }
    }

    // The app's GNSS chain: its settings, GNSSManager, the 006 driver and GNSSHelperClient, whose locations the collect page reads.
    // GNSSManager, GNSSHelperClient and the settings are singletons: other tests that use them belong in this collection.
    [Collection("ProjectionManager")]
    public class GnssTests : IClassFixture<GnssReceiverFixture>
    {
        readonly GnssReceiverFixture m_Receiver;

        public GnssTests(GnssReceiverFixture receiver)
        {
            m_Receiver = receiver;
        }

        [Fact]
        public void ANetworkReceiverGivesTheHelperClientLocationsWithTheSolutionTypeAndAccuracyOfEachStretch()
        {
            // What NetworkDeviceSelectorPage saves for an NMEA receiver at an address, with the RTK switch of the device page on
            GNSSManager.Singleton().Stop();
            var settings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton().GNSS;
            var device = new GNSSDevice(GNSSDeviceModel.NMEACompatible);
            settings.ConnectionType = GNSSDriverConnectionType.ceNetwork;
            settings.NetworkIP = "127.0.0.1";
            settings.NetworkPort = m_Receiver.Port;
            settings.DriverType = device.BaseDriverType;
            settings.DeviceModel = device.Id;
            settings.RTK_Selected = true;

            var locations = new BlockingCollection<LocationItem>();
            MessagingCenter.Subscribe<LocationItem>(this, "ReceivedLocation", location => locations.Add(location));
            var received = new List<LocationItem>();
            try
            {
                // As the app: MainView holds the helper client, App.OnStart starts the manager
                GNSSHelperClient.Singleton();
                GNSSManager.Singleton().OnStart();

                var deadline = DateTime.UtcNow.AddSeconds(45);
                while (!received.Any(l => l.Position.RT.SolutionType == LocationSolutionType.RT))
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    LocationItem location = null;
                    Assert.True(left > TimeSpan.Zero && locations.TryTake(out location, left), "received " + received.Count + " locations, not the three stretches");
                    received.Add(location);
                }
            }
            finally
            {
                MessagingCenter.Unsubscribe<LocationItem>(this, "ReceivedLocation");
                GNSSManager.Singleton().Stop();
            }

            // the stretches in the log's order, each epoch published once
            Assert.Equal(new[] { LocationSolutionType.RTKFixed, LocationSolutionType.RTKFloat, LocationSolutionType.RT },
                received.Select(l => l.Position.RT.SolutionType).Distinct());
            Assert.Equal(received.Count, received.Select(l => l.TimeStamp).Distinct().Count());

            PositionItem fixedPosition = received.First(l => l.Position.RT.SolutionType == LocationSolutionType.RTKFixed).Position.RT;
            Assert.Equal(45.5017, fixedPosition.LatitudeDD, 6);
            Assert.Equal(-73.5673, fixedPosition.LongitudeDD, 6);
            Assert.Equal(0.01, fixedPosition.HorizontalAccuracyM);
            Assert.Equal(0.02, fixedPosition.StdDev.EllipsoidHeightM);
            Assert.Equal(0.7, fixedPosition.DOPS.HDOP);
            Assert.Equal(8, fixedPosition.NumberOfSatellites);

            PositionItem floatPosition = received.First(l => l.Position.RT.SolutionType == LocationSolutionType.RTKFloat).Position.RT;
            Assert.Equal(45.501725, floatPosition.LatitudeDD, 6);
            Assert.Equal(0.25, floatPosition.HorizontalAccuracyM);
            Assert.Equal(0.4, floatPosition.StdDev.EllipsoidHeightM);
            Assert.Equal(0.9, floatPosition.DOPS.HDOP);

            PositionItem gnssPosition = received.First(l => l.Position.RT.SolutionType == LocationSolutionType.RT).Position.RT;
            Assert.Equal(45.50175, gnssPosition.LatitudeDD, 6);
            Assert.Equal(1.78, gnssPosition.HorizontalAccuracyM);
            Assert.Equal(3.1, gnssPosition.StdDev.EllipsoidHeightM);
            Assert.Equal(1.4, gnssPosition.DOPS.HDOP);
        }

        [Fact]
        public void TheDiffStatusOfAMockLocationIsTheGgaFixQuality()
        {
            // EOS receivers hand their fix to the phone as a mock location; diffStatus carries the GGA quality (4 RTK fixed, 5 RTK float)
            var parser = new MockLocationExtraParser();
            var extras = new Dictionary<string, string> { { "mockProvider", "EosGnss" }, { "diffStatus", "4" }, { "hrms", "0.012" } };

            Assert.True(parser.Initialize(extras));
            Assert.Equal(GNSSSolutionTypeEnum.ceRTKFixed, parser.GetSolutionType());

            extras["diffStatus"] = "5";
            Assert.Equal(GNSSSolutionTypeEnum.ceRTKFloat, parser.GetSolutionType());

            extras["diffStatus"] = "1";
            Assert.Equal(GNSSSolutionTypeEnum.ceGNSS, parser.GetSolutionType());
        }
    }
}
