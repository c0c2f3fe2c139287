// Stand-in for Android's activities, services, intents, notifications and package information: lifecycles are called by the host stand-in, and nothing is shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, ReorderToFront = 0x20000, ClearTop = 0x4000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action) { Action = action; }

        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }

        /// <summary>
        /// Component holds the Type itself here, not a ComponentName as on Android.
        /// </summary>
        public Intent(Context context, Type type) { Component = type; }

        public string Action { get; }
        public Net.Uri Data { get; }
        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
    }

    public class ActivityNotFoundException : Exception
    {
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ApplicationInfoFlags { Debuggable = 2 }

    /// <summary>The installed app's flags: an installed release build, not debuggable.</summary>
    public class ApplicationInfo : Java.Lang.Object
    {
        public ApplicationInfoFlags Flags { get; internal set; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
        public long LongVersionCode => VersionCode;
    }

    /// <summary>The installed app's version: the entry assembly's version (major.minor.build as name, the revision as code).</summary>
    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Both arguments are ignored, so any package name gets the running program's version,
        /// where Android throws PackageManager.NameNotFoundException for a package that is not
        /// installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            Version version = (Assembly.GetEntryAssembly() ?? typeof(PackageManager).Assembly).GetName().Version ?? new Version(1, 0);
            return new PackageInfo { VersionName = version.ToString(3), VersionCode = Math.Max(version.Revision, 0) };
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's assets: the Assets folder beside the running program.</summary>
    public class AssetManager : Java.Lang.Object
    {
        static string Root => Path.Combine(AppContext.BaseDirectory, "Assets");

        public string[] List(string path)
        {
            string folder = Path.Combine(Root, path);
            return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).ToArray() : new string[0];
        }

        /// <summary>
        /// A missing file throws System.IO.FileNotFoundException here, not the Java exception
        /// Android raises.
        /// </summary>
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Root, fileName));
    }

    /// <summary>Looks an id up by its name in the app's Resource class, and a string by that name in the app's values/strings.xml (embedded in the same assembly).</summary>
    public class Resources : Java.Lang.Object
    {
        public string GetString(int id)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type strings = assembly.IsDynamic ? null : assembly.GetTypes().FirstOrDefault(t => t.Name == "String" && t.DeclaringType?.Name == "Resource" && t.GetFields().Any(f => Equals(f.GetValue(null), id)));
                string xml = strings == null ? null : assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("strings.xml"));
                if (xml == null)
                    continue;
                string name = strings.GetFields().First(f => Equals(f.GetValue(null), id)).Name;
                using (Stream stream = assembly.GetManifestResourceStream(xml))
                {
                    XElement value = XDocument.Load(stream).Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == name);
                    if (value != null)
                        return value.Value;
                }
            }
            throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { O = 26, P = 28, Q = 29, R = 30, S = 31 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API level 31 in this stub, where a device reports the level of its running
            /// system.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.S;
        }
    }

    public interface IBinder
    {
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string m_Text;

        Uri(string text) { m_Text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => m_Text;
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
    }

    public class Activity : Content.Context
    {
        public Views.Window Window { get; } = new Views.Window();

        public int Theme { get; private set; }

        public bool IsFinishing { get; private set; }

        public void SetTheme(int resId) { Theme = resId; }

        readonly Dictionary<int, Views.View> m_Views = new Dictionary<int, Views.View>();

        /// <summary>The view of that id in the activity's inflated layouts: created on the first look-up.</summary>
        public T FindViewById<T>(int id) where T : Views.View
        {
            if (!m_Views.TryGetValue(id, out Views.View view))
            {
                // Android gives null for an id not in the layout; here any id yields a new T,
                // built with the activity as its constructor argument, and later look-ups return
                // that same object.
                view = (Views.View)Activator.CreateInstance(typeof(T), this);
                m_Views[id] = view;
            }
            return (T)view;
        }

        protected virtual void OnCreate(OS.Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Content.Intent intent) { }
        public virtual void OnBackPressed() { Finish(); }
        public virtual bool OnOptionsItemSelected(Views.IMenuItem item) => false;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Runtime.GeneratedEnum] Content.PM.Permission[] grantResults) { }

        /// <summary>
        /// Only the flag is set and no lifecycle method runs, unlike Android, which goes on to
        /// pause, stop and destroy the activity.
        /// </summary>
        public void Finish() { IsFinishing = true; }

        // What the Android system calls, for the host stand-in.
        public void PerformCreate(OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformRestart() => OnRestart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
        public void PerformDestroy() => OnDestroy();
        public void PerformNewIntent(Content.Intent intent) => OnNewIntent(intent);
    }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Content.Context
    {
        static readonly Dictionary<Type, Service> s_Running = new Dictionary<Type, Service>();
        static int s_StartId;

        public Notification ForegroundNotification { get; private set; }

        public abstract OS.IBinder OnBind(Content.Intent intent);
        public virtual StartCommandResult OnStartCommand(Content.Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        public virtual void OnTaskRemoved(Content.Intent rootIntent) { }

        public void StartForeground(int id, Notification notification) { ForegroundNotification = notification; }

        /// <summary>The services running now, as a run can read them.</summary>
        public static IEnumerable<Service> Running
        {
            get { lock (s_Running) return s_Running.Values.ToList(); }
        }

        internal static void Start(Content.Intent intent)
        {
            Service service;
            lock (s_Running)
            {
                if (!s_Running.TryGetValue(intent.Component, out service))
                {
                    service = (Service)Activator.CreateInstance(intent.Component);
                    s_Running[intent.Component] = service;
                }
            }
            // No OnCreate runs before the first start as on Android, and the returned
            // StartCommandResult is ignored, so a sticky result has no effect.
            service.OnStartCommand(intent, 0, ++s_StartId);
        }

        internal static bool Stop(Content.Intent intent)
        {
            Service service;
            lock (s_Running)
            {
                if (!s_Running.TryGetValue(intent.Component, out service))
                    return false;
                s_Running.Remove(intent.Component);
            }
            service.OnDestroy();
            return true;
        }
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent : Java.Lang.Object
    {
        public Content.Intent Intent { get; private set; }

        /// <summary>
        /// The request code and flags are ignored and each call makes a new object, whereas Android
        /// may hand back a matching existing one.
        /// </summary>
        public static PendingIntent GetActivity(Content.Context context, int requestCode, Content.Intent intent, PendingIntentFlags flags) => new PendingIntent { Intent = intent };
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public int SmallIcon { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public bool Ongoing { get; internal set; }
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public static List<NotificationChannel> Channels { get; } = new List<NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // Each call appends, so a repeated id is listed twice; Android treats creating an
            // existing channel as at most an update of it.
            lock (Channels)
                Channels.Add(channel);
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionWirelessSettings = "android.settings.WIRELESS_SETTINGS";
    }
}

namespace Android.Webkit
{
    public class WebView
    {
        public static bool ContentsDebuggingEnabled { get; private set; }

        public static void SetWebContentsDebuggingEnabled(bool enabled) { ContentsDebuggingEnabled = enabled; }
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
    }
}
