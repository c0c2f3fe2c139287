/*
 * Exercises the app's data layer end to end, from the login and the first HARD sync to how server
 * history entries are merged into a project database. SyncTests.FirstSync runs the login and first
 * sync once, and every test in both classes awaits it before doing anything else.
 * HistoryMergeTests builds v2/History entries as JObjects, applies them through
 * ProjectInfo.UpdateDatabaseWithHistoryEntries, and then reads the Features and Info tables back
 * with read-only SQLite connections. Within a test the calls depend on one another, because each
 * batch is applied on top of the database left by the one before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Torvoza.Common;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Web;
using Xunit;

namespace App.Tests
{
    // The app's data layer against the web service stand-in: the login as the login page does it and the HARD sync of the
    // project page.
    [Collection("AppDevice")]
    public class SyncTests
    {
        /// <summary>
        /// Credentials sent at login; Email is also the key under which earlier stored credentials
        /// are deleted before the new token is saved.
        /// </summary>
        internal const string Email = "surveyor@example.com";
        const string Password = "collect123";
        const int SampleProject = 1;
        /// <summary>
        /// Feature class ID put on every history entry that HistoryMergeTests builds.
        /// </summary>
        internal const int TreeForm = 11;

        // The run's login and first HARD sync; every test of the device starts from there.
        internal static Task<SyncLog> FirstSync => s_FirstSync.Value;
        /// <summary>
        /// The Lazy makes every caller share one task, so the login and HARD sync run once per run,
        /// and if that task fails, each awaiting test fails with the same exception.
        /// </summary>
        static readonly Lazy<Task<SyncLog>> s_FirstSync = new Lazy<Task<SyncLog>>(LogInAndSync);

        static async Task<SyncLog> LogInAndSync()
        {
            // LoginViewModel.DoLogin
            WebServiceResponse response = await WebServicesManager.Instance().Login(Email, Password);
            // The message carries the HTTP code and the local error code, so a failed login shows
            // which of the two answered.
            Assert.True(response.IsSuccess(), $"login answered {response.HttpCode} {response.LocalErrorCode}");
            JObject reply = (JObject)response.Data;
            JObject user = (JObject)reply["UserInfo"];
            // Clearing this user's stored credentials first means the account read back by
            // GetLastAccount is the one saved on the next line.
            await CredentialsService.DeleteCredentialsForUser(Email);
            // The display name is FirstName and LastName joined by a space, and the token is the
            // access_token nested under Token in the reply.
            await CredentialsService.SaveCredentials(Email, Password, (int)user["UserId"], (int)reply["ClientId"], (string)reply["ClientGUID"],
                $"{user["FirstName"]} {user["LastName"]}", false, (string)reply["Token"]["access_token"]);
            OnPOZAccount account = await CredentialsService.GetLastAccount();
            CollectManager manager = CollectManager.Instance();
            manager.OfflineMode = false;
            Assert.True(await manager.SetClientAndUser(account), "SetClientAndUser");

            // ProjectViewModel.DoSyncProcess(HARD)
            SyncDataManager sync = SyncDataManager.Instance();
            // The analysis must succeed before PerformSync runs; on failure, Describe lists every
            // log entry in the assertion message.
            SyncLog analysis = await sync.AnalyzeSyncStatus(manager, SyncModeEnum.HARD);
            Assert.True(analysis.SyncResult == SyncResultEnum.SUCCESS, Describe(analysis));
            // The returned log is that of PerformSync, not of the analysis; ReadMyProjects then
            // reloads the project list so that later tests see the synced projects.
            SyncLog log = await sync.PerformSync(manager.MyProjectsList, null, default, manager.MySelectedProject);
            await manager.ReadMyProjects();
            return log;
        }

        /// <summary>
        /// Formats a log as its result followed by each entry's step, comment, HTTP code and local
        /// error code, with entries separated by "; ", for example "SUCCESS: Login ok 200 0; Upload
        /// ok 200 0". An empty log gives just "SUCCESS: ".
        /// </summary>
        internal static string Describe(SyncLog log) =>
            log.SyncResult + ": " + string.Join("; ", log.LogEntries.Select(x => $"{x.Step} {x.Comment} {x.HttpCode} {x.LocalErrorCode}"));

        // The timer's and a saved feature's SEND_ONLY syncs started together: the second waits for the first, then shows
        // itself as syncing until it ends.
        [Fact]
        public async Task TwoSyncsStartedTogetherEachShowAsSyncingWhileItRuns()
        {
            // The view model needs the account and projects set up by the first sync.
            await FirstSync;
            var model = new ProjectViewModel(null);
            var shown = new List<bool>();
            // Records every value IsSyncing takes; the lock is there because the two syncs may
            // raise the event from different threads, and List is not thread-safe.
            model.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ProjectViewModel.IsSyncing))
                    lock (shown)
                        shown.Add(model.IsSyncing);
            };
            await Task.WhenAll(model.DoSyncProcess(SyncModeEnum.SEND_ONLY, false), model.DoSyncProcess(SyncModeEnum.SEND_ONLY, false));
            // If the syncs overlapped, the list would begin true, true; the expected order proves
            // the second one waited for the first to end.
            Assert.Equal(new[] { true, false, true, false }, shown);
        }
    }

    // How ProjectInfo.UpdateDatabaseWithHistoryEntries applies the server's history to a project database (of a project
    // the server does not know, so that nothing else touches it).
    [Collection("AppDevice")]
    public class HistoryMergeTests
    {
        /// <summary>
        /// Every entry carries this session and user, which the first test then expects to find as
        /// the feature's CreatedSessionGUID and CreatedUserID.
        /// </summary>
        const string Session = "ServerSess01";
        const int OtherUser = 102;

        /// <summary>
        /// Key "1" holds the species and "2" the height, and a null leaves its key out, so
        /// Answers(null, 9.5) gives {"2":9.5}, a Modify that touches only the height.
        /// </summary>
        static JObject Answers(string species, double? height)
        {
            var answers = new JObject();
            if (species != null)
                answers["1"] = species;
            if (height != null)
                answers["2"] = height;
            return answers;
        }

        /// <summary>
        /// Builds the Values of a Create entry: a point location serialized with Newtonsoft and
        /// parsed back into a JObject, the answers, and flags set to 0. LocationItem takes the
        /// longitude before the latitude.
        /// </summary>
        static JObject Created(string species, double height, double latitude, double longitude)
        {
            var location = new LocationDefinition(GeometryType.Point);
            location.Locations.Add(LocationItem.CreateLocation(LocationSource.User, longitude, latitude, 10));
            return new JObject
            {
                ["Location"] = JObject.Parse(JsonConvert.SerializeObject(location)),
                ["AttributeValues"] = Answers(species, height),
                ["FeatureFlags"] = 0
            };
        }

        // one entry of v2/History as the server sends it
        static JObject Entry(string guid, HistoryActions action, string utc, string saved, JObject values = null) => new JObject
        {
            ["FeatureGUID"] = guid,
            ["FeatureClassID"] = SyncTests.TreeForm,
            ["SessionGUID"] = Session,
            ["UserID"] = OtherUser,
            ["UtcDateTime"] = utc,
            ["ActionID"] = (int)action,
            ["UtcDateTimeSavedOnServer"] = saved,
            ["Values"] = values ?? new JObject()
        };

        /// <summary>
        /// Ordering by GUID makes index 0 the A feature and index 1 the B feature in the tests.
        /// </summary>
        static FeatureItem[] Features(string database)
        {
            using (var conn = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly))
                return conn.Query<FeatureItem>("SELECT * FROM Features ORDER BY FeatureGUID").ToArray();
        }

        /// <summary>
        /// Keys missing from AttributeValues come back as null.
        /// </summary>
        static (string, double?) SpeciesAndHeight(FeatureItem feature)
        {
            JObject answers = JObject.Parse(feature.AttributeValues);
            return ((string)answers["1"], (double?)answers["2"]);
        }

        [Fact]
        public async Task ServerEntriesCreateModifyAndDeleteFeaturesInTheirOrderAndMoveTheDatabaseTime()
        {
            await SyncTests.FirstSync;
            var project = new ProjectInfo(9001, "Merge");

            Assert.True(await project.UpdateDatabaseWithHistoryEntries(new JArray(
                Entry("MergeFeatA01", HistoryActions.Create, "2024-05-02 10:00:00", "2024-05-03 08:00:00", Created("Maple", 8, 45.5, -73.6)),
                Entry("MergeFeatB01", HistoryActions.Create, "2024-05-02 10:01:00", "2024-05-03 08:00:00", Created("Pine", 15, 45.6, -73.7))), true));
            string database = await FileManager.Instance().GetDatabasePath(project.ID);
            FeatureItem[] features = Features(database);
            Assert.Equal(new[] { "MergeFeatA01", "MergeFeatB01" }, features.Select(x => x.FeatureGUID));
            Assert.Equal(("Maple", 8d), SpeciesAndHeight(features[0]));
            Assert.Equal((Session, OtherUser, "2024-05-02 10:00:00"), (features[0].CreatedSessionGUID, features[0].CreatedUserID, features[0].LastUtcDateTime));
            JObject geometry = JObject.Parse(features[0].GeoJsonGeometry);
            // GeoJSON puts the longitude first, so Created(..., 45.5, -73.6) yields [-73.6, 45.5];
            // Take(2) skips any third coordinate.
            Assert.Equal(new[] { -73.6, 45.5 }, geometry["geometry"]["coordinates"].Take(2).Select(x => (double)x));
            Assert.Equal("MergeFeatA01", (string)geometry["properties"]["id"]);
            // The project's update time comes from UtcDateTimeSavedOnServer (08:00 on May 3), not
            // from the entries' UtcDateTime.
            Assert.Equal(new DateTime(2024, 5, 3, 8, 0, 0), project.LastDataBaseUpdate);

            // a later change merges its answers; a create of a feature already there, and a delete older than the feature's
            // last change, change nothing
            Assert.True(await project.UpdateDatabaseWithHistoryEntries(new JArray(
                Entry("MergeFeatA01", HistoryActions.Modify, "2024-05-02 10:05:00", "2024-05-03 09:00:00", new JObject { ["AttributeValues"] = Answers(null, 9.5) }),
                Entry("MergeFeatA01", HistoryActions.Create, "2024-05-02 10:06:00", "2024-05-03 09:00:00", Created("Oak", 1, 0, 0)),
                Entry("MergeFeatB01", HistoryActions.Delete, "2024-05-02 09:59:00", "2024-05-03 09:00:00"))));
            features = Features(database);
            Assert.Equal(2, features.Length);
            // Only the height changes, because the Modify's answers omit the species.
            Assert.Equal(("Maple", 9.5), SpeciesAndHeight(features[0]));
            // The time moves to the applied Modify's 10:05, not to the ignored Create's 10:06.
            Assert.Equal("2024-05-02 10:05:00", features[0].LastUtcDateTime);
            Assert.Equal(("Pine", 15d), SpeciesAndHeight(features[1]));

            // a delete after the last change removes the feature
            Assert.True(await project.UpdateDatabaseWithHistoryEntries(new JArray(
                Entry("MergeFeatB01", HistoryActions.Delete, "2024-05-02 10:10:00", "2024-05-03 10:00:00"))));
            Assert.Equal(new[] { "MergeFeatA01" }, Features(database).Select(x => x.FeatureGUID));
            // The Info table keeps the server save time of the last applied batch.
            using (var conn = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly))
                Assert.Equal("2024-05-03 10:00:00", conn.ExecuteScalar<string>("SELECT UtcDateTimeSavedOnServer FROM Info"));
        }

        [Fact]
        public async Task AServerChangeOlderThanAnUnsentLocalChangeIsReplayedFromTheFullHistoryWithTheLocalOne()
        {
            await SyncTests.FirstSync;
            const string guid = "MergeFeatC01";
            JObject create = Entry(guid, HistoryActions.Create, "2024-06-01 10:00:00", "", Created("Maple", 8, 46.8, -71.2));
            JObject serverChange = Entry(guid, HistoryActions.Modify, "2024-06-01 10:10:00", "", new JObject { ["AttributeValues"] = Answers("Pine", 20) });
            // another device sent both to the server
            WebServiceResponse upload = await WebServicesManager.Instance().UploadData(new JObject
            {
                ["Sessions"] = new JArray(),
                ["History"] = new JArray(create, serverChange),
                ["Positions"] = new JArray()
            }.ToString());
            Assert.True(upload.IsSuccess());

            // this device got the create, then changed the species at 10:20 without sending it yet
            var project = new ProjectInfo(9002, "Merge conflict");
            Assert.True(await project.UpdateDatabaseWithHistoryEntries(new JArray(create), true));
            var local = new ProjectItem { ID = project.ID, SQLitePath = await FileManager.Instance().GetDatabasePath(project.ID) };
            FeatureItem feature = Features(local.SQLitePath).Single();
            // Locally the species becomes Oak while the height stays 8.
            feature.AttributeValues = new JObject { ["1"] = "Oak", ["2"] = 8d }.ToString(Formatting.None);
            feature.LastSessionGUID = "LocalSess001";
            feature.LastUserID = 101;
            feature.LastUtcDateTime = "2024-06-01 10:20:00";
            // The local history entry holds only the species answer, and it stays unsent.
            HistoryItem localChange = feature.CreateHistoryEntry(HistoryActions.Modify, new JObject { ["AttributeValues"] = Answers("Oak", null) }.ToString());
            Assert.True(local.InsertOrReplaceEntryToDB(feature, localChange));

            // the server's 10:10 change arrives: both changes hold, in their order (the local species is the later one)
            Assert.True(await project.UpdateDatabaseWithHistoryEntries(new JArray(serverChange)));
            feature = Features(local.SQLitePath).Single();
            Assert.Equal(("Oak", 20d), SpeciesAndHeight(feature));
            // The feature's last change stays the local one, by time and by session.
            Assert.Equal(("2024-06-01 10:20:00", "LocalSess001"), (feature.LastUtcDateTime, feature.LastSessionGUID));
            using (var conn = new SQLiteConnection(local.SQLitePath, SQLiteOpenFlags.ReadOnly))
                Assert.Equal(1, conn.ExecuteScalar<int>("SELECT Count(*) FROM History WHERE Sent = 0"));

            // a change of a feature this device does not have yet brings it from its full history
            var other = new ProjectInfo(9003, "Merge unknown feature");
            // Project 9003 has no feature, yet applying only the Modify yields Pine at 20, because
            // the Create is brought in from the uploaded history.
            Assert.True(await other.UpdateDatabaseWithHistoryEntries(new JArray(serverChange), true));
            Assert.Equal(("Pine", 20d), SpeciesAndHeight(Features(await FileManager.Instance().GetDatabasePath(other.ID)).Single()));
        }
    }
}
