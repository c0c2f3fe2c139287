/*
 * Inverts a bool in both directions, so it also works for two-way bindings. A null or non-bool
 * value makes the unboxing cast throw.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
	public class NegateBooleanConverter : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            return !((bool)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !((bool)value);
		}
		#endregion
	}
}
