// Stand-in for Xamarin.Essentials.Preferences: Android's SharedPreferences kept as <device>/data/shared_prefs/<name>.json (name: com.torvoza.onpozcollect.xamarinessentials unless a sharedName is given).
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Each shared name is one JSON object of key to value: strings as JSON strings, bools as true/false, ints and doubles as numbers,
    /// DateTimes as the number DateTime.ToBinary gives (as Essentials stores them; a round-trip date string is read too).
    /// A value of another kind than the one asked for is converted when it can be, else the default is returned.
    /// </summary>
    public static class Preferences
    {
        /// <summary>The file that holds the preferences of a shared name.</summary>
        public static string GetFilePath(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName))
                sharedName = Android.Runtime.DeviceStandIn.PackageName + ".xamarinessentials";
            return Path.Combine(DeviceFiles.DataFolder, "shared_prefs", sharedName + ".json");
        }

        public static bool ContainsKey(string key) => ContainsKey(key, null);

        public static bool ContainsKey(string key, string sharedName)
        {
            lock (DeviceFiles.Lock)
                return DeviceFiles.Read(GetFilePath(sharedName)).ContainsKey(key);
        }

        public static void Remove(string key) => Remove(key, null);

        public static void Remove(string key, string sharedName)
        {
            lock (DeviceFiles.Lock)
            {
                string path = GetFilePath(sharedName);
                JsonObject values = DeviceFiles.Read(path);
                if (values.Remove(key))
                    DeviceFiles.Write(path, values);
            }
        }

        public static void Clear() => Clear(null);

        public static void Clear(string sharedName)
        {
            lock (DeviceFiles.Lock)
                DeviceFiles.Write(GetFilePath(sharedName), new JsonObject());
        }

        public static string Get(string key, string defaultValue) => Get(key, defaultValue, null);
        public static bool Get(string key, bool defaultValue) => Get(key, defaultValue, null);
        public static int Get(string key, int defaultValue) => Get(key, defaultValue, null);
        public static double Get(string key, double defaultValue) => Get(key, defaultValue, null);
        public static DateTime Get(string key, DateTime defaultValue) => Get(key, defaultValue, null);

        public static void Set(string key, string value) => Set(key, value, null);
        public static void Set(string key, bool value) => Set(key, value, null);
        public static void Set(string key, int value) => Set(key, value, null);
        public static void Set(string key, double value) => Set(key, value, null);
        public static void Set(string key, DateTime value) => Set(key, value, null);

        public static string Get(string key, string defaultValue, string sharedName)
        {
            JsonValue value = Read(key, sharedName);
            if (value == null)
                return defaultValue;
            return value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
        }

        public static bool Get(string key, bool defaultValue, string sharedName)
        {
            JsonValue value = Read(key, sharedName);
            if (value == null)
                return defaultValue;
            switch (value.GetValueKind())
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.String:
                    return bool.TryParse(value.GetValue<string>(), out bool parsed) ? parsed : defaultValue;
                default:
                    return defaultValue;
            }
        }

        public static int Get(string key, int defaultValue, string sharedName)
        {
            JsonValue value = Read(key, sharedName);
            if (value == null)
                return defaultValue;
            if (value.GetValueKind() == JsonValueKind.Number && value.TryGetValue(out int number))
                return number;
            if (value.GetValueKind() == JsonValueKind.String && int.TryParse(value.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                return parsed;
            return defaultValue;
        }

        public static double Get(string key, double defaultValue, string sharedName)
        {
            JsonValue value = Read(key, sharedName);
            if (value == null)
                return defaultValue;
            if (value.GetValueKind() == JsonValueKind.Number)
                return value.GetValue<double>();
            if (value.GetValueKind() == JsonValueKind.String && double.TryParse(value.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                return parsed;
            return defaultValue;
        }

        public static DateTime Get(string key, DateTime defaultValue, string sharedName)
        {
            JsonValue value = Read(key, sharedName);
            if (value == null)
                return defaultValue;
            if (value.GetValueKind() == JsonValueKind.Number && value.TryGetValue(out long binary))
                return DateTime.FromBinary(binary);
            if (value.GetValueKind() == JsonValueKind.String && DateTime.TryParse(value.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
                return parsed;
            return defaultValue;
        }

        public static void Set(string key, string value, string sharedName)
        {
            // Essentials removes the key when a null string is set.
            if (value == null)
                Remove(key, sharedName);
            else
                Write(key, JsonValue.Create(value), sharedName);
        }

        public static void Set(string key, bool value, string sharedName) => Write(key, JsonValue.Create(value), sharedName);
        public static void Set(string key, int value, string sharedName) => Write(key, JsonValue.Create(value), sharedName);
        /// <summary>
        /// Stored as a JSON number here, while Essentials on Android stores a double as an
        /// invariant-culture string; the double getter above accepts both forms.
        /// </summary>
        public static void Set(string key, double value, string sharedName) => Write(key, JsonValue.Create(value), sharedName);
        public static void Set(string key, DateTime value, string sharedName) => Write(key, JsonValue.Create(value.ToBinary()), sharedName);

        static JsonValue Read(string key, string sharedName)
        {
            lock (DeviceFiles.Lock)
            {
                JsonObject values = DeviceFiles.Read(GetFilePath(sharedName));
                // A JSON null counts as no value.
                return values.TryGetPropertyValue(key, out JsonNode node) ? node as JsonValue : null;
            }
        }

        static void Write(string key, JsonNode value, string sharedName)
        {
            lock (DeviceFiles.Lock)
            {
                string path = GetFilePath(sharedName);
                JsonObject values = DeviceFiles.Read(path);
                values[key] = value;
                DeviceFiles.Write(path, values);
            }
        }
    }
}
