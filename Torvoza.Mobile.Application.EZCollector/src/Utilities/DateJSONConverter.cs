using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// Writes the value of a date attribute as "yyyy-MM-dd" (a text the attribute reads back, and which Json.NET does not turn into a DateTime).
    /// </summary>
    public class DateJSONConverter : JsonConverter
    {
        private const string DateFormat = "yyyy-MM-dd";

        public override bool CanConvert(Type objectType)
        {
            // DateTime? is included so that a null date is written as JSON null.
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // The time of day and the kind are dropped; only the day of the local value is
            // written.
            writer.WriteValue(((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // When the reader already turned the text into a Date token, only its day is kept.
            if (reader.TokenType == JsonToken.Date)
            {
                return ((DateTime)reader.Value).Date;
            }
            // Any other text must be exactly yyyy-MM-dd or ParseExact throws. A token that is
            // neither a string nor a date fails the cast.
            return DateTime.ParseExact((string)reader.Value, DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
