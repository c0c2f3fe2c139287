/*
 * Feature actions, each on its own bit so they combine with bitwise OR; for example, VIEW_FEATURE
 * (1) | EDIT_FEATURE (2) gives 3.
 */
namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    enum FeatureAction
    {
        NONE = 0,
        VIEW_FEATURE = 1 << 0,
        EDIT_FEATURE = 1 << 1,
        DELETE_FEATURE = 1 << 2,
        ZOOMTO_FEATURE = 1 << 3,
        DIRECTIONSTO_FEATURE = 1 << 4,
        DISTANCETO_FEATURE = 1 << 5,
        SHARE_FEATURE = 1 << 6,
        RETAKE_POSITION = 1 << 7
    }
}
