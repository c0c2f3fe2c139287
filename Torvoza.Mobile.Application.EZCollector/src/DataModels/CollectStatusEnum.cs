/*
 * Collection states; NOT_COLLECTED is zero, so an unset value reads as NOT_COLLECTED.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public enum CollectStatusEnum
    {
        NOT_COLLECTED = 0,
        COLLECTED_POINT = 1,
        COLLECTED_LINE = 2,
        COLLECTED_POLY = 3,
        COLLECTED_INCOMPLETE = 4
    }
}
