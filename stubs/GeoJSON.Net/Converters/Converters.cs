// Stands in for GeoJSON.Net's converters: positions as [longitude, latitude(, altitude)] arrays, lines and rings as arrays of them, and geometries read by their "type".
using System;
using System.Collections.Generic;
using System.Linq;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Converters
{
    public class PositionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IPosition).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return ReadPosition(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            WritePosition(writer, (IPosition)value);
        }

        internal static IPosition ReadPosition(JToken token)
        {
            if (!(token is JArray array) || array.Count < 2)
            {
                throw new JsonSerializationException("A position must be an array of at least two numbers.");
            }
            double? altitude = array.Count > 2 && array[2].Type != JTokenType.Null ? array[2].Value<double>() : (double?)null;
            return new Position(array[1].Value<double>(), array[0].Value<double>(), altitude);
        }

        internal static void WritePosition(JsonWriter writer, IPosition position)
        {
            writer.WriteStartArray();
            writer.WriteValue(position.Longitude);
            writer.WriteValue(position.Latitude);
            if (position.Altitude.HasValue)
            {
                writer.WriteValue(position.Altitude.Value);
            }
            writer.WriteEndArray();
        }

        internal static List<IPosition> ReadPositions(JToken token)
        {
            if (!(token is JArray array))
            {
                throw new JsonSerializationException("A list of positions must be an array.");
            }
            return array.Select(ReadPosition).ToList();
        }

        internal static void WritePositions(JsonWriter writer, IEnumerable<IPosition> positions)
        {
            writer.WriteStartArray();
            foreach (var position in positions)
            {
                WritePosition(writer, position);
            }
            writer.WriteEndArray();
        }
    }

    public class PositionListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IEnumerable<IPosition>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return PositionConverter.ReadPositions(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            PositionConverter.WritePositions(writer, (IEnumerable<IPosition>)value);
        }
    }

    public class RingListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IEnumerable<LineString>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (!(JToken.Load(reader) is JArray rings))
            {
                throw new JsonSerializationException("The rings of a polygon must be an array.");
            }
            return rings.Select(ring => new LineString(PositionConverter.ReadPositions(ring))).ToList();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var ring in (IEnumerable<LineString>)value)
            {
                PositionConverter.WritePositions(writer, ring.Coordinates);
            }
            writer.WriteEndArray();
        }
    }

    public class GeometryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IGeometryObject).IsAssignableFrom(objectType);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            if (!(token is JObject geometry))
            {
                throw new JsonSerializationException("A geometry must be an object.");
            }
            var coordinates = geometry["coordinates"];
            switch ((string)geometry["type"])
            {
                case "Point":
                    return new Point(PositionConverter.ReadPosition(coordinates));
                case "LineString":
                    return new LineString(PositionConverter.ReadPositions(coordinates));
                case "Polygon":
                    return new Polygon(((JArray)coordinates).Select(ring => new LineString(PositionConverter.ReadPositions(ring))));
                // Only Point, LineString and Polygon are read in this stub, and any other type
                // throws. GeoJSON.Net's GeometryConverter also reads MultiPoint, MultiLineString,
                // MultiPolygon and GeometryCollection.
                default:
                    throw new JsonSerializationException($"Unsupported geometry type '{(string)geometry["type"]}'.");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
