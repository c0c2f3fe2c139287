/*
 * Base map choices; None is zero, so an unset value reads as None.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum BaseMapProvider
    {
        None = 0,
        GoogleHybrid = 1,
        GoogleRoads = 2,
        GoogleSatellite = 3,
        GoogleTerrain = 4,
        OSM = 5
    }
}
