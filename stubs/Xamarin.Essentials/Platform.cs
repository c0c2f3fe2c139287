// Stand-in for Xamarin.Essentials.Platform (Android): Init keeps the activity; permission results need no forwarding, as the stand-in permissions answer at once.
using System;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Android.App.Activity CurrentActivity { get; private set; }

        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            CurrentActivity = activity;
        }

        /// <summary>
        /// Empty here. Xamarin.Essentials completes pending permission requests from this call.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
