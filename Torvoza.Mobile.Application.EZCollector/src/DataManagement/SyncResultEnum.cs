/*
 * Sync outcome codes; NONE is zero, so an unset value reads as NONE.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum SyncResultEnum
    {
        NONE = 0,
        SUCCESS = 1,
        NO_SYNC_NECESSARY = 2,
        INCOMPLETE = 3,
        SYNCING = 4
    }
}
