/*
 * History action codes with explicit values, from Create (1) to WipeFeatures (5).
 */
namespace Torvoza.Common
{
    public enum HistoryActions
    {
        Create = 1,
        Modify = 2,
        Delete = 3,
        EZSurvPPUpdate = 4,
        WipeFeatures = 5
    }
}
