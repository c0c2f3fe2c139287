/*
 * States a driver manager reports: connection life-cycle steps, plus error codes for setup and
 * connection failures. Values count up from zero in declaration order.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum GNSSDriverStatus : int
    {
        ceNone = 0,
        ceUnknown,
        ceNotImplemented,
        ceError_BadConnectionParameter,
        ceError_UnknownConnectionType,
        ceError_UnknownDriverType,
        ceError_UnableToCreateDriver,
        ceConnecting,
        ceError_UnableToConnect,
        ceConnected,
        ceReconnecting,
        ceDisconnectRequested,
        ceDisconnecting,
        ceDisconnected,
        ceDriverStopped,
    }
}
