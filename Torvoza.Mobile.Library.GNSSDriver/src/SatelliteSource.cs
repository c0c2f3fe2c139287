namespace Torvoza.Mobile.Library.GNSSDriver
{
    /// <summary>
    /// Where a satellite entry came from: an NMEA sentence for a given system, or a decoded binary
    /// message. Zero means unknown.
    /// </summary>
    public enum SatelliteSource : int
    {
        Unknown = 0,
        NMEA_GPS = 1,
        NMEA_GALILEO = 2,
        NMEA_GLONASS = 3,
        NMEA_MixedGPS = 4,
        NMEA_BeiDou = 5,
        NMEA_QZSS = 6,
        DecodedBinary = 7,
    }
}
