using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a number to its text, with the number of decimals given as parameter (int), and a typed text back to a number.
    /// </summary>
	public class ConverterFloatNumericToString : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value == null)
            {
                return string.Empty;
            }

            double number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // A negative or non-int parameter falls back to the culture's default ToString. For
            // example, 2.5 with 3 decimals gives "2.500", or "2,500" in a comma culture.
            if (parameter is int decimals && decimals >= 0)
            {
                return number.ToString("F" + decimals, culture);
            }
            return number.ToString(culture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // The text may come with the separator of the phone's culture or with the invariant '.'
            string text = value as string;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // NumberStyles.Float allows no group separators, so in a comma culture "1.234"
                // fails the first parse and is read as 1.234 by the invariant one. A text that
                // neither culture parses falls through to the default below.
                if (double.TryParse(text, NumberStyles.Float, culture, out double result) ||
                    double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            // No number: an empty attribute, or 0 for a property that cannot hold none
            if (targetType == typeof(double))
            {
                return 0.0;
            }
            // A nullable double target gets null.
            return null;
		}
        #endregion
	}
}
