// Stand-in for Xamarin.Essentials.DeviceDisplay: a 1080 x 2400 phone screen at density 2.625 held in portrait; KeepScreenOn is kept for a run to read.
using System;

namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        /// <summary>
        /// Fixed until SetMainDisplayInfo, whereas Essentials reads the real screen metrics.
        /// </summary>
        static DisplayInfo s_MainDisplayInfo = new DisplayInfo(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);

        /// <summary>
        /// Only stored here, whereas Essentials sets or clears the Android window's keep-screen-on
        /// flag.
        /// </summary>
        public static bool KeepScreenOn { get; set; }

        public static DisplayInfo MainDisplayInfo => s_MainDisplayInfo;

        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;

        /// <summary>For a run: turns or changes the screen and raises MainDisplayInfoChanged.</summary>
        public static void SetMainDisplayInfo(DisplayInfo info)
        {
            s_MainDisplayInfo = info;
            // Raised on every call, even with unchanged info, whereas Essentials raises it only
            // when the metrics changed.
            MainDisplayInfoChanged?.Invoke(null, new DisplayInfoChangedEventArgs(info));
        }
    }

    public readonly struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation, float rate)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
            Rotation = rotation;
            RefreshRate = rate;
        }

        /// <summary>In pixels.</summary>
        public double Width { get; }

        /// <summary>In pixels.</summary>
        public double Height { get; }

        public double Density { get; }

        public DisplayOrientation Orientation { get; }

        public DisplayRotation Rotation { get; }

        public float RefreshRate { get; }

        public bool Equals(DisplayInfo other) =>
            Width == other.Width && Height == other.Height && Density == other.Density &&
            Orientation == other.Orientation && Rotation == other.Rotation && RefreshRate == other.RefreshRate;

        public override bool Equals(object obj) => obj is DisplayInfo && Equals((DisplayInfo)obj);

        public override int GetHashCode() => HashCode.Combine(Width, Height, Density, Orientation, Rotation, RefreshRate);

        public static bool operator ==(DisplayInfo left, DisplayInfo right) => left.Equals(right);

        public static bool operator !=(DisplayInfo left, DisplayInfo right) => !left.Equals(right);

        public override string ToString() =>
            $"Height: {Height}, Width: {Width}, Density: {Density}, Orientation: {Orientation}, Rotation: {Rotation}, RefreshRate: {RefreshRate}";
    }

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo)
        {
            DisplayInfo = displayInfo;
        }

        public DisplayInfo DisplayInfo { get; }
    }

    public enum DisplayOrientation
    {
        Unknown = 0,
        Portrait = 1,
        Landscape = 2
    }

    public enum DisplayRotation
    {
        Unknown = 0,
        Rotation0 = 1,
        Rotation90 = 2,
        Rotation180 = 3,
        Rotation270 = 4
    }
}
