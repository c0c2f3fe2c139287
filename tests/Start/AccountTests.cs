using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Start.Tests
{
    // The account's jobs: the login and what it refuses, the offline login, the forgotten password, and the sync of the
    // project and its forms from the project list.
    public class AccountTests
    {
        [Fact]
        public void TheLoginRefusesWhatItMustAndLogsInOfflineWithTheStoredAccountWhenTheServerIsDown()
        {
            using var phone = new Phone();
            // the server's minimal version above the app's
            ChangeOnServer(phone, "service.json", ("\"Minimal\": \"0.0.0.0\"", "\"Minimal\": \"99.0.0.0\""));
            phone.Start();
            phone.WaitFor("LoginView");
            // the login screen has the server's versions once it keeps the maintenance window it asks for next
            string preferences = Path.Combine(phone.Device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json");
            Phone.Until(() => File.ReadAllText(preferences).Contains("ServerMaintenanceStart"), "the login screen never asked the server for its versions");
            LoginScreenShows(phone, "Enter your email address.", "tap Log in");
            LoginScreenShows(phone, "Invalid email address.", "type entryUsername surveyor", "tap Log in");
            LoginScreenShows(phone, "This version of OnPOZ Collect is no longer supported.", "type entryUsername surveyor@example.com", "type entryPassword collect123", "tap Log in");
            phone.Do("intent: android.intent.action.VIEW market://details?id=com.torvoza.onpozcollect", "answer Download");
            phone.Stop();
            Assert.DoesNotContain("MainView", phone.Output);

            // the server's answers: an inactive client, a disabled user, a wrong password
            ChangeOnServer(phone, "service.json", ("\"Minimal\": \"99.0.0.0\"", "\"Minimal\": \"0.0.0.0\""));
            ChangeOnServer(phone, "accounts.json", ("\"ClientStatus\": 3", "\"ClientStatus\": 5"));
            phone.Start();
            phone.WaitFor("LoginView");
            LoginScreenShows(phone, "Your license has expired. Contact your administrator.", "type entryUsername surveyor@example.com", "type entryPassword collect123", "tap Log in");
            ChangeOnServer(phone, "accounts.json", ("\"ClientStatus\": 5", "\"ClientStatus\": 3"), ("\"RoleId\": 1", "\"RoleId\": 0"));
            LoginScreenShows(phone, "This user account has been deactivated.", "tap Log in");
            ChangeOnServer(phone, "accounts.json", ("\"RoleId\": 0", "\"RoleId\": 1"));
            LoginScreenShows(phone, "Invalid email or password.", "type entryPassword wrong", "tap Log in");

            // a login keeps the account; the user logs out and the server goes down: the stored account logs in offline
            phone.Do("Sync completed", "type entryPassword collect123", "tap Log in");
            phone.Do("Do you really want to log out?", "tap Log out");
            phone.Do("LoginView", "answer OK");
            phone.StopServer();
            LoginScreenShows(phone, "The server cannot be reached. Continue offline?", "type entryUsername surveyor@example.com", "type entryPassword collect123", "tap Log in");
            phone.Do("ProjectPage projectPage", "answer OK");
            phone.WaitFor("AutoSizeLabel: \"Sample survey\"");
            phone.Stop();
        }

        [Fact]
        public void ForgotPasswordSendsTheResetRequestOfTheEmailTyped()
        {
            using var phone = new Phone();
            phone.Start();
            phone.WaitFor("LoginView");
            phone.Do("\"Send a password reset email to surveyor@example.com?\" [OK] [Cancel]", "type entryUsername surveyor@example.com", "tap Forgot password?");
            phone.Do("\"An email with instructions to reset your password has been sent to surveyor@example.com.\"", "answer OK");
            phone.Do("> answer OK", "answer OK");
            string mail = Assert.Single(File.ReadAllLines(Path.Combine(phone.Uploads, "mail.jsonl")));
            Assert.Equal("surveyor@example.com", JsonDocument.Parse(mail).RootElement.GetProperty("To").GetString());
            phone.Stop();
        }

        [Fact]
        public void TheFirstSyncBringsTheProjectItsFormsMapAndGeoidAndASyncBringsAFormChangedOnTheServer()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            string client = Path.Combine(phone.Device, "data", "files", "Client.7");
            Assert.Contains("Name=\"Sample survey\"", File.ReadAllText(Path.Combine(client, "User.101", "Project.1", "Project.1.xml")));
            foreach (string form in new[] { "Tree", "Fence", "Field" })
                Assert.Single(Directory.GetFiles(Path.Combine(client, "FeatureClasses")), file => File.ReadAllText(file).Contains("Name=\"" + form + "\""));
            Assert.Equal(File.ReadAllBytes(Path.Combine(phone.ServerData, "maps", "Layer.1.mbtiles")), File.ReadAllBytes(Path.Combine(phone.Files, "Download", "Layer.1.mbtiles")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(phone.ServerData, "geoids", "Geoid.1.bin")), File.ReadAllBytes(Path.Combine(phone.Files, "Download", "Geoid.1.bin")));
            using (var database = phone.Database())
                Assert.Superset(new HashSet<string> { "Features", "History", "Info", "Positions", "Sessions" },
                    database.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToHashSet());

            // the Tree form changes on the server (a new version, its Species renamed); the user syncs from the project list
            ChangeOnServer(phone, Path.Combine("forms", "FeatureClass.11.xml"), ("Version=\"1.0\"", "Version=\"1.1\""), ("Name=\"Species\"", "Name=\"Tree type\""));
            phone.WaitFor("RoundButtonSvg buttonSync");
            phone.Do("> tap buttonSync", "tap buttonSync");
            phone.WaitFor("Sync completed");
            Assert.Contains("Name=\"Tree type\"", File.ReadAllText(Path.Combine(client, "FeatureClasses", "FeatureClass.11.xml")));
            phone.OpenProject();
            Assert.DoesNotContain("\"Species\"", phone.Do("AutoSizeLabel: \"Tree type\"", "tap Tree"));
            phone.Stop();
        }

        // The touches end in the message (a label or a dialog) on the login screen: no other page since the last wait.
        static void LoginScreenShows(Phone phone, string message, params string[] commands)
        {
            string seen = phone.Do(message, commands);
            Assert.DoesNotContain("MainView", seen);
            Assert.StartsWith("== NavigationPage > LoginView", seen.Substring(seen.LastIndexOf("\n== ") + 1));
        }

        // A file of the server's data changes; the server reads it as it starts again.
        static void ChangeOnServer(Phone phone, string file, params (string From, string To)[] changes)
        {
            string path = Path.Combine(phone.ServerData, file);
            string text = File.ReadAllText(path);
            foreach (var change in changes)
            {
                Assert.Contains(change.From, text);
                text = text.Replace(change.From, change.To);
            }
            File.WriteAllText(path, text);
            phone.StopServer();
            phone.StartServer();
        }
    }
}
