/*
 * Averaging by Duration (1) or ValidPositions (2); None is 0 and Unknown is -999.
 */
namespace Torvoza.Common.Dictionary
{
    public enum PointAverageType
    {
        Unknown = -999,
        None = 0,
        Duration,
        ValidPositions
    }
}
