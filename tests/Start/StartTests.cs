using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Start.Tests
{
    // The program's start: the login screen, and the main view again without a login while the last one is less than 7 days old.
    public class StartTests
    {
        [Fact]
        public void TheAppStartsOnTheLoginScreenAndARestartWithinSevenDaysOfALoginOpensTheMainView()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.WaitFor("AutoSizeLabel: \"Sample survey\"");
            phone.Stop();

            phone.Start();
            // The second start goes straight to the project list with no login screen on the way.
            Assert.DoesNotContain("LoginView", phone.WaitFor("> ProjectPage projectPage"));
            phone.Stop();

            // the last login 8 days ago (the preference holds DateTime.ToBinary)
            string preferences = Path.Combine(phone.Device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json");
            // ToBinary of a local time sets the top bit and turns negative, hence the optional
            // minus sign.
            File.WriteAllText(preferences, Regex.Replace(File.ReadAllText(preferences), "\"DateOfLastLogin\": *(-?\\d+)",
                m => "\"DateOfLastLogin\": " + DateTime.FromBinary(long.Parse(m.Groups[1].Value)).AddDays(-8).ToBinary()));
            phone.Start();
            // 8 days is past the 7-day limit, so the login screen shows again.
            phone.WaitFor("== NavigationPage > LoginView");
            phone.Stop();
        }
    }
}
