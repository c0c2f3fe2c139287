/*
 * Transfer status codes; SOME_UNSENT sits apart at 10, past the others at 0 to 2.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum LocalDataTransferStatusEnum
    {
        ALL_SENT = 0,
        REMOTE_ONLY = 1,
        LOCAL_ISSUES = 2,
        SOME_UNSENT = 10
    }
}
