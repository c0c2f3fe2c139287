/*
 * Three header styles for a sliding panel; an unset value reads as NoHeader.
 */
namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public enum SlidingPanelHeaderEnum
    {
        NoHeader = 0,
        SlideIndicator = 1,
        Buttons = 2
    }
}
