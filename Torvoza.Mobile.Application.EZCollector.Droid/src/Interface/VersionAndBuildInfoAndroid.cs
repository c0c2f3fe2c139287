/*
 * Reports the app's version name and version code from the Android package info, which is read
 * once at construction. It also gives a build date taken from the last write time of the executing
 * assembly's file.
 */
using Android.Content;
using System.IO;
using System.Reflection;
using Torvoza.Mobile.Application.EZCollector.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.VersionAndBuildInfoAndroid))]

namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    public class VersionAndBuildInfoAndroid : VersionAndBuildInfo
    {
        private readonly Android.Content.PM.PackageInfo _appInfo;

        public VersionAndBuildInfoAndroid()
        {
            var context = Android.App.Application.Context;
            // Read once and reused by both version getters. Flags 0 asks for no extra package
            // data.
            _appInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
        }

        public bool HaveBuildDate()
        {
            // Compares the file's year with a fixed cutoff; a file time at or before it counts as
            // having no build date.
            var dt = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
            return (dt.Year > 2020);
        }

        public string GetBuildDate()
        {
            // Formatted with the current culture's short date pattern.
            return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToShortDateString();
        }

        public string GetBuildNumber()
        {
            // LongVersionCode exists from API 28 (P), and older devices fall back to the int
            // VersionCode. Both give the same digits when the high part of the long code is zero.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
            {
                return _appInfo.LongVersionCode.ToString();
            }
            else
            {
                return _appInfo.VersionCode.ToString();
            }
        }

        public string GetVersionNumber()
        {
            return _appInfo.VersionName;
        }
    }
}
