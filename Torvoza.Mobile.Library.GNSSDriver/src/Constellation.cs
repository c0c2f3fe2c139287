/*
 * Numbers the satellite systems a satellite can belong to, with zero meaning unknown.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum Constellation : int
    {
        Unknown = 0,
        GPS = 1,
        GLONASS = 2,
        Galileo = 3,
        BEIDOU = 4,
        SBAS = 5,
        QZSS = 6,
    }
}
