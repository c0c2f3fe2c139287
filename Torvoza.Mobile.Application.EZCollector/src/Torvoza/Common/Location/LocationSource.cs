/*
 * Location sources: Unknown is -999 and None is 0, then User (1) through Deviecs (6).
 */
namespace Torvoza.Common.Location
{
    public enum LocationSource
    {
        Unknown = -999,
        None = 0,
        User,
        GNSSInternal,
        GNSSExternal,
        Imported,
        POI,
        Deviecs
    }
}
