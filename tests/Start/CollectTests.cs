using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace Start.Tests
{
    // Collecting on the Collect tab: a point with an averaged position sent to the server, a line and a polygon with their
    // vertices edited on the map, and the attributes a form checks or fills from the phone's camera, microphone, scanner and NFC.
    public class CollectTests
    {
        // A row of the project's Features and History tables.
        class Feature
        {
            public string FeatureGUID { get; set; }
            public string Location { get; set; }
            public string AttributeValues { get; set; }
            public string GeoJsonGeometry { get; set; }
        }

        class History
        {
            public string FeatureGUID { get; set; }
            public int ActionID { get; set; }
            public bool Sent { get; set; }
        }

        /// <summary>
        /// form is the FeatureClassID: these tests use 11 for Tree, 12 for Fence and 13 for Field.
        /// </summary>
        static Feature[] Features(Phone phone, int form)
        {
            using var db = phone.Database();
            return db.Query<Feature>("SELECT * FROM Features WHERE FeatureClassID = ?", form).ToArray();
        }

        // The coordinates [lon, lat] of a saved line, or of a polygon's ring.
        static double[][] Coordinates(Feature feature)
        {
            JsonNode coordinates = JsonNode.Parse(feature.GeoJsonGeometry)["geometry"]["coordinates"];
            // A line's coordinates are points, whose first item is a number. A polygon's are
            // rings, whose first item is itself a point. Only the first ring is returned.
            JsonArray points = (JsonArray)(coordinates[0] is JsonArray ring && ring[0] is JsonArray ? ring : coordinates);
            return points.Select(p => new[] { (double)p[0], (double)p[1] }).ToArray();
        }

        // The fence's Vertices count as its form shows it.
        static string Vertices(int count) => "CustomFormEntryReadOnly: \"" + count + "\"\n            AutoSizeLabel: \"Vertices\"";

        // A tap on the map, handled once the map is told the vertices are no longer draggable.
        // A file's bytes once the app has written it and let it go.
        static byte[] Written(string path)
        {
            byte[] bytes = null;
            Phone.Until(() =>
            {
                // An IOException while the app still holds the file, or an empty file, counts as
                // not yet written, and polling goes on until Phone.Until gives up with the
                // message.
                try
                {
                    bytes = File.ReadAllBytes(path);
                    return bytes.Length > 0;
                }
                catch (IOException)
                {
                    return false;
                }
            }, path + " was never written");
            return bytes;
        }

        /// <summary>
        /// The map's text for each tap is awaited before the next step, so taps in a row reach the
        /// map one at a time.
        /// </summary>
        static void TapMap(Phone phone, string latLon) => phone.Do("setVertexDraggableProperty(false", "web MapClicked:" + latLon);

        // A field of three vertices tapped on the map.
        static void TapField(Phone phone)
        {
            // The three taps form a triangle. The saved polygon repeats the first vertex, which
            // gives the four points checked later.
            phone.Do("to add vertex 1", "tap button_Collecting_Tap.png");
            TapMap(phone, "45.501,-73.568");
            TapMap(phone, "45.501,-73.5675");
            TapMap(phone, "45.5014,-73.5675");
        }

        [Fact]
        public void ATreeWithAPositionAveragedOverThreeValidEpochsIsSavedWithItsAnswersAndItsHistoryReachesTheServer()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();

            // the Tree form averages its position over 3 valid positions
            phone.Do("FormEditPage \"Tree\"", "tap Settings", "tap Tree");
            // Averaging over a count of valid positions rather than a duration is what gives
            // ValidPos 3 in the saved location.
            phone.Do("(Duration | *Valid positions)", "pick Averaging based on Valid positions");
            phone.Do("CustomNumericEntry: \"3\"", "type Number of valid positions 3");
            phone.Do("MainSettingsPage", "back");

            phone.Do("AutoSizeLabel: \"Averaging...\"", "tap Collect", "tap Tree");
            phone.WaitFor("AutoSizeLabel: \"Collected\"");
            // Acorns is not asked before the species is Oak; the next step then waits for it to
            // appear.
            Assert.DoesNotContain("Acorns", phone.Do("Picker: (Oak)", "pick Species Oak"));
            phone.Do("AutoSizeLabel: \"Acorns\"", "type Height (m) 9.5", "pick Healthy No");
            phone.Do("CustomNumericEntry: \"250\"", "type Acorns 250");
            phone.Do("Switch: (off)", "tap Switch");
            phone.Do("ListView FeatureListView\n        SvgCachedImage: <svg>\n        AutoSizeLabel: \"Oak\"", "tap Save");

            Feature tree = Assert.Single(Features(phone, 11));
            JsonNode answers = JsonNode.Parse(tree.AttributeValues);
            // Answers are keyed by question number. JSON numbers are read back as double, hence
            // 250d.
            Assert.Equal(("Oak", 9.5, false, 250d), ((string)answers["1"], (double)answers["2"], (bool)answers["3"], (double)answers["4"]));
            JsonNode position = JsonNode.Parse(tree.Location)["Locations"].AsArray().Single();
            Assert.Equal(("GNSSInternal", 3), ((string)position["Source"], (int)position["ValidPos"]));
            // The averaging time depends on when valid epochs arrive, so it is only loosely
            // bounded.
            Assert.InRange((double)position["Dur"], 2, 10);

            // the app sends it at once: the server keeps the history entry, and the local one is marked sent
            string history = Path.Combine(phone.Uploads, "history.jsonl");
            // Sending runs apart from the save, so the server's upload file is polled until it
            // names this feature.
            Phone.Until(() => File.Exists(history) && File.ReadAllText(history).Contains(tree.FeatureGUID), "the server never got the tree's history");
            JsonNode sent = File.ReadAllLines(history).Select(l => JsonNode.Parse(l)["Item"]).Single(i => (string)i["FeatureGUID"] == tree.FeatureGUID);
            // ActionID 1 is the creation, as for the local entry checked below.
            Assert.Equal((1, 11, 101), ((int)sent["ActionID"], (int)sent["FeatureClassID"], (int)sent["UserID"]));
            Assert.Equal(answers.ToJsonString(), sent["Values"]["AttributeValues"].ToJsonString());
            Assert.Equal(3, (int)sent["Values"]["Location"]["Locations"][0]["ValidPos"]);
            // The local entry is marked sent only after the upload, so it is polled too.
            Phone.Until(() =>
            {
                using var db = phone.Database();
                History created = db.Query<History>("SELECT * FROM History WHERE FeatureGUID = ?", tree.FeatureGUID).Single();
                return created.ActionID == 1 && created.Sent;
            }, "the tree's history entry was never marked sent");
            phone.Stop();
        }

        [Fact]
        public void AFenceOfGnssAndTappedVerticesWithOneMovedAndOneDeletedAndATappedFieldKeepTheirGeometries()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();

            phone.Do("Position not collected", "tap Fence");
            // snapping starts on, and the snap button turns it off
            Assert.Contains("SnapModeButton: <button_Collect_Snap_On.png>", phone.Do("to add vertex 1", "tap button_Collecting_Tap.png"));
            // With snapping off, the tapped and moved vertices keep the exact coordinates asserted
            // below.
            phone.Do("SnapModeButton: <button_Collect_Snap.png>", "tap SnapModeButton");
            TapMap(phone, "45.502,-73.567");
            TapMap(phone, "45.5022,-73.5665");
            // The manual button adds a GNSS vertex to the two tapped ones.
            phone.Do(Vertices(3), "tap button_Collecting_Manual.png");
            Thread.Sleep(600); // the button takes no second touch within half a second of the first
            phone.Do(Vertices(4), "tap button_Collecting_Manual.png");

            // the second vertex moved by a tap, the first deleted
            phone.Do("Edit vertex\\n4", "tap editVertexModeButton");
            // The slider counts from 0 while the label counts from 1, so 1 selects the second
            // vertex.
            phone.Do("Edit vertex\\n2", "pick Slider 1");
            phone.Do("setVertexDraggableProperty(true", "tap button_Collecting_Move.png");
            TapMap(phone, "45.5021,-73.5668");
            // After the move, the first vertex is selected and deleted, so the moved vertex leads
            // the line.
            phone.Do("Slider: (0)", "tap SliderMinusButton");
            phone.Do(Vertices(3), "tap button_Collecting_Delete_Point.png");
            phone.Do("Picker: (Wood)", "pick Material Wood");
            phone.Do("ListView FeatureListView\n        SvgCachedImage: <svg>\n        AutoSizeLabel: \"Wood\"", "tap Save");

            phone.Do("Position not collected", "tap Field");
            TapField(phone);
            phone.Do("Picker: (Fallow)", "pick Crop Fallow");
            phone.Do("ListView FeatureListView\n        SvgCachedImage: <svg>\n        AutoSizeLabel: \"Fallow\"", "tap Save");

            // a line of one vertex is refused as incomplete (one Fence below)
            phone.Do("Position not collected", "tap Fence");
            phone.Do("to add vertex 1", "tap button_Collecting_Tap.png");
            TapMap(phone, "45.503,-73.567");
            phone.Do("The feature is incomplete: a line needs at least two vertices", "tap Save");

            // Single proves the one-vertex fence was not stored beside the edited one.
            Feature fence = Assert.Single(Features(phone, 12));
            double[][] line = Coordinates(fence);
            Assert.Equal(3, line.Length);
            Assert.Equal(new[] { -73.5668, 45.5021 }, line[0]);
            JsonArray vertices = JsonNode.Parse(fence.Location)["Locations"].AsArray();
            // The moved vertex keeps its User source; only the two manual vertices are GNSS.
            Assert.Equal(new[] { "User", "GNSSInternal", "GNSSInternal" }, vertices.Select(v => (string)v["Source"]));
            // At 3 decimals both sides are rounded first: 45.5017 becomes 45.502, so any latitude
            // from 45.5015 up to 45.5025 passes.
            Assert.All(line.Skip(1), p => Assert.Equal(45.5017, p[1], 3));

            Feature field = Assert.Single(Features(phone, 13));
            Assert.Equal("Polygon", (string)JsonNode.Parse(field.GeoJsonGeometry)["geometry"]["type"]);
            // Points are in [lon, lat] order, and the ring closes on its first point.
            Assert.Equal(new[] { new[] { -73.568, 45.501 }, new[] { -73.5675, 45.501 }, new[] { -73.5675, 45.5014 }, new[] { -73.568, 45.501 } }, Coordinates(field));
            Assert.Equal("Fallow", (string)JsonNode.Parse(field.AttributeValues)["1"]);
            phone.Stop();
        }

        [Fact]
        public void ARequiredAnswerOrANumberOutOfRangeStopsTheSaveAndAPhotoASoundABarcodeAndAnNfcTagGoWithTheFeatures()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();

            // no species and a height over 100 m: the height is flagged, the save refused with the species asked for
            phone.Do("AutoSizeLabel: \"Collected\"", "tap Tree");
            phone.Do("The value must be between 0 and 100.", "type Height (m) 150");
            phone.Do("A value is required.", "tap Save");
            phone.Do("Picker: (Pine)", "pick Species Pine");
            // This save is refused as well, because the height of 150 still stands. No text is
            // awaited for it.
            phone.Send("tap Save");
            phone.Do("CustomNumericEntry: \"12.0\"", "type Height (m) 12");

            // the camera's photo and the microphone's recording wait in the device folder until the feature is saved
            phone.Do("CachedImage: <", "tap button_Take_Photo.png");
            // Single: exactly one photo for form 11 waits in the candidates folder.
            string photo = Directory.GetFiles(Path.Combine(phone.Files, "Pictures", "Candidates"), "File.11.*.jpg").Single();
            // FF D8 opens every JPEG file.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, Written(photo).Take(2));
            photo = Path.GetFileName(photo);
            phone.Do("-- camera", "tap icon_Collect_Scan.png");
            phone.Do("Entry: \"TREE-0001\"", "scan " + Phone.Barcode);
            phone.Do("Entry: \"N-42\"", "type NFC tag N-42");
            // With an NFC tag answer, Save first asks for a tag to write. The feature is saved
            // only once the write is confirmed with OK.
            phone.Do("Ready to scan and write", "tap Save");
            phone.Do("nfc: the tag holds [N-42]", "nfc x");
            phone.Do("ListView FeatureListView\n        SvgCachedImage: <svg>\n        AutoSizeLabel: \"Pine\"", "answer OK");

            phone.Do("Position not collected", "tap Field");
            phone.Do("Picker: (Wheat)", "pick Crop Wheat");
            phone.Do("AutoSizeLabel: \"00:00:01", "tap button_Record_Sound.png");
            phone.Do("icon_Play_White.png", "tap button_Record_Stop.png");
            string sound = Directory.GetFiles(Path.Combine(phone.Files, "Documents", "Recordings", "Candidates"), "File.13.*").Single();
            // The recording is a RIFF file, so its first four bytes read RIFF.
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(Written(sound), 0, 4));
            sound = Path.GetFileName(sound);
            TapField(phone);
            phone.Do("ListView FeatureListView\n        SvgCachedImage: <svg>\n        AutoSizeLabel: \"Wheat\"", "tap Save");

            // the refused saves left no trace: one tree, created once
            Feature tree = Assert.Single(Features(phone, 11));
            using (var db = phone.Database())
                Assert.Equal(new[] { 1 }, db.QueryScalars<int>("SELECT ActionID FROM History WHERE FeatureGUID = ?", tree.FeatureGUID));
            JsonNode answers = JsonNode.Parse(tree.AttributeValues);
            // The photo answer holds only the file name, not the candidates path.
            Assert.Equal(("Pine", 12d, photo, "TREE-0001", "N-42"), ((string)answers["1"], (double)answers["2"], (string)answers["5"], (string)answers["9"], (string)answers["10"]));
            Assert.NotEqual("", (string)JsonNode.Parse(tree.Location)["NFCWrite"]["DateTimeUTC"]);
            Feature field = Assert.Single(Features(phone, 13));
            Assert.Equal(sound, (string)JsonNode.Parse(field.AttributeValues)["5"]);

            // the sync that follows each save sends the media files
            string media = Path.Combine(phone.Uploads, "media");
            // Media go into a folder named after the form's ID, under the file's own name.
            Phone.Until(() => File.Exists(Path.Combine(media, "13", sound)), "the voice note never reached the server");
            Phone.Until(() => File.Exists(Path.Combine(media, "11", photo)), "the photo never reached the server");
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(media, "11", photo)).Take(2));
            phone.Stop();
        }
    }
}
