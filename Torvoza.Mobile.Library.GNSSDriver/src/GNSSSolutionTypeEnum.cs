/*
 * Kinds of position fix a solution can have, ranging from no fix to RTK.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum GNSSSolutionTypeEnum : int
    {
        ceNone = 0,
        ceUnknown,
        ceNoPositionFix,
        ceGNSS,
        ceDGNSS,
        ceRTKFixed,
        ceRTKFloat,
        ceOther
    }
}
