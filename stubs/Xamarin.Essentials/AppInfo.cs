// Stand-in for Xamarin.Essentials.AppInfo: the installed OnPOZ Collect package; ShowSettingsUI records that the app's settings page was asked for.
using System;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string PackageName => Android.Runtime.DeviceStandIn.PackageName;

        public static string Name => "OnPOZ Collect";

        public static string VersionString => "1.0";

        public static Version Version => new Version(1, 0);

        public static string BuildString => "1";

        /// <summary>How many times the app opened its page in the system settings.</summary>
        public static int SettingsUIShown { get; private set; }

        public static void ShowSettingsUI()
        {
            SettingsUIShown++;
        }
    }
}
