/*
 * Edit actions while collecting; collectingNone is 3, so an unset value reads as
 * collectingAddPoint, not None.
 */
namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    enum CollectingEditAction
    {
        collectingAddPoint = 0,
        collectingReplacePoint = 1,
        collectingDeletePoint = 2,
        collectingNone = 3
    }
}
