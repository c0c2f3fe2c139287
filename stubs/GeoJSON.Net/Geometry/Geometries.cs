// Stands in for GeoJSON.Net's IGeometryObject, Point, LineString and Polygon, with their "coordinates" in the GeoJSON shapes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GeoJSON.Net.Converters;
using Newtonsoft.Json;

namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject
    {
        GeoJSONObjectType Type { get; }
    }

    public class Point : GeoJSONObject, IGeometryObject
    {
        [JsonConstructor]
        public Point(IPosition coordinates)
        {
            Coordinates = coordinates ?? throw new ArgumentNullException(nameof(coordinates));
        }

        public override GeoJSONObjectType Type => GeoJSONObjectType.Point;

        [JsonProperty("coordinates", Required = Required.Always)]
        [JsonConverter(typeof(PositionConverter))]
        public IPosition Coordinates { get; }
    }

    public class LineString : GeoJSONObject, IGeometryObject
    {
        [JsonConstructor]
        public LineString(IEnumerable<IPosition> coordinates)
        {
            if (coordinates == null)
            {
                throw new ArgumentNullException(nameof(coordinates));
            }
            Coordinates = new ReadOnlyCollection<IPosition>(coordinates.ToList());
            if (Coordinates.Count < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(coordinates), "A LineString needs at least two positions.");
            }
        }

        public override GeoJSONObjectType Type => GeoJSONObjectType.LineString;

        [JsonProperty("coordinates", Required = Required.Always)]
        [JsonConverter(typeof(PositionListConverter))]
        public ReadOnlyCollection<IPosition> Coordinates { get; }

        public bool IsClosed()
        {
            var first = Coordinates[0];
            var last = Coordinates[Coordinates.Count - 1];
            return first.Latitude == last.Latitude && first.Longitude == last.Longitude && first.Altitude == last.Altitude;
        }
    }

    public class Polygon : GeoJSONObject, IGeometryObject
    {
        [JsonConstructor]
        public Polygon(IEnumerable<LineString> coordinates)
        {
            if (coordinates == null)
            {
                throw new ArgumentNullException(nameof(coordinates));
            }
            Coordinates = new ReadOnlyCollection<LineString>(coordinates.ToList());
            if (Coordinates.Any(ring => !ring.IsClosed() || ring.Coordinates.Count < 4))
            {
                throw new ArgumentException("Each ring of a Polygon must be closed and hold at least four positions.", nameof(coordinates));
            }
        }

        public override GeoJSONObjectType Type => GeoJSONObjectType.Polygon;

        [JsonProperty("coordinates", Required = Required.Always)]
        [JsonConverter(typeof(RingListConverter))]
        public ReadOnlyCollection<LineString> Coordinates { get; }
    }
}
