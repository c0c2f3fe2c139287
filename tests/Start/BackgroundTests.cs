using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Start.Tests
{
    // The app in the background while it collects a line's GNSS vertices (one every 5 s for the sample Fence form), and back.
    public class BackgroundTests
    {
        [Fact]
        public void VerticesAreCollectedInTheBackgroundAndTheCollectPageGoesOnAfterResume()
        {
            using var phone = new Phone();
            phone.Start();
            phone.LogIn();
            phone.OpenProject();
            GnssTests.Loaded(phone);
            phone.Do("Position not collected", "tap Fence");
            // The label must read 2 before leaving; that 2 is the base of the range checked after
            // resume.
            phone.Do("\"Collecting...\\n2\"", "tap button_Collecting_Auto.png");

            // 20 s away: about 4 vertices more
            DateTime left = DateTime.UtcNow;
            phone.Do("(the app is in the background)", "home");
            Thread.Sleep(TimeSpan.FromSeconds(20));
            phone.Send("resume");
            DateTime back = DateTime.UtcNow;
            phone.WaitFor("> resume");
            phone.WaitFor("== NavigationPage > MainView [Projects | Collect | GNSS | Settings] > CollectPage collectPage \"Collect\"");
            int afterResume = Vertices(phone);
            // Twenty seconds at one vertex every 5 s is 4 more, so 2 + 4 = 6. The range allows one
            // fewer and two more for the time spent leaving and coming back.
            Assert.InRange(afterResume, 2 + 3, 2 + 6);

            // positions and vertices go on
            phone.WaitFor("js: updateUserPosition(");
            // Each Vertices call waits for the next label, so this loop ends only once the label
            // shows a count above afterResume.
            while (Vertices(phone) <= afterResume)
            {
            }

            // the saved line holds the vertices taken while away
            phone.Send("pick Material Wood", "tap Save");
            phone.WaitFor("js: removeFeatureToAddOrEdit(");
            phone.Stop();
            string location;
            using (var database = phone.Database())
                location = database.ExecuteScalar<string>("select Location from Features where FeatureClassID = 12");
            var times = JsonDocument.Parse(location).RootElement.GetProperty("Locations").EnumerateArray()
                .Select(l => DateTime.ParseExact(l.GetProperty("Time").GetString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).ToList();
            // Times are stored to the second, so from 3 to 5 of them, rather than exactly 4, fall
            // strictly between leaving and coming back.
            Assert.InRange(times.Count(t => t > left && t < back), 3, 5);
        }

        // The vertex count the collect button's label shows next ("Collecting..." and the count).
        static int Vertices(Phone phone)
        {
            phone.WaitFor("\"Collecting...\\n");
            return int.Parse(phone.WaitFor("\"").TrimEnd('"'));
        }
    }
}
