/*
 * Result of one receive: a status and bytes, which are read only when the status is eOK.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    interface IGNSSDataReceived
    {
        GNSSDataStatus Status { get; }
        byte[] Data { get; }
    }
}
