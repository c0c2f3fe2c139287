// Stand-in for Xamarin.Essentials.Browser: nothing is shown; each address the app opens is kept in Browser.Opened for a run to read.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        static readonly List<Uri> s_Opened = new List<Uri>();

        /// <summary>The addresses opened so far, in order.</summary>
        public static IReadOnlyList<Uri> Opened
        {
            get { lock (s_Opened) return s_Opened.ToArray(); }
        }

        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri), BrowserLaunchMode.SystemPreferred);

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode) => OpenAsync(new Uri(uri), launchMode);

        public static Task OpenAsync(Uri uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            lock (s_Opened)
                s_Opened.Add(uri);
            return Task.CompletedTask;
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1
    }
}
