/*
 * Three sync modes; SEND_ONLY is zero, so an unset value reads as SEND_ONLY.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum SyncModeEnum
    {
        SEND_ONLY = 0,
        SOFT = 1,
        HARD = 2
    }
}
