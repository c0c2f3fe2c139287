/*
 * Measure units: Unknown is -999 and None is 0, then Imperial 1, Metric 2 and USSurvey 3.
 */
namespace Torvoza.Common.Project
{
    public enum MeasureUnitDefinition
    {
        Unknown = -999,
        None = 0,
        Imperial,
        Metric,
        USSurvey
    }
}
