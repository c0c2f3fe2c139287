// Stand-in for Android's app-private storage behind Preferences and SecureStorage: JSON files under the device folder.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Xamarin.Essentials
{
    /// <summary>Reads and writes one JSON object file under the device folder; every call goes to the file, so a run may edit it between calls.</summary>
    static class DeviceFiles
    {
        internal static readonly object Lock = new object();

        static readonly JsonSerializerOptions s_WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>The app's private data folder, /data/data/&lt;package&gt; on a phone.</summary>
        internal static string DataFolder => Path.Combine(Android.Runtime.DeviceStandIn.Folder, "data");

        internal static JsonObject Read(string path)
        {
            if (!File.Exists(path))
                return new JsonObject();
            string text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
                return new JsonObject();
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }

        internal static void Write(string path, JsonObject values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, values.ToJsonString(s_WriteOptions));
            File.Move(temp, path, true);
        }
    }
}
