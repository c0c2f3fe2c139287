using System.Collections.Generic;

namespace Torvoza.Common.Library.geojson_vt_csharp.FeatureData
{
    /// <summary>
    /// A feature of a tile: its type (1 point, 2 line, 3 polygon, as in Mapbox vector tiles), its rings of points in tile coordinates, and its properties.
    /// </summary>
    public class SimplifiedFeature
    {
        public string Id { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// One list per ring; each point is {x, y} in tile units, 0..4096 inside the tile.
        /// </summary>
        public List<List<int[]>> Geometry { get; } = new List<List<int[]>>();
        public IDictionary<string, object> Tags { get; set; }
    }
}
