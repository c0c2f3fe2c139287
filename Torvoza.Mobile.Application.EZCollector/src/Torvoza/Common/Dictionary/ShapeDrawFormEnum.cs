/*
 * Draw shapes numbered from Automatic (1) to PieSlice6Of6 (16), with None at 0 and Unknown at
 * -999. Inserting a member shifts every later value.
 */
namespace Torvoza.Common.Dictionary
{
    public enum ShapeDrawFormEnum
    {
        Unknown = -999,
        None = 0,
        Automatic,
        Circle,
        Cross,
        Square,
        Star,
        Triangle,
        Diamond,
        X,
        Pin1,
        Pin2,
        PieSlice1Of6,
        PieSlice2Of6,
        PieSlice3Of6,
        PieSlice4Of6,
        PieSlice5Of6,
        PieSlice6Of6
    }
}
