using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Start.Tests
{
    // The GNSS status tab as the receiver's log cycles (ten epochs each of RTK fixed, RTK float and plain GNSS), and the receivers
    // the GNSS settings connect.
    public class GnssTests
    {
        [Fact]
        public void TheGnssTabShowsEachEpochInTheProjectMappingAndAnAccuracyAlarmTripsOnPlainGnss()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            Loaded(phone);
            // the horizontal accuracy alarm at 1 m in the settings: the RTK epochs are within it, the plain GNSS ones (1.78 m) are not
            phone.Do("Minimum accuracy (m)", "tap Settings", "tap Minimum accuracy");
            phone.Do("\"1 m\"", "type Minimum accuracy (m) 1", "back");

            // the Collect page shows the alarm button on a plain GNSS epoch; it opens the GNSS tab, which shows the alarm
            phone.Do("RoundButton m_AlarmButton", "tap Collect");
            phone.Send("tap m_AlarmButton");
            // absent is null because this first tab must show the alarm itself, not avoid it.
            string gnss = Screen(phone, null, "Label: \"Quality alarm\"", "Label: \"Position (GCS_WGS_1984)\"", Shown("Horizontal accuracy", "± 1.78 m"),
                Shown("Solution", "GNSS"), Shown("Satellites used", "8"), Shown("PDOP", "2.2"), Shown("HDOP", "1.4"));
            // The RTK epochs come next in the log's cycle, and they must show without the alarm.
            string rtkFixed = Screen(phone, "Quality alarm", Shown("Horizontal accuracy", "± 0.01 m"), Shown("Solution", "RTK fixed"), Shown("PDOP", "1.1"), Shown("HDOP", "0.7"));
            Screen(phone, "Quality alarm", Shown("Horizontal accuracy", "± 0.25 m"), Shown("Solution", "RTK float"), Shown("PDOP", "1.4"), Shown("HDOP", "0.9"));

            // the sample project maps in WGS 84: the latitude and longitude shown are an epoch of the receiver's NMEA, in degrees, minutes and seconds
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
            // Only GGA sentences are read. Fields 2 to 5 are latitude, its hemisphere, longitude
            // and its hemisphere.
            var epochs = File.ReadLines(Path.Combine(root, "stubs", "GnssReceiver", "receiver.nmea")).Where(l => l.StartsWith("$GPGGA")).Select(l => l.Split(','))
                .Select(f => (Latitude: Nmea(f[2], f[3]), Longitude: Nmea(f[4], f[5]))).ToList();
            foreach (string screen in new[] { gnss, rtkFixed })
            {
                double latitude = Dms(screen, "Latitude"), longitude = Dms(screen, "Longitude");
                // The tab shows seconds to three decimals, so a shown value lies within 0.0005" of
                // its epoch. Dividing by 3600 turns that into degrees.
                Assert.Contains(epochs, e => Math.Abs(e.Latitude - latitude) < 0.0005 / 3600 && Math.Abs(e.Longitude - longitude) < 0.0005 / 3600);
            }
            phone.Stop();
        }

        [Fact]
        public void TheBluetoothAndNetworkReceiversConnectFromTheSettingsAndFeedTheGnssTab()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            Loaded(phone);
            string preferences = Path.Combine(phone.Device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json");

            // the paired RTK rover as a u-blox M8 with post-processing: the u-blox post-processing driver
            phone.Do("AutoSizeLabel: \"RTK rover\"", "tap Settings", "tap GNSS receiver");
            phone.Do("BTDeviceSelectorPage \"RTK rover\"", "tap RTK rover");
            phone.Do("With post-processing", "tap Receiver model", "pick UBloxM8 compatible");
            phone.Do("AutoSizeLabel: \"RTK rover\"\n  AutoSizeLabel: \"Connected\"\n  AutoSizeLabel: \"PP\"", "tap With post-processing", "tap Connect");
            JsonElement gnss = JsonDocument.Parse(File.ReadAllText(preferences)).RootElement;
            Assert.Equal(("ceBluetooth", "00:11:22:33:44:55", "ceUbloxM8PP", "UBloxM8Compatible"), (gnss.GetProperty("ConnectionType").GetString(),
                gnss.GetProperty("BluetoothConnectString").GetString(), gnss.GetProperty("DriverType").GetString(), gnss.GetProperty("DeviceModel").GetString()));
            phone.Send("back", "tap GNSS");
            // The inner call finds a tab from this source and takes its latitude. The outer call
            // then waits for a later tab without that latitude, so positions keep coming from the
            // new receiver.
            Screen(phone, Latitude(Screen(phone, null, Shown("Source", "Bluetooth (PP)"))), Shown("Source", "Bluetooth (PP)"));

            // the receiver on the network, as an NMEA receiver
            phone.Do("\"Tap to configure\"", "tap Settings", "tap GNSS receiver");
            phone.Do("NetworkDeviceSelectorPage", "tap Tap to configure");
            phone.Do("AutoSizeLabel: \"127.0.0.1:" + phone.ReceiverPort + "\"\n  AutoSizeLabel: \"Connected\"", "type IP address 127.0.0.1", "type Port " + phone.ReceiverPort, "tap Connect");
            gnss = JsonDocument.Parse(File.ReadAllText(preferences)).RootElement;
            Assert.Equal(("ceNetwork", "127.0.0.1", phone.ReceiverPort, "ceNMEA"), (gnss.GetProperty("ConnectionType").GetString(),
                gnss.GetProperty("NetworkIP").GetString(), gnss.GetProperty("NetworkPort").GetInt32(), gnss.GetProperty("DriverType").GetString()));
            phone.Send("back", "tap GNSS");
            // This is the same check as for Bluetooth, now for the network receiver.
            Screen(phone, Latitude(Screen(phone, null, Shown("Source", "Network"))), Shown("Source", "Network"));
            phone.Stop();
        }

        // The project has loaded: the map gets positions again, and the app, which shows the Collect tab once more a second after, has done so.
        internal static void Loaded(Phone phone)
        {
            for (int epoch = 0; epoch < 3; epoch++)
                phone.WaitFor("js: updateUserPosition(");
        }

        // A label of the GNSS tab and the value beside it.
        internal static string Shown(string label, string value) => "Label: \"" + label + "\"\n  Label: \"" + value + "\"";

        // The next GNSS tab that shows all the texts (and not the absent one), whole; it updates field by field as an epoch comes in.
        internal static string Screen(Phone phone, string absent, params string[] shown)
        {
            // The deadline is checked only between prints, so each WaitFor is bounded by its own
            // wait.
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            string screen = null;
            while (DateTime.UtcNow < until)
            {
                string seen = phone.WaitFor("Label: \"Sky plot\"");
                // The text up to Sky plot may hold several prints. The last "== " header starts
                // the latest one.
                screen = seen.Substring(seen.LastIndexOf("== ", StringComparison.Ordinal));
                // Only a print of the GnssStatusPage counts.
                if (screen.Contains("GnssStatusPage") && shown.All(screen.Contains) && (absent == null || !screen.Contains(absent)))
                    return screen;
            }
            throw new TimeoutException("the GNSS tab never showed " + string.Join(", ", shown) + (absent == null ? "" : " without " + absent) + "; the last one:\n" + screen);
        }

        // The latitude a GNSS tab shows, with its label: a later tab without it shows a new position.
        static string Latitude(string screen) => Regex.Match(screen, "Label: \"Latitude\"\n  Label: .*").Value;

        // An NMEA latitude or longitude (ddmm.mmmmm or dddmm.mmmmm and its hemisphere) in signed degrees.
        static double Nmea(string value, string hemisphere)
        {
            // Everything before the two minute digits is degrees. For example, "4530.10200" N
            // gives 45 + 30.102 / 60 = 45.5017; "07334.0200" W gives -(73 + 34.02 / 60) = -73.567.
            int degrees = value.IndexOf('.') - 2;
            return (int.Parse(value.Substring(0, degrees)) + double.Parse(value.Substring(degrees), CultureInfo.InvariantCulture) / 60) * (hemisphere == "S" || hemisphere == "W" ? -1 : 1);
        }

        // A latitude or longitude the tab shows as 45° 30' 06.120" N, in signed degrees.
        static double Dms(string screen, string label)
        {
            // The value must read exactly like 45° 30' 06.120" N; any other form fails the
            // assertion below with the whole tab.
            Match dms = Regex.Match(screen, "Label: \"" + label + "\"\n  Label: \"(\\d+)° (\\d+)' ([\\d.]+)\" ([NSEW])\"");
            Assert.True(dms.Success, label + " is not in degrees, minutes and seconds:\n" + screen);
            // For example, 45° 30' 06.120" is 45 + 30 / 60 + 6.12 / 3600 = 45.5017.
            double degrees = int.Parse(dms.Groups[1].Value) + int.Parse(dms.Groups[2].Value) / 60.0 + double.Parse(dms.Groups[3].Value, CultureInfo.InvariantCulture) / 3600;
            return dms.Groups[4].Value == "S" || dms.Groups[4].Value == "W" ? -degrees : degrees;
        }
    }
}
