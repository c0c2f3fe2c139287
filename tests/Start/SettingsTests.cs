using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace Start.Tests
{
    // The Settings tab: a form's symbology and the layers, which the map gets and the device keeps; the units, an alarm and the About page.
    public class SettingsTests
    {
        [Fact]
        public void AFormsStrokeAndTheLayersPickedInTheSettingsReachTheMapAndAreKept()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            GnssTests.Loaded(phone);

            // after the Tree's page (every form's page shares one model), the Fence's own symbology;
            // its stroke: the first colour of the picker (black) at half opacity, one pixel wider
            phone.Do("FormEditPage \"Tree\"", "tap Settings", "tap Tree");
            phone.Do("MainSettingsPage", "back");
            phone.Do("Frame: #FF6D4C41\n  AutoSizeLabel: \"Stroke\"", "tap Fence");
            phone.Do("ColorPickerView", "tap Stroke");
            // 128 of 255 is stored as opacity 0.502 (128 / 255 = 0.50196).
            phone.Do("Slider: (128)", "tap Frame", "pick Slider 128");
            phone.Do("FormEditPage \"Fence\"", "back");
            // The stroke weight goes from 3 to 4.
            phone.Do("AutoSizeLabel: \"4\"", "tap button_Plus.svg");
            phone.Do("MainSettingsPage", "back");

            // the Fence hidden (its switch is the first, the forms in name order), the satellite base map
            phone.Do("MapsSelectorPage", "tap Layers");
            phone.Send("tap Switch", "tap Base map", "pick Google Satellite", "back");
            phone.WaitFor("js: hideForm(12)");
            phone.Stop();
            // Color 0 is the picker's black, written later as #000000.
            Assert.Contains("js: changeForm({\"12\":{\"visible\":true,\"stroke\":{\"Opacity\":0.502,\"Color\":0,\"Weight\":4}}})", phone.Output);
            Assert.Contains("js: setTileProvider('GoogleSatellite')", phone.Output);

            // the user's copy of the form holds its symbology and visibility, the preferences the base map (BaseMapProvider.GoogleSatellite)
            XElement fence = XDocument.Load(Directory.GetFiles(phone.Device, "FeatureClass.12.xml", SearchOption.AllDirectories).Single(f => f.Contains("User."))).Root;
            XElement stroke = fence.Element("Symbology").Element("Stroke");
            Assert.Equal(("false", "0.502", "#000000", "4"), ((string)fence.Attribute("Visible"), (string)stroke.Attribute("Opacity"), (string)stroke.Attribute("Color"), (string)stroke.Attribute("Weight")));
            string preferences = Path.Combine(phone.Device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json");
            Assert.Equal(3, JsonDocument.Parse(File.ReadAllText(preferences)).RootElement.GetProperty("BaseMap").GetInt32());
        }

        [Fact]
        public void FeetShowInTheSettingsAndTheGnssTabAnAlarmIsKeptInMetresAndValuesOutOfBoundsAreRefused()
        {
            using var phone = new Phone();
            // the sample account's client gets three premium licences (LicenseSource 4 Stripe, LicenseType 2 Premium)
            string subscriptions = Path.Combine(phone.ServerData, "subscriptions.json");
            // The text must match exactly, spaces included, or nothing changes and the account
            // keeps one licence. The server is already running when this file is edited.
            File.WriteAllText(subscriptions, File.ReadAllText(subscriptions).Replace("\"Subscriptions\": [ { \"LicenseSource\": 1, \"LicenseType\": 1, \"Count\": 1 } ]",
                "\"Subscriptions\": [ { \"LicenseSource\": 4, \"LicenseType\": 2, \"Count\": 3 } ]"));
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            GnssTests.Loaded(phone);

            // feet: the 2 m typed before shows in feet; an antenna height of 500 ft is refused with its bounds, and stays 0
            phone.Do("CustomFormNumericEntry: \"6.562\"\n      AutoSizeLabel: \"Antenna height (ft)\"", "tap Settings", "tap Units", "type Antenna height (m) 2", "pick Units Feet");
            // 500 ft is above the 328 ft bound, so it is refused.
            phone.Do("AutoSizeLabel: \"The antenna height must be between -0.7 and 328.\"", "type Antenna height (ft) 500");
            phone.Send("back");
            // Presumably the default 10 m minimum accuracy, shown as 32.81 ft.
            phone.WaitFor("AutoSizeLabel: \"Minimum accuracy\"\n  AutoSizeLabel: \"32.81 ft\"");
            phone.WaitFor("AutoSizeLabel: \"Units\"\n  AutoSizeLabel: \"Feet\"");
            phone.WaitFor("AutoSizeLabel: \"Antenna height\"\n  AutoSizeLabel: \"0 ft\"");

            // the alarm in feet: 5000 ft is refused with its bounds, 3.3 ft is kept
            phone.Do("AutoSizeLabel: \"The value must be between 0.03 and 3280.84.\"", "tap Minimum accuracy", "type Minimum accuracy (ft) 5000");
            phone.Send("type Minimum accuracy (ft) 3.3", "back");
            phone.WaitFor("AutoSizeLabel: \"Minimum accuracy\"\n  AutoSizeLabel: \"3.3 ft\"");

            // the GNSS tab gives the accuracy in feet
            phone.Send("tap GNSS");
            GnssTests.Screen(phone, null, " ft\"\n  Label: \"Vertical accuracy\"");

            // About: the app's version and the client's licences on the server
            phone.Send("tap Settings", "tap About");
            phone.WaitFor("AutoSizeLabel versionAndBuild: \"1.0.0.0\"");
            phone.WaitFor("AutoSizeLabel activeLicencesLabel: \"3\"");
            phone.Stop();

            // the project keeps feet and the alarm in metres (3.3 ft); no antenna height was kept
            XElement project = XDocument.Load(Directory.GetFiles(phone.Device, "Project.1.xml", SearchOption.AllDirectories).Single(f => !f.StartsWith(phone.ServerData))).Root;
            // 3.3 ft is kept in metres: 3.3 × 0.3048 = 1.00584, written as 1.006.
            Assert.Equal(("Imperial", "1.006"), ((string)project.Element("Presentation").Attribute("MeasureUnit"), (string)project.Element("Alarms").Element("HorizontalAccuracy").Attribute("Max")));
            string preferences = Path.Combine(phone.Device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json");
            // Neither the refused 500 ft nor the 2 m typed before it was stored.
            Assert.False(JsonDocument.Parse(File.ReadAllText(preferences)).RootElement.TryGetProperty("AntennaHeightMeters", out _));
        }
    }
}
