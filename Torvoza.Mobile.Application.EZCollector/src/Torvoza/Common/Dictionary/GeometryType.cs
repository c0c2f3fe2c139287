/*
 * Geometry kinds Point (1), Line (2) and Polygon (3); Unknown is -999.
 */
namespace Torvoza.Common.Dictionary
{
    public enum GeometryType
    {
        Unknown = -999,
        None = 0,
        Point,
        Line,
        Polygon
    }
}
