using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Torvoza.Common.Library.geojson_vt_csharp.FeatureData;

namespace Torvoza.Common.Library.geojson_vt_csharp
{
    /// <summary>
    /// Vector tiles cut from the features of the selected project (geojson-vt), which the map asks tile by tile.
    /// The data layer only holds it (ProjectItem.VectorTilesForFeatures); the collect view model builds it and the map page reads its tiles.
    /// Each tile holds the features whose bounds meet the tile (plus a buffer), in tile coordinates (0..extent); geometries are not clipped,
    /// points closer than the tolerance (in tile pixels) are dropped.
    /// </summary>
    public class GeoJsonVT
    {
        /// <summary>
        /// Tile coordinates run 0..4096 across one tile.
        /// </summary>
        private const int EXTENT = 4096;
        /// <summary>
        /// The buffer is 64 of 4096 units (1/64 of a tile) on each side.
        /// </summary>
        private const int BUFFER = 64;

        private readonly TilesOptions m_Options;
        private readonly List<Feature> m_Features = new List<Feature>();

        public GeoJsonVT()
            : this(null, new TilesOptions())
        {
        }

        public GeoJsonVT(FeatureCollection features, TilesOptions options)
        {
            m_Options = options ?? new TilesOptions();
            if (features != null)
                m_Features.AddRange(features.Features);
        }

        public Tile GetTile(int z, long x, long y)
        {
            // A zoom outside 0..MaxZoom gives null; x and y are not range-checked.
            if (z < 0 || z > m_Options.MaxZoom)
                return null;

            // Tiles across the world at zoom z: zoom 3 gives 8.
            double z2 = Math.Pow(2, z);
            var tile = new Tile(z, x, y);
            // As tile fractions, the kept band is -0.015625 to 1.015625.
            double minT = -(double)BUFFER / EXTENT, maxT = 1 + (double)BUFFER / EXTENT;

            foreach (var feature in m_Features)
            {
                if (feature?.Geometry == null)
                    continue;

                var rings = new List<List<double[]>>();
                int type;
                switch (feature.Geometry)
                {
                    case Point point:
                        type = 1;
                        rings.Add(new List<double[]> { Project(point.Coordinates, z2, x, y) });
                        break;
                    case LineString line:
                        type = 2;
                        rings.Add(ProjectAll(line.Coordinates, z2, x, y));
                        break;
                    case Polygon polygon:
                        type = 3;
                        foreach (var ring in polygon.Coordinates)
                            rings.Add(ProjectAll(ring.Coordinates, z2, x, y));
                        break;
                    default:
                        // Other geometry types, multi-geometries among them, are left out of every
                        // tile.
                        continue;
                }

                // Keep the feature when its bounds meet the tile (with the buffer)
                double bMinX = double.MaxValue, bMinY = double.MaxValue, bMaxX = double.MinValue, bMaxY = double.MinValue;
                foreach (var ring in rings)
                    foreach (var p in ring)
                    {
                        bMinX = Math.Min(bMinX, p[0]); bMaxX = Math.Max(bMaxX, p[0]);
                        bMinY = Math.Min(bMinY, p[1]); bMaxY = Math.Max(bMaxY, p[1]);
                    }
                // A feature with no positions keeps the starting bounds (bMaxX is
                // double.MinValue), so it is dropped here.
                if (bMaxX < minT || bMinX > maxT || bMaxY < minT || bMinY > maxT)
                    continue;

                // Tags refers to the feature's own properties dictionary, so a change shows in
                // both.
                var simplified = new SimplifiedFeature
                {
                    Id = feature.Id,
                    Type = type,
                    Tags = feature.Properties,
                };
                foreach (var ring in rings)
                {
                    var points = new List<int[]>();
                    for (int i = 0; i < ring.Count; i++)
                    {
                        // Math.Round rounds halves to even; fraction 0.5 gives 2048.
                        var pt = new[] { (int)Math.Round(ring[i][0] * EXTENT), (int)Math.Round(ring[i][1] * EXTENT) };
                        // Points are never dropped, and in a line or ring the first and last
                        // points are always kept. The distance is in tile units, |dx| + |dy|: with
                        // tolerance 3, a point 1 right and 1 down of the last kept one (sum 2) is
                        // dropped. Tolerance 0 keeps every point.
                        if (points.Count > 0 && type != 1 && i < ring.Count - 1)
                        {
                            var last = points[points.Count - 1];
                            if (Math.Abs(last[0] - pt[0]) + Math.Abs(last[1] - pt[1]) < m_Options.Tolerance)
                                continue;
                        }
                        points.Add(pt);
                    }
                    simplified.Geometry.Add(points);
                }
                tile.Features.Add(simplified);
            }
            return tile;
        }

        private static List<double[]> ProjectAll(IEnumerable<IPosition> positions, double z2, long x, long y)
        {
            var list = new List<double[]>();
            foreach (var p in positions)
                list.Add(Project(p, z2, x, y));
            return list;
        }

        // Web Mercator, then the position inside tile (x, y) as a fraction of the tile (0..1)
        private static double[] Project(IPosition position, double z2, long x, long y)
        {
            // Longitude 0, latitude 0 gives (0.5, 0.5); at zoom 1 that is (0, 0) in tile (1, 1).
            double sin = Math.Sin(position.Latitude * Math.PI / 180);
            double mx = position.Longitude / 360 + 0.5;
            double my = 0.5 - 0.25 * Math.Log((1 + sin) / (1 - sin)) / Math.PI;
            // Latitudes beyond the Mercator limit (about 85.05°) are held at the top or bottom
            // edge; at ±90 the log is infinite and is clamped the same way.
            my = my < 0 ? 0 : my > 1 ? 1 : my;
            // Values outside 0..1 lie outside the tile.
            return new[] { mx * z2 - x, my * z2 - y };
        }
    }

    /// <summary>Options of the tiling (the zoom up to which tiles are given, and the simplification tolerance in tile pixels).</summary>
    public class TilesOptions
    {
        public int MaxZoom { get; set; } = 14;
        /// <summary>
        /// Points closer than this, in tile units, to the last kept point are dropped.
        /// </summary>
        public int Tolerance { get; set; } = 3;
    }

    /// <summary>One tile: its address and its features in tile coordinates.</summary>
    public class Tile
    {
        public Tile(int z, long x, long y)
        {
            Z = z;
            X = x;
            Y = y;
        }

        public int Z { get; }
        public long X { get; }
        public long Y { get; }
        /// <summary>
        /// Features in the order they were given to GeoJsonVT.
        /// </summary>
        public Collection<SimplifiedFeature> Features { get; } = new Collection<SimplifiedFeature>();
    }
}
