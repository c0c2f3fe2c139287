/*
 * Turns a UTC timestamp, stored as text or held as a DateTime, into local time shown as
 * "yyyy-MM-dd HH:mm:ss". The shared TryGetLocalDateTime also serves the date-only and time-only
 * converters, and any unreadable value displays as empty text.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a UTC date and time, as stored ("yyyy-MM-dd HH:mm:ss"), to the local date and time text.
    /// </summary>
	public class ConverterUTCStringToLocalDateTimeString : IValueConverter
	{
        internal const string UtcFormat = "yyyy-MM-dd HH:mm:ss";

		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (!TryGetLocalDateTime(value, out DateTime local))
            {
                return string.Empty;
            }
            return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion

        /// <summary>
        /// Reads a UTC date and time (stored text or DateTime) and gives it in local time.
        /// </summary>
        internal static bool TryGetLocalDateTime(object value, out DateTime local)
        {
            local = DateTime.MinValue;
            if (value is DateTime dateTime)
            {
                // SpecifyKind treats the DateTime as UTC whatever its Kind, so a Local or
                // Unspecified value is still shifted by the phone's offset.
                local = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc).ToLocalTime();
                return true;
            }

            string text = value as string;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // The exact stored format is tried first, then any invariant date text.
            // AdjustToUniversal keeps the parsed value in UTC, so a text carrying its own offset
            // is brought to UTC before the local shift.
            if (DateTime.TryParseExact(text, UtcFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime utc) ||
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc))
            {
                local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
                return true;
            }
            return false;
        }
	}
}
