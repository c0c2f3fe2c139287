/*
 * Result codes for one receive or send on a data stream; eOK is zero.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    enum GNSSDataStatus : int
    {
        eOK = 0,
        eNoData,
        eNotConnected,
        eError
    }
}
