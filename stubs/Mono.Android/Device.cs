// Stand-in for the Android device: its storage lives under one device folder, and device.json there holds its settings.
using System;
using System.IO;
using System.Text.Json;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Empty in this stub; in Xamarin.Android this call refreshes the app's generated resource
        /// id values.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }

    /// <summary>The device folder and the settings read from its device.json (the paired Bluetooth devices, the receiver the location provider reads).</summary>
    public static class DeviceStandIn
    {
        static string s_Folder;

        /// <summary>Where the device's storage lives; setting it also points the app's LocalApplicationData there.</summary>
        public static string Folder
        {
            get
            {
                if (s_Folder == null)
                    Folder = System.Environment.GetEnvironmentVariable("ANDROID_DEVICE_FOLDER") ?? Path.Combine(Path.GetTempPath(), "android-device");
                return s_Folder;
            }
            set
            {
                s_Folder = Path.GetFullPath(value);
                Directory.CreateDirectory(s_Folder);
                string appData = Path.Combine(s_Folder, "data", "files");
                Directory.CreateDirectory(appData);
                System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
            }
        }

        public const string PackageName = "com.torvoza.onpozcollect";

        public static string ExternalStorage => Path.Combine(Folder, "storage", "emulated", "0");

        public static JsonElement Setting(string name)
        {
            string file = Path.Combine(Folder, "device.json");
            if (File.Exists(file))
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    if (document.RootElement.TryGetProperty(name, out JsonElement value))
                        return value.Clone();
                }
            }
            return default(JsonElement);
        }

        /// <summary>Splits a "host:port" setting.</summary>
        public static (string Host, int Port) Address(string value)
        {
            int colon = value.LastIndexOf(':');
            return (value.Substring(0, colon), int.Parse(value.Substring(colon + 1)));
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string BluetoothService = "bluetooth";

        /// <summary>The activities and services started, as a run can read them.</summary>
        public static System.Collections.Generic.List<Intent> Started { get; } = new System.Collections.Generic.List<Intent>();

        public Context ApplicationContext => App.Application.Context;

        public string PackageName => Runtime.DeviceStandIn.PackageName;

        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();

        public PM.ApplicationInfo ApplicationInfo { get; } = new PM.ApplicationInfo();

        public Res.AssetManager Assets { get; } = new Res.AssetManager();

        public Res.Resources Resources { get; } = new Res.Resources();

        public Java.IO.File[] GetExternalFilesDirs(string type)
        {
            string path = Path.Combine(Runtime.DeviceStandIn.ExternalStorage, "Android", "data", Runtime.DeviceStandIn.PackageName, "files");
            if (!string.IsNullOrEmpty(type))
                path = Path.Combine(path, type);
            Directory.CreateDirectory(path);
            return new[] { new Java.IO.File(path) };
        }

        /// <summary>
        /// Only the location, Bluetooth and notification services are given here, and any other
        /// name gives null, whereas Android returns its own manager for its other system services,
        /// such as connectivity.
        /// </summary>
        public virtual object GetSystemService(string name)
        {
            switch (name)
            {
                case LocationService:
                    return Locations.LocationManager.Instance;
                case BluetoothService:
                    return new Bluetooth.BluetoothManager();
                case NotificationService:
                    return new App.NotificationManager();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only records the intent in Started and launches nothing, unlike Android's StartActivity,
        /// which starts the named activity.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            lock (Started)
                Started.Add(intent);
        }

        /// <summary>Starts the service the intent names, as Android would: created once, then OnStartCommand.</summary>
        public ComponentName StartService(Intent intent)
        {
            StartActivity(intent);
            App.Service.Start(intent);
            return new ComponentName();
        }

        public bool StopService(Intent intent) => App.Service.Stop(intent);
    }

    public class ComponentName : Java.Lang.Object
    {
    }
}

namespace Android.App
{
    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();
    }
}

namespace Android.OS
{
    public static class Environment
    {
        public static readonly string DirectoryPictures = "Pictures";
        public static readonly string DirectoryDocuments = "Documents";
        public static readonly string DirectoryDownloads = "Download";
        public static readonly string DirectoryMovies = "Movies";

        /// <summary>
        /// Always false in this stub, whatever path is passed, whereas Android reports whether that
        /// storage volume is removable.
        /// </summary>
        public static bool InvokeIsExternalStorageRemovable(Java.IO.File path) => false;
    }
}
