/*
 * Date filter choices; Any is zero, so an unset filter reads as Any.
 */
namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public enum DateFilterEnum
    {
        Any = 0,
        ThisYear = 1,
        ThisMonth = 2,
        LastWeek = 3,
        ThisWeek = 4,
        Yesterday = 5,
        Today = 6
    }
}
