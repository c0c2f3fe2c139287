namespace Torvoza.Common.Session
{
    /// <summary>
    /// Environment of device 
    /// (operating system, or next generation OS).
    /// Explicitly based on Xamarin.Forms.DevicePlatform
    /// </summary>
    public enum CollectorDevicePlatform
    {
        /// <summary>
        /// The implicit values are Unknown 0, Android 1, iOS 2, UWP 3 and Last 4; an unset field
        /// reads as Unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Platform representing Android
        /// </summary>
        Android,
        /// <summary>
        /// Platform representing iOS
        /// </summary>
        iOS,
        /// <summary>
        /// Platform representing Windows UWP (Universal Windows Platform)
        /// </summary>
        UWP,
        /// <summary>
        /// Any platform not mentioned above.
        /// </summary>
        Last
    }
}
