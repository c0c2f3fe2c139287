using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Android.Runtime;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace App.Tests
{
    // The phone the app's data layer runs on: a fresh device folder, the web service stand-in started on a free loopback port
    // over a scratch copy of its sample data, and the LastServer preference pointing at it, all set before the app's
    // singletons (settings, file manager, web manager) are first used.
    public sealed class AppDevice : IDisposable
    {
        readonly Process m_Server;

        public string ServerUrl { get; }
        public string ServerData { get; }

        public AppDevice()
        {
            string run = Guid.NewGuid().ToString("N");
            DeviceStandIn.Folder = Path.Combine(Path.GetTempPath(), "app-tests-" + run);
            ServerData = Path.Combine(Path.GetTempPath(), "app-tests-server-" + run);
            string sample = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(ServerData, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            // The output handler completes this from the process's reader thread while the
            // constructor blocks on Wait below.
            var started = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            m_Server = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "WebService.dll")}\" 0 \"{ServerData}\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            // "Web service on http://127.0.0.1:<port>/Api/ with data folder ..."; the rest of its output is drained
            m_Server.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("Web service on ", StringComparison.Ordinal))
                    started.TrySetResult(e.Data.Substring("Web service on ".Length).Split(' ')[0]);
            };
            m_Server.Start();
            m_Server.BeginOutputReadLine();
            if (!started.Task.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("the web service stand-in did not start");
            ServerUrl = started.Task.Result;

            // This must be set before the app's settings singleton is first read, or it starts on
            // another server.
            Preferences.Set("LastServer", ServerUrl);

            // what the Android head registers for the app
            DependencyService.Register<VersionAndBuildInfo, VersionInfo>();
        }

        public void Dispose()
        {
            // The server is stopped first, so it no longer holds files in the data folder deleted
            // next.
            m_Server.Kill();
            m_Server.WaitForExit();
            Directory.Delete(ServerData, true);
            Directory.Delete(DeviceStandIn.Folder, true);
        }

        class VersionInfo : VersionAndBuildInfo
        {
            public string GetVersionNumber() => "2.1.0";
            public string GetBuildNumber() => "100";
            public string GetBuildDate() => "2024-01-01";
            public bool HaveBuildDate() => true;
        }
    }

    // The tests on the app's singletons (the ProjectionManager, which reading a project sets too, the settings, the file and web
    // managers, the GNSS manager) run one after the other, on this one device: the device folder is set once for them all.
    [CollectionDefinition("AppDevice")]
    public class AppDeviceCollection : ICollectionFixture<AppDevice>
    {
    }
}
