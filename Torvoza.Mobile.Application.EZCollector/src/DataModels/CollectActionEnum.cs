/*
 * Collection actions; NONE is zero, so an unset value reads as NONE.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public enum CollectActionEnum
    {
        NONE = 0,
        COLLECTING_NEW = 1,
        COLLECTING_REPLACE = 2,
        COLLECTING_CONTINUOUS = 3,
        WAITING_FOR_TAP = 4,
        MOVING = 5
    }
}
