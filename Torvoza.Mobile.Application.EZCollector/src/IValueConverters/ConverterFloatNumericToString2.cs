using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a number to its text with 3 decimals (or the number of decimals given as parameter), and a typed text back to a number.
    /// </summary>
    public class ConverterFloatNumericToString2 : ConverterFloatNumericToString, IValueConverter
    {
        /// <summary>
        /// The `new` method takes effect through this type or IValueConverter. A call through a
        /// ConverterFloatNumericToString reference gets no 3-decimal default.
        /// </summary>
        public new object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return base.Convert(value, targetType, parameter ?? 3, culture);
        }
    }
}
