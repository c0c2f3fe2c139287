/*
 * User filter choices; Any is zero, so an unset value reads as Any.
 */
namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public enum UserFilterEnum
    {
        Any = 0,
        Me = 1,
        Other = 2
    }
}
