/*
 * Four panel states numbered in order, from Collapsed (0) up to Expanded (3).
 */
namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public enum SlidingPanelStateEnum
    {
        Collapsed = 0,
        Intermediate1 = 1,
        Intermediate2 = 2,
        Expanded = 3
    }
}
