namespace Torvoza.Common.Session
{
    /// <summary>
    /// Type of device.
    /// Explicitly based on Xamarin.Forms.DeviceIdiom
    /// </summary>
    public enum CollectorDeviceIdiom
    {
        /// <summary>
        /// The implicit values are Unknown 0, Phone 1, Tablet 2, Desktop 3 and Last 4; Unknown is
        /// the default of an unset field.
        /// </summary>
        Unknown,
        /// <summary>
        /// Represents a mobile device, such as a phone.
        /// </summary>
        Phone,
        /// <summary>
        /// Represents a portable, multipurpose device, larger than a phone.
        /// </summary>
        Tablet,
        /// <summary>
        /// Represents a stationary, multipurpose device.
        /// </summary>
        Desktop,
        /// <summary>
        /// Represents other types of device.
        /// </summary>
        Last
    }
}
