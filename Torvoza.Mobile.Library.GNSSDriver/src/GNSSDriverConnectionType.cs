/*
 * Transport a driver uses. cePlayback jumps to 10, leaving values 5 to 9 unused.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum GNSSDriverConnectionType : int
    {
        ceNone = 0,
        ceInternalAPI,
        ceBluetooth,
        ceNetwork,
        ceSerial,
        cePlayback = 10,
    }
}
