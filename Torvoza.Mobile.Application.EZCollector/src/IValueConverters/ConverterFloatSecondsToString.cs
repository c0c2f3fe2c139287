using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a duration in seconds to a text in seconds, with the number of decimals given as parameter (int, 0 when missing).
    /// </summary>
	public class ConverterFloatSecondsToString : IValueConverter
	{
		#region IValueConverter implementation
		/// <summary>
		/// A null value gives empty text instead of " s".
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value == null)
            {
                return string.Empty;
            }

            // The invariant culture is used so that numeric text parses the same whatever the
            // device language.
            double seconds = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // Only a boxed int counts. A negative value or a string parameter such as "2" from
            // XAML gives 0 decimals.
            int decimals = parameter is int nbDecimals && nbDecimals >= 0 ? nbDecimals : 0;
            // For example, 12.5 with parameter 2 gives "12.50 s", using the binding culture's
            // decimal separator.
            return seconds.ToString("F" + decimals, culture) + " s";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
