using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Start.Tests
{
    // Sending the collected data to the server: after a login in the popup when the token has expired, before a logout,
    // and with the raw GNSS data of a post-processing receiver.
    public class SendTests
    {
        [Fact]
        public void WhenTheTokenHasExpiredTheSyncAsksForALoginAndThenSendsTheData()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            // The host is stopped first, so it is not writing secure storage while the token is
            // swapped.
            phone.Stop();
            // the server knows the tokens it issued (uploads/tokens.json, read when it starts): the phone keeps one it never issued
            string token = Regex.Match(File.ReadAllText(Path.Combine(phone.Uploads, "tokens.json")), "\"([^\"]+)\":").Groups[1].Value;
            string storage = Path.Combine(phone.Device, "data", "secure_storage.json");
            File.WriteAllText(storage, File.ReadAllText(storage).Replace(token, "expired"));

            phone.Start();
            phone.WaitFor("AutoSizeLabel: \"Sample survey\"");
            phone.OpenProject();
            string guid = phone.SaveTree("Pine");
            phone.Do("RoundButtonSvg buttonSync", "tap Projects");
            phone.Send("tap buttonSync");
            phone.WaitFor("-- popup LoginPopup popupLogin");
            // (the popup fills in the stored account in the background)
            phone.WaitFor("Label: \"surveyor@example.com\"");
            phone.WaitFor("Label: \"Your session has expired. Please log in again.\"");
            // Nothing is sent before the user logs in again in the popup.
            Assert.DoesNotContain(guid, Uploaded(phone, "history.jsonl"));

            phone.Send("type entryPassword collect123", "tap Log in");
            phone.WaitFor("AutoSizeLabel: \"Sync completed\"");
            Assert.Contains(guid, Uploaded(phone, "history.jsonl"));
            phone.Stop();
        }

        [Fact]
        public void LoggingOutSyncsFirstAndShowsTheLoginScreen()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            string guid = phone.SaveTree("Oak");
            string session = Session(phone, guid);
            // the save sends the feature with its session still open
            WaitForUpload(phone, "history.jsonl", guid);
            // The session has no line marked closed yet.
            Assert.DoesNotContain("\"SessionGUID\":\"" + session + "\"", Uploaded(phone, "sessions.jsonl").Split('\n').Where(line => line.Contains("\"Closed\":true")));

            phone.Do("> ProjectPage projectPage", "tap Projects");
            phone.Do("-- dialog Alert: \"OnPOZ Collect\" \"Do you really want to log out?\" [OK] [Cancel]", "tap Log out");
            phone.Do("== NavigationPage > LoginView", "answer OK");
            // The closed session may reach the server only after the login screen shows, so it is
            // polled for.
            WaitForUpload(phone, "sessions.jsonl", "{\"SessionGUID\":\"" + session + "\"", "\"Closed\":true");
            phone.Stop();
        }

        [Fact]
        public void TheRawDataOfAPostProcessingReceiverReachesTheServerWhenTheSessionIsClosedForTheSync()
        {
            // The receiver replays ublox.ubx instead of its default NMEA log.
            using var phone = new Phone("ublox.ubx");
            phone.Start();
            phone.LogIn();
            phone.Do("MainSettingsPage settingsPage", "tap Settings");
            phone.Do("AutoSizeLabel: \"RTK rover\"", "tap GNSS receiver");
            phone.Do("BTDeviceSelectorPage \"RTK rover\"", "tap RTK rover");
            phone.Do("AutoSizeLabel: \"With post-processing\"", "pick Receiver model UBloxM8 compatible");
            phone.Do("Switch: (on)", "tap Switch");
            phone.Send("tap Connect");
            // "PP" on the line after "Connected" shows the post-processing mode is on.
            phone.WaitFor("AutoSizeLabel: \"Connected\"\n  AutoSizeLabel: \"PP\"");
            phone.Send("back");
            phone.Do("AutoSizeLabel: \"Sample survey\"", "tap Projects");
            phone.OpenProject();
            string guid = phone.SaveTree("Maple");
            string session = Session(phone, guid);

            // the sync asks whether the collect is finished: yes closes the session, which writes its raw data, then sent
            WaitForUpload(phone, "history.jsonl", guid);
            phone.Do("RoundButtonSvg buttonSync", "tap Projects");
            phone.Do("Have you finished collecting with this receiver?", "tap buttonSync");
            phone.Do("AutoSizeLabel: \"Sync completed\"", "answer Yes");
            // the closed session's raw data is written in the background, so it may only go with the next sync
            string name = "Raw.1." + session + ".bin";
            Phone.Until(() => File.Exists(Path.Combine(phone.Files, "GNSSData", name)), "the session's raw data was never written");
            // buttonSync was already printed before the last match, so the screen is asked for
            // again to make it visible to the next wait.
            phone.Do("RoundButtonSvg buttonSync", "screen");
            phone.Do("SvgCachedImage: <button_Project_SyncCompleted.svg>", "tap buttonSync");
            byte[] raw = File.ReadAllBytes(Path.Combine(phone.Files, "GNSSData", name));
            // The server's copy must match the phone's file byte for byte.
            Assert.Equal(raw, File.ReadAllBytes(Path.Combine(phone.Uploads, "gnss", session, name)));
            // More than two pieces means the header occurs at least twice. Example:
            // "AAB5620215BBB5620215CC" splits into 3.
            Assert.True(Convert.ToHexString(raw).Split("B5620215").Length > 2, "the raw data holds no u-blox RXM-RAWX frames");
            phone.Stop();
        }

        // The GNSS session the feature was created in.
        static string Session(Phone phone, string guid)
        {
            using (var database = phone.Database())
                return database.ExecuteScalar<string>("SELECT CreatedSessionGUID FROM Features WHERE FeatureGUID = ?", guid);
        }

        static string Uploaded(Phone phone, string file)
        {
            string path = Path.Combine(phone.Uploads, file);
            // A missing file reads as empty text, so waits and DoesNotContain work before the
            // first upload.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        // Waits until a line of the server's upload file holds all the texts.
        static void WaitForUpload(Phone phone, string file, params string[] texts)
        {
            // All texts must be on the same line of the file.
            Phone.Until(() => Uploaded(phone, file).Split('\n').Any(line => texts.All(line.Contains)), "the server never got " + string.Join(" ", texts) + " in " + file);
        }
    }
}
