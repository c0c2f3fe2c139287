using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a list of numbers to the list of their texts, with the number of decimals given as parameter (int).
    /// </summary>
    public class ConverterFloatNumericListToStringList : IValueConverter
    {
        private readonly ConverterFloatNumericToString m_NumberConverter = new ConverterFloatNumericToString();

        /// <summary>
        /// A value that is not enumerable, null included, gives an empty list rather than null.
        /// Each item uses the same decimals, and a null item becomes an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var texts = new List<string>();
            if (value is IEnumerable numbers)
            {
                foreach (object number in numbers)
                {
                    texts.Add((string)m_NumberConverter.Convert(number, typeof(string), parameter, culture));
                }
            }
            return texts;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
