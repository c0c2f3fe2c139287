/*
 * Offset levels from -2 to 2, mirrored around NoOffset at zero, with Negative names below and
 * Positive names above.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public enum DistanceOffsetStatusEnum
    {
        NegativeOffsetHigh = -2,
        NegativeOffsetLow = -1,
        NoOffset = 0,
        PositiveOffsetLow = 1,
        PositiveOffsetHigh = 2
    }
}
