using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a UTC date and time, as stored ("yyyy-MM-dd HH:mm:ss"), to the local time text.
    /// </summary>
	public class ConverterUTCStringToLocalTimeString : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (!ConverterUTCStringToLocalDateTimeString.TryGetLocalDateTime(value, out DateTime local))
            {
                return string.Empty;
            }
            // The clock is 24-hour in the invariant culture. The date is dropped, so times on
            // different days can show the same text.
            return local.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
