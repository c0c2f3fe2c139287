// Stands in for GeoJSON.Net's Feature and FeatureCollection: a geometry with its properties, and a list of them.
using System.Collections.Generic;
using GeoJSON.Net.Converters;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature
{
    public class Feature : GeoJSONObject
    {
        [JsonConstructor]
        public Feature(IGeometryObject geometry, IDictionary<string, object> properties = null, string id = null)
        {
            Geometry = geometry;
            Properties = properties ?? new Dictionary<string, object>();
            Id = id;
        }

        public override GeoJSONObjectType Type => GeoJSONObjectType.Feature;

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; }

        [JsonProperty("geometry", Required = Required.AllowNull)]
        [JsonConverter(typeof(GeometryConverter))]
        public IGeometryObject Geometry { get; }

        [JsonProperty("properties", Required = Required.AllowNull)]
        public IDictionary<string, object> Properties { get; }
    }

    public class FeatureCollection : GeoJSONObject
    {
        public FeatureCollection() : this(new List<Feature>())
        {
        }

        [JsonConstructor]
        public FeatureCollection(List<Feature> features)
        {
            // A null list gives an empty one in this stub, where GeoJSON.Net's FeatureCollection
            // throws ArgumentNullException.
            Features = features ?? new List<Feature>();
        }

        public override GeoJSONObjectType Type => GeoJSONObjectType.FeatureCollection;

        [JsonProperty("features", Required = Required.Always)]
        public List<Feature> Features { get; }
    }
}
