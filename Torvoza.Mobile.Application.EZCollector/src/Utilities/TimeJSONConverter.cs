/*
 * Json.NET converter for TimeSpan and nullable TimeSpan values: it writes them as hour, minute and
 * second text and parses that text back, and null passes through in both directions.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// Writes the value of a time attribute as "HH:mm:ss" (a text the attribute reads back with TimeSpan.TryParse).
    /// </summary>
    public class TimeJSONConverter : JsonConverter
    {
        /// <summary>
        /// This is a custom TimeSpan format where hh is the hours component (0–23), so whole days
        /// are not written; 1 day 2 h 5 min writes as "02:05:00".
        /// </summary>
        private const string TimeFormat = "hh\\:mm\\:ss";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteValue(((TimeSpan)value).ToString(TimeFormat, CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // Expects a string token; "02:05:00" parses back to 2 h 5 min.
            return TimeSpan.Parse((string)reader.Value, CultureInfo.InvariantCulture);
        }
    }
}
