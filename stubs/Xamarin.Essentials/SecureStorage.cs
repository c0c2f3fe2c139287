// Stand-in for Xamarin.Essentials.SecureStorage: the Android keystore-backed store kept as <device>/data/secure_storage.json (key to string, not encrypted: the device folder is the device).
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        /// <summary>The file that holds the secure storage.</summary>
        public static string FilePath => Path.Combine(DeviceFiles.DataFolder, "secure_storage.json");

        public static Task<string> GetAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            lock (DeviceFiles.Lock)
            {
                JsonObject values = DeviceFiles.Read(FilePath);
                string value = null;
                // Entries here need not be strings: any other JSON value, such as one a
                // hand-edited file holds, comes back as its JSON text, while the library only ever
                // returns the strings it stored.
                if (values.TryGetPropertyValue(key, out JsonNode node) && node is JsonValue stored)
                    value = stored.GetValueKind() == System.Text.Json.JsonValueKind.String ? stored.GetValue<string>() : stored.ToJsonString();
                return Task.FromResult(value);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            lock (DeviceFiles.Lock)
            {
                JsonObject values = DeviceFiles.Read(FilePath);
                values[key] = value;
                DeviceFiles.Write(FilePath, values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (DeviceFiles.Lock)
            {
                JsonObject values = DeviceFiles.Read(FilePath);
                if (!values.Remove(key))
                    return false;
                DeviceFiles.Write(FilePath, values);
                return true;
            }
        }

        public static void RemoveAll()
        {
            lock (DeviceFiles.Lock)
                DeviceFiles.Write(FilePath, new JsonObject());
        }
    }
}
