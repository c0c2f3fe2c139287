/*
 * A SQLite-net row keyed by FeatureGUID that stores a GeoJSON geometry string, empty by default.
 */
using SQLite;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class FeatureGUIDAndGeometry
    {
        [PrimaryKey]
        public string FeatureGUID { get; set; }
        public string GeoJsonGeometry { get; set; } = "";
    }
}
