/*
 * Frequency kinds Time (1) and Distance (2); Unknown is -999 and None is 0.
 */
namespace Torvoza.Common.Dictionary
{
    public enum AutoVertexFrequencyType
    {
        Unknown = -999,
        None = 0,
        Time,
        Distance
    }
}
