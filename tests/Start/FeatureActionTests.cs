using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Start.Tests
{
    // What the user does with a saved feature: its actions (edit, share, directions, distance to, delete), the filtered list,
    // and finding it by its barcode or NFC tag.
    public class FeatureActionTests
    {
        [Fact]
        public void ASavedFeatureIsEditedSharedNavigatedToAndDeletedThroughItsActions()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            string guid = phone.SaveTree("Oak", "type Height (m) 9.5");
            // Group 1 is the longitude and group 2 the latitude, in GeoJSON order. The directions
            // link wants them the other way round.
            Match position = Regex.Match(phone.Output, "js: addFeatures\\(.*\"coordinates\":\\[(-?[\\d.]+),(-?[\\d.]+)");

            // edit: the new height in the project's SQLite file
            phone.Do("\"Retake position\"", "tap Oak");
            phone.Do("\"Collected\"", "tap Edit");
            phone.Send("type Height (m) 12", "tap Save");
            // The edited feature leaving the map and the list coming back mark the end of the
            // save, before the SQLite file is read.
            phone.WaitFor("js: removeFeatureToAddOrEdit(\"" + guid + "\")");
            phone.WaitFor("ListView FeatureListView");
            using (var database = phone.Database())
                Assert.Contains("\"2\":12.0", database.ExecuteScalar<string>("SELECT AttributeValues FROM Features WHERE FeatureGUID = ?", guid));

            // share: the share sheet gets the feature as a page
            string page = Path.Combine(phone.Files, "Download", "Temporal", "FeatureToShare.html");
            phone.Do("\"Share\"", "tap Oak");
            phone.Do("share: \"Tree\" " + page, "tap Share");
            string shared = File.ReadAllText(page);
            Assert.Contains("<dd>Oak</dd>", shared);
            Assert.Contains("<dd>12</dd>", shared);

            // directions: the browser opens the way from here to the feature
            phone.Do("\"Directions\"", "tap Oak");
            // Only the start of the origin is checked, since it follows the phone's current
            // position.
            phone.Do("browser: https://www.google.com/maps/dir/?api=1&origin=45.50", "tap Directions");
            phone.WaitFor("&destination=" + position.Groups[2].Value + "," + position.Groups[1].Value);

            // distance to: the panel with the distance and the bearing, until it is closed
            phone.Do("\"Distance to\"", "tap Oak");
            phone.Send("tap Distance to");
            phone.WaitFor("js: addStraightNavigation(");
            phone.WaitFor("Frame m_DistanceToFeatureView");
            // The distance is in metres with two decimals and the bearing in whole degrees. The
            // values themselves vary with the position.
            Assert.Matches("Label textDistanceToGo: \"\\d+\\.\\d\\d m\"\\s+Label textBearingToGo: \"\\d+° ", phone.WaitFor("BearingCircle m_BearingCircle"));
            phone.Do("js: removeStraightNavigation()", "tap m_CloseDistanceButton");
            // A fresh print is needed, because the panel was on the screen before the close.
            Assert.DoesNotContain("m_DistanceToFeatureView", Screen(phone));

            // delete, once confirmed: gone from the list and the SQLite file, a deletion in its history
            phone.Do("\"Delete\"", "tap Oak");
            phone.Do("-- dialog Alert: \"OnPOZ Collect\" \"Delete the selected feature?\" [OK] [Cancel]", "tap Delete");
            phone.Do("js: deleteFeature(\"" + guid + "\")", "answer OK");
            Assert.DoesNotContain("\"Oak\"", Screen(phone));
            // (the row goes once the deletion is in its history, after the map's script)
            Phone.Until(() =>
            {
                using var database = phone.Database();
                return database.ExecuteScalar<int>("SELECT COUNT(*) FROM Features") == 0;
            }, "the feature is still in the SQLite file", 10);
            using (var database = phone.Database())
                Assert.Equal(3, database.ExecuteScalar<int>("SELECT ActionID FROM History WHERE FeatureGUID = ? ORDER BY HistoryID DESC LIMIT 1", guid));
            phone.Stop();
        }

        [Fact]
        public void TheFilterListsTheMatchingFeaturesAndABarcodeOrNFCTagFindsItsFeature()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            phone.Do("\"Averaging...\"", "tap Tree");
            phone.Do("-- camera: Barcode scanner", "pick Species Oak", "tap Switch", "tap icon_Collect_Scan.png");
            phone.Do("camera: read \"TREE-0001\"", "scan " + Phone.Barcode);
            phone.WaitFor("\"Collected\"");
            phone.Send("type NFC tag N-42", "tap Save");
            phone.WaitFor("js: removeFeatureToAddOrEdit(");
            phone.WaitFor("ListView FeatureListView");
            phone.Do("\"Averaging...\"", "tap Tree");
            phone.Do("\"Collected\"", "pick Species Maple");
            phone.Do("js: removeFeatureToAddOrEdit(", "tap Save");
            phone.WaitFor("ListView FeatureListView");

            // the filter page: Species = Oak lists the oak only, with the count
            phone.Do("FeatureFilterPage \"Filters\"", "tap FilterFeaturesButton");
            phone.Send("pick Form Tree", "pick Attribute Species", "pick Operator =", "pick Value Oak");
            // Waiting until the Value picker shows Oak keeps back from leaving the page before the
            // last pick applies.
            phone.WaitFor("Picker: (Oak)");
            phone.Send("back");
            string list = phone.WaitFor("ListView SearchResultsListView");
            Assert.Contains("Label textFilterStatus: \"Filtered by form and attribute value\"", list);
            Assert.Contains("Label textSearchResults: \"1 feature(s) found\"", list);
            string results = Screen(phone);
            // Only the results list counts, since Maple may appear elsewhere on the screen.
            results = results.Substring(results.IndexOf("ListView SearchResultsListView"));
            Assert.Contains("\"Oak\"", results);
            Assert.DoesNotContain("\"Maple\"", results);
            // The filter is reset so that scan and search below sees every feature.
            phone.Do("js: resetFilterFeatures()", "tap buttonResetFilter");

            // scan and search: the barcode, then the NFC tag, finds the oak and shows its actions
            phone.Do("AutoSizeLabel: \"Barcode\"", "tap ScanAndSearchButton");
            phone.Do("-- camera: Barcode scanner", "tap Barcode");
            phone.Send("scan " + Phone.Barcode);
            Assert.Matches("-- popup Frame\\s+SvgCachedImage: <svg>\\s+AutoSizeLabel: \"Oak\"\\s+Image: <icon_Collect_Edit.png>", phone.WaitFor("AutoSizeLabel: \"Distance to\""));
            phone.Send("back");
            phone.Do("AutoSizeLabel: \"NFC tag\"", "tap ScanAndSearchButton");
            phone.Do("\"Ready to scan\"", "tap NFC tag");
            phone.Send("nfc N-42");
            Assert.Matches("-- popup Frame\\s+SvgCachedImage: <svg>\\s+AutoSizeLabel: \"Oak\"\\s+Image: <icon_Collect_Edit.png>", phone.WaitFor("AutoSizeLabel: \"Distance to\""));
            phone.Stop();
        }

        // The whole screen as the host prints it now.
        static string Screen(Phone phone)
        {
            // The first command prints the screen, and the second one's echo marks where that
            // print ends. The text the second wait returns is therefore one whole screen.
            phone.Send("screen", "screen");
            phone.WaitFor("> screen");
            return phone.WaitFor("> screen");
        }
    }
}
