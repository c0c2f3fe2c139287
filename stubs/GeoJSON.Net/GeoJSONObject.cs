// Stands in for GeoJSON.Net's GeoJSONObjectType and GeoJSONObject: the "type" member every GeoJSON object carries.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GeoJSON.Net
{
    public enum GeoJSONObjectType
    {
        Point,
        MultiPoint,
        LineString,
        MultiLineString,
        Polygon,
        MultiPolygon,
        GeometryCollection,
        Feature,
        FeatureCollection
    }

    public abstract class GeoJSONObject
    {
        [JsonProperty(PropertyName = "type", Required = Required.Always, Order = -10)]
        [JsonConverter(typeof(StringEnumConverter))]
        public abstract GeoJSONObjectType Type { get; }
    }
}
