/*
 * Formats any integer-convertible value as a culture-formatted whole number and parses typed text
 * back to an int; null gives empty text, and text that does not parse gives null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a count (satellites, vertices) to its text, and back.
    /// </summary>
	public class ConverterIntegerNumericToString : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value == null)
            {
                return string.Empty;
            }

            // Convert rounds fractional input to even, so 2.5 shows as 2 and 3.5 as 4.
            return System.Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(culture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (int.TryParse(value as string, NumberStyles.Integer, culture, out int result))
            {
                return result;
            }
            return null;
		}
        #endregion
	}
}
