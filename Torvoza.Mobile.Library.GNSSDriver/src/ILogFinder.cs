/*
 * Searches a buffer, of which only the first iValidBytesInBuffer bytes hold data, for a log.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    interface ILogFinder
    {
        FoundLogInfo FindLog(byte[] DataStream, int iValidBytesInBuffer);
    }
}
