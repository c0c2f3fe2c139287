// Stand-in for Xamarin.Essentials.DeviceInfo, DevicePlatform, DeviceIdiom and DeviceType: an Android phone; device.json may name "Manufacturer", "Model", "DeviceName" and "AndroidVersion".
using System;
using System.Text.Json;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model => Setting("Model", "Pixel 6");

        public static string Manufacturer => Setting("Manufacturer", "Google");

        public static string Name => Setting("DeviceName", Model);

        public static string VersionString => Setting("AndroidVersion", "13");

        public static Version Version => ParseVersion(VersionString);

        public static DevicePlatform Platform => DevicePlatform.Android;

        /// <summary>
        /// Always Phone here, whereas Essentials reports Tablet for a large screen.
        /// </summary>
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;

        /// <summary>
        /// Always Physical here, whereas Essentials reports Virtual on an emulator.
        /// </summary>
        public static DeviceType DeviceType => DeviceType.Physical;

        static string Setting(string name, string defaultValue)
        {
            // Essentials reads model, maker and Android release from the platform's Build values;
            // here device.json decides: a string is used as is, a number by its text (13 gives
            // "13"), and anything else, absent included, gives the default.
            JsonElement value = Android.Runtime.DeviceStandIn.Setting(name);
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    return value.GetRawText();
                default:
                    return defaultValue;
            }
        }

        // As Essentials does: "13" reads as 13.0.
        static Version ParseVersion(string version)
        {
            if (Version.TryParse(version, out Version parsed))
                return parsed;
            if (int.TryParse(version, out int major))
                return new Version(major, 0);
            return new Version(0, 0);
        }
    }

    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string m_DevicePlatform;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform macOS { get; } = new DevicePlatform("macOS");
        public static DevicePlatform tvOS { get; } = new DevicePlatform("tvOS");
        public static DevicePlatform Tizen { get; } = new DevicePlatform("Tizen");
        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");
        public static DevicePlatform watchOS { get; } = new DevicePlatform("watchOS");
        public static DevicePlatform Unknown { get; } = new DevicePlatform("Unknown");

        DevicePlatform(string devicePlatform)
        {
            if (devicePlatform == null)
                throw new ArgumentNullException(nameof(devicePlatform));
            if (devicePlatform.Length == 0)
                throw new ArgumentException(nameof(devicePlatform));
            m_DevicePlatform = devicePlatform;
        }

        public static DevicePlatform Create(string devicePlatform) => new DevicePlatform(devicePlatform);

        public bool Equals(DevicePlatform other) => Equals(other.m_DevicePlatform);

        internal bool Equals(string other) => string.Equals(m_DevicePlatform, other, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DevicePlatform && Equals((DevicePlatform)obj);

        public override int GetHashCode() => m_DevicePlatform == null ? 0 : m_DevicePlatform.GetHashCode();

        public override string ToString() => m_DevicePlatform ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly struct DeviceIdiom : IEquatable<DeviceIdiom>
    {
        readonly string m_DeviceIdiom;

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");
        public static DeviceIdiom Desktop { get; } = new DeviceIdiom("Desktop");
        public static DeviceIdiom TV { get; } = new DeviceIdiom("TV");
        public static DeviceIdiom Watch { get; } = new DeviceIdiom("Watch");
        public static DeviceIdiom Unknown { get; } = new DeviceIdiom("Unknown");

        DeviceIdiom(string deviceIdiom)
        {
            if (deviceIdiom == null)
                throw new ArgumentNullException(nameof(deviceIdiom));
            if (deviceIdiom.Length == 0)
                throw new ArgumentException(nameof(deviceIdiom));
            m_DeviceIdiom = deviceIdiom;
        }

        public static DeviceIdiom Create(string deviceIdiom) => new DeviceIdiom(deviceIdiom);

        public bool Equals(DeviceIdiom other) => Equals(other.m_DeviceIdiom);

        internal bool Equals(string other) => string.Equals(m_DeviceIdiom, other, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DeviceIdiom && Equals((DeviceIdiom)obj);

        public override int GetHashCode() => m_DeviceIdiom == null ? 0 : m_DeviceIdiom.GetHashCode();

        public override string ToString() => m_DeviceIdiom ?? string.Empty;

        public static bool operator ==(DeviceIdiom left, DeviceIdiom right) => left.Equals(right);

        public static bool operator !=(DeviceIdiom left, DeviceIdiom right) => !left.Equals(right);
    }
}
