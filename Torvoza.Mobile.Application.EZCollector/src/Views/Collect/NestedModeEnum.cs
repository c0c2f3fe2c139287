/*
 * Three nesting modes; MAIN is zero, so an unset value reads as MAIN.
 */
namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    enum NestedModeEnum
    {
        MAIN = 0,
        NESTED = 1,
        PARENT = 2
    }
}
