using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Start.Tests
{
    // The program as README starts it: the web service stand-in on a scratch copy of its sample data, the GNSS receiver stand-in,
    // a fresh device folder whose LastServer preference and device settings point at both, and the host stand-in running
    // MainActivity with the user's commands on its input and the screens it prints read back.
    public sealed class Phone : IDisposable
    {
        readonly List<Process> m_Processes = new List<Process>();
        readonly StringBuilder m_Output = new StringBuilder();
        Process m_Host;
        Process m_Server;
        int m_Read;

        public string Device { get; }
        public string ServerData { get; }
        public string ServerUrl { get; private set; }
        public int ReceiverPort { get; private set; }

        // The receiver replays its default NMEA log, or the log named (a file beside the receiver stand-in, e.g. ublox.ubx).
        public Phone(string receiverLog = null)
        {
            // Each Phone gets its own folder under the temp path, so tests running side by side
            // share no device, server data or preferences.
            Device = Path.Combine(Path.GetTempPath(), "start-tests-" + Guid.NewGuid().ToString("N"));
            ServerData = Path.Combine(Device, "server");
            CopyFolder(Built("WebService", "data"), ServerData);
            // Port 0 is passed at the first start; StartServer later reuses the port read from
            // ServerUrl, so the LastServer preference stays valid.
            m_Server = Launch(Built("WebService", "WebService.dll"), "0 \"" + ServerData + "\"");
            // The URL is the fourth space-separated word of the server's ready line.
            ServerUrl = FirstLine(m_Server).Split(' ')[3];
            string log = receiverLog == null ? "" : " \"" + Built("GnssReceiver", receiverLog) + "\"";
            // The port is the second piece of the receiver's ready line split at ':' and ','. No
            // such character may come before the host and port.
            ReceiverPort = int.Parse(FirstLine(Launch(Built("GnssReceiver", "GnssReceiver.dll"), "0" + log)).Split(':', ',')[1]);

            Directory.CreateDirectory(Path.Combine(Device, "data", "shared_prefs"));
            File.WriteAllText(Path.Combine(Device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json"), "{\"LastServer\": \"" + ServerUrl + "\"}");
            // The paired Bluetooth device and the location receiver both point at the receiver's
            // port.
            File.WriteAllText(Path.Combine(Device, "device.json"), "{\"Bluetooth\": [{\"Name\": \"RTK rover\", \"Address\": \"00:11:22:33:44:55\", \"Receiver\": \"127.0.0.1:" + ReceiverPort
                + "\"}], \"LocationReceiver\": \"127.0.0.1:" + ReceiverPort + "\"}");
        }

        // The app's files on the phone's external storage (the project's SQLite file, photos, raw GNSS, downloads).
        public string Files => Path.Combine(Device, "storage", "emulated", "0", "Android", "data", "com.torvoza.onpozcollect", "files");

        // The project's SQLite file on the phone, opened read-only.
        public SQLite.SQLiteConnection Database(int projectId = 1) => new SQLite.SQLiteConnection(
            Directory.GetFiles(Files, "Project." + projectId + ".sqlite", SearchOption.AllDirectories).Single(), SQLite.SQLiteOpenFlags.ReadOnly);

        // What reached the server.
        public string Uploads => Path.Combine(ServerData, "uploads");

        // All the host has printed.
        public string Output
        {
            get
            {
                lock (m_Output)
                    return m_Output.ToString();
            }
        }

        // The app starts (again) on this device.
        public void Start()
        {
            m_Host = Launch(Built("AndroidHost", "AndroidHost.dll"), "\"" + Device + "\"", true);
            // Waits after a restart only look at what the new host prints, while Output still
            // holds everything since the first start.
            lock (m_Output)
                m_Read = m_Output.Length;
            // The thread keeps the process it was started for, so a later Start's m_Host never
            // gets two readers.
            Process host = m_Host;
            new Thread(() =>
            {
                string line;
                while ((line = host.StandardOutput.ReadLine()) != null)
                {
                    lock (m_Output)
                        m_Output.AppendLine(line);
                }
            }) { IsBackground = true }.Start();
        }

        public void Send(params string[] commands)
        {
            foreach (string command in commands)
                m_Host.StandardInput.WriteLine(command);
            m_Host.StandardInput.Flush();
        }

        // Waits until the host prints the text after what the last wait found; returns what it printed up to it.
        public string WaitFor(string text, int seconds = 60)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (m_Output)
                {
                    string output = m_Output.ToString();
                    // Ordinal search from m_Read, so text printed once can be waited for only
                    // once.
                    int found = output.IndexOf(text, m_Read, StringComparison.Ordinal);
                    if (found >= 0)
                    {
                        // Example: with m_Read 10, a match at 20 and a 3-character text, this
                        // returns characters 10 to 22, and m_Read becomes 23.
                        string seen = output.Substring(m_Read, found + text.Length - m_Read);
                        m_Read = found + text.Length;
                        return seen;
                    }
                    // A crash ends the wait at once instead of after the full timeout.
                    if (DateTime.UtcNow > until || output.Contains("!! the app crashed"))
                        throw new TimeoutException("the host never showed " + text + " after:\n" + output.Substring(m_Read));
                }
                // The sleep is outside the lock, so the reader thread can append meanwhile.
                Thread.Sleep(100);
            }
        }

        // Waits until done holds, failing with what it waits for after that many seconds.
        public static void Until(Func<bool> done, string what, int seconds = 30)
        {
            // done is checked before each pause, and the assert fails only once the deadline has
            // passed without it.
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(200))
                Assert.True(DateTime.UtcNow < until, what);
        }

        // The barcode image beside the scanner stand-in (a Code 128 of TREE-0001), for the host's scan.
        public static string Barcode => Path.Combine(Root, "stubs", "ZXing.Net.Mobile", "barcode.png");

        // Sends the commands and waits for the text.
        public string Do(string text, params string[] commands)
        {
            Send(commands);
            return WaitFor(text);
        }

        // The user leaves: the input closes, the host ends the activity and exits without a crash.
        public void Stop()
        {
            // Closing the input is what tells the host to end the activity and exit.
            m_Host.StandardInput.Close();
            Assert.True(m_Host.WaitForExit(30000), "the host did not end when its input closed");
            m_Host.WaitForExit();
            Assert.Equal(0, m_Host.ExitCode);
            Assert.DoesNotContain("!! the app crashed", Output);
        }

        // The sample account logs in on the login screen; the project list shows once the first sync is done.
        public void LogIn()
        {
            WaitFor("LoginView");
            Do("Sync completed", "type entryUsername surveyor@example.com", "type entryPassword collect123", "tap Log in");
        }

        // The sample project opens on the Collect tab, its forms in the ribbon.
        public void OpenProject()
        {
            Do("CollectPage collectPage", "tap Sample survey");
            WaitFor("AutoSizeLabel: \"Tree\"");
        }

        // A tree of that species is collected and saved with the other answers given, with no NFC tag written; its GUID.
        public string SaveTree(string species, params string[] answers)
        {
            Do("\"Averaging...\"", "tap Tree");
            Do("\"Collected\"", answers.Prepend("pick Species " + species).Append("tap Switch").ToArray());
            string saved = Do("js: removeFeatureToAddOrEdit(", "tap Save");
            WaitFor("ListView FeatureListView");
            // The text returned up to removeFeatureToAddOrEdit also holds the deleteFeature("…")
            // call, which carries the new feature's GUID.
            return Regex.Match(saved, "deleteFeature\\(\"([^\"]+)\"\\)").Groups[1].Value;
        }

        // The web service goes down: the phone gets no answer.
        public void StopServer()
        {
            // Kill(true) also ends the server's child processes, so nothing keeps answering on its
            // port.
            m_Server.Kill(true);
            m_Server.WaitForExit();
        }

        // The web service comes up again on its port; it reads its data folder anew (accounts, settings, projects and forms are read once, at its start).
        public void StartServer()
        {
            m_Server = Launch(Built("WebService", "WebService.dll"), new Uri(ServerUrl).Port + " \"" + ServerData + "\"");
            // Returns only once the ready line is printed, so the next request finds the server
            // up.
            FirstLine(m_Server);
        }

        public void Dispose()
        {
            // Every process is ended and waited for before the folder is deleted, since a running
            // process may still hold files in it.
            foreach (Process process in m_Processes.Where(p => !p.HasExited))
                process.Kill(true);
            foreach (Process process in m_Processes)
                process.WaitForExit();
            Directory.Delete(Device, true);
        }

        Process Launch(string dll, string arguments, bool input = false)
        {
            // Only the host gets redirected input; every process's output is redirected and must
            // be read, or it can block.
            Process process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardOutput = true, RedirectStandardInput = input });
            m_Processes.Add(process);
            return process;
        }

        // The line a stand-in prints when it is ready (its address); the rest of its output is drained.
        static string FirstLine(Process process)
        {
            string line = process.StandardOutput.ReadLine();
            // The rest of the output is drained without waiting, so a full pipe never stalls the
            // process.
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return line;
        }

        /// <summary>
        /// Five levels up from the test build folder, for example tests/Start/bin/Debug/net10.0/
        /// leads to the repository root.
        /// </summary>
        static string Root => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <summary>
        /// Uses the same configuration folder as the tests (Debug in bin/Debug/net10.0), so the
        /// other programs must be built with it for net10.0.
        /// </summary>
        static string Built(string project, string file) => Path.Combine(Root, "stubs", project, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", file);

        static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Copy fails on an existing file, so the target folder must be new.
                File.Copy(file, target);
            }
        }
    }
}
