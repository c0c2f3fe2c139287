using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Start.Tests
{
    // The program's start as README gives it: the web service stand-in, then the host stand-in starting MainActivity
    // on a fresh device whose LastServer preference points at it; the user's touches go in on the host's input.
    public class StartTests
    {
        static string Built(string project, string dll)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
            return Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", dll);
        }

        static Process Start(string dll, string arguments, bool input = false)
        {
            return Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardOutput = true, RedirectStandardInput = input });
        }

        [Fact]
        public void TheHostShowsTheLoginScreenAndALoginTypedIntoItReachesTheProjectList()
        {
            string device = Path.Combine(Path.GetTempPath(), "start-tests-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(device, "server");
            CopyFolder(Built("WebService", "data"), data);
            Process server = Start(Built("WebService", "WebService.dll"), "0 \"" + data + "\"");
            Process host = null;
            try
            {
                string url = server.StandardOutput.ReadLine().Split(' ')[3];
                Directory.CreateDirectory(Path.Combine(device, "data", "shared_prefs"));
                File.WriteAllText(Path.Combine(device, "data", "shared_prefs", "com.torvoza.onpozcollect.xamarinessentials.json"), "{\"LastServer\": \"" + url + "\"}");

                host = Start(Built("AndroidHost", "AndroidHost.dll"), "\"" + device + "\"", true);
                var screen = new StringBuilder();
                var reader = new Thread(() =>
                {
                    string line;
                    while ((line = host.StandardOutput.ReadLine()) != null)
                        lock (screen)
                            screen.AppendLine(line);
                }) { IsBackground = true };
                reader.Start();

                WaitFor(screen, "== NavigationPage > LoginView");
                host.StandardInput.WriteLine("type entryUsername surveyor@example.com");
                host.StandardInput.WriteLine("type entryPassword collect123");
                host.StandardInput.WriteLine("tap Log in");
                WaitFor(screen, "> ProjectPage projectPage");
                WaitFor(screen, "AutoSizeLabel: \"Sample survey\"");
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(30000), "the host did not end when its input closed");
                reader.Join(5000);
                Assert.Equal(0, host.ExitCode);
                Assert.DoesNotContain("!! the app crashed", screen.ToString());
            }
            finally
            {
                if (host != null && !host.HasExited)
                    host.Kill();
                server.Kill();
                Directory.Delete(device, true);
            }
        }

        static void WaitFor(StringBuilder screen, string text)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                lock (screen)
                {
                    if (screen.ToString().Contains(text))
                        return;
                    if (DateTime.UtcNow > until)
                        throw new TimeoutException("the screen never showed " + text + ":\n" + screen);
                }
                Thread.Sleep(100);
            }
        }

        static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
