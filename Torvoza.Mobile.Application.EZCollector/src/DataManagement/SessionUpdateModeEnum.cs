/*
 * Four ways to update a session; RefreshOnly is zero, the default when unset.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum SessionUpdateModeEnum
    {
        RefreshOnly = 0,
        CreateNewIfNeededAndLock = 1,
        CreateNewIfNeededAndNoLock = 2,
        UpdateEndTime = 3
    }
}
