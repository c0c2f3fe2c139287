using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Start.Tests
{
    // What the map page is told, as the host prints its scripts (their first 120 characters): the base map when it loads,
    // the project's forms, features and offline map when the project opens, and a feature when it is saved.
    public class MapTests
    {
        [Fact]
        public void TheMapGetsTheProjectWhenItOpensAndAFeatureWhenItIsSaved()
        {
            using var phone = new Phone();
            phone.Start();
            phone.WaitFor("LoginView");
            phone.Send("type entryUsername surveyor@example.com", "type entryPassword collect123", "tap Log in");
            phone.WaitFor("js: setTileProvider('OSM')");
            phone.WaitFor("AutoSizeLabel: \"Sync completed\"");

            // a project with no features yet: its forms keyed by id, then the offline map served by the app
            phone.Send("tap Sample survey");
            phone.WaitFor("js: deleteAllFeatures()");
            phone.WaitFor("js: addForms({\"11\":{\"visible\":true,\"iconScale\":15,\"iconShape\":\"circle\",\"svgSource\":\"<svg");
            phone.WaitFor("js: deleteAllMBTiles()");
            phone.WaitFor("js: addMBTile('1','http://127.0.0.1/mbtiles/',1.00,true,0,1,[-85.0511,-180], [85.0511,180])");

            // a saved feature: its GeoJSON, its label, and the feature being edited taken away
            phone.Do("\"Averaging...\"", "tap Tree");
            phone.Do("\"Collected\"", "pick Species Oak", "tap Switch");
            phone.Send("tap Save");
            phone.WaitFor("js: deleteFeature(\"");
            string guid = phone.WaitFor("\")").TrimEnd('"', ')');
            phone.WaitFor("js: addFeatures(");
            Assert.Matches("^\\{\"type\":\"Feature\",\"geometry\":\\{\"type\":\"Point\",\"coordinates\":\\[-73\\.\\d+,45\\.\\d+,[\\d.]+\\]\\},\"properties\":", phone.WaitFor("\n"));
            phone.WaitFor("js: addLabels({\"" + guid + "\":\"Oak\"}, true)");
            phone.WaitFor("js: removeFeatureToAddOrEdit(\"" + guid + "\")");

            // the locate button: on, the map follows the user; tapped off and again within half a second, the second tap
            // is ignored as the command is, so the button stays off with the map
            phone.Do("js: stopMeasuringTool()", "tap CenterToPositionButton");
            Thread.Sleep(1000);
            phone.Do("js: resetAutoCenterOnUser()", "tap CenterToPositionButton", "tap CenterToPositionButton", "screen");
            phone.WaitFor("> screen");
            phone.WaitFor("CenterToPositionButton: ");
            Assert.Equal("<button_Collect_Locate.png>", phone.WaitFor(">"));
            phone.Stop();

            // the app started again, the project opened: the base map, the features with the forms keyed by id, the offline map, the labels
            phone.Start();
            phone.WaitFor("AutoSizeLabel: \"Sample survey\"");
            phone.Send("tap Sample survey");
            phone.WaitFor("js: addFeaturesForProject(1,{\"11\":{\"visible\":true,");
            phone.WaitFor("js: addMBTile('1','http://127.0.0.1/mbtiles/'");
            phone.WaitFor("js: addLabels({\"" + guid + "\":\"Oak\"}, false)");
            phone.Stop();
            Assert.Equal(2, Regex.Matches(phone.Output, "js: setTileProvider\\('OSM'\\)").Count);
        }
    }
}
