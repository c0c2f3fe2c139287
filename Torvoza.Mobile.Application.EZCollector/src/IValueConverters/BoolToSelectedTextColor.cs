/*
 * Binding converter that gives a blue text color for true. It gives Color.Default for false, null
 * or any non-bool value. It is one-way only, because ConvertBack throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
	public class BoolToSelectedTextColor : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value is bool)
            {
                bool bool_value = (bool)value;
                return bool_value ? Color.FromHex("#3388ff") : Color.Default;
            }

            return Color.Default;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
