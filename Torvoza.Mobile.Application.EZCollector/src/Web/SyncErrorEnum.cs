/*
 * Sync error codes from 0 to 8; NONE is zero, so an unset value reads as no error.
 */
namespace Torvoza.Mobile.Application.EZCollector.Web
{
    public enum SyncErrorEnum
    {
        NONE = 0,
        NO_RESPONSE = 1,
        CANCELLED = 2,
        TIMED_OUT = 3,
        LOCAL_EXCEPTION = 4,
        NOWIFI = 5,
        SESSIONISOPEN = 6,
        OUTOFSTORAGE = 7,
        VERSION_ISSUE = 8
    }
}
