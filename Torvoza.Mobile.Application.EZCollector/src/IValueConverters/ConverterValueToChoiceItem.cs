using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torvoza.Common.Dictionary;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts an attribute value to its item of the external choice list given as parameter, and an item back to its value.
    /// </summary>
    public class ConverterValueToChoiceItem : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            if (text == null || !(parameter is IEnumerable<ExternalChoiceItem> choices))
            {
                return null;
            }
            // The comparison is exact and case-sensitive, and the first item wins when values
            // repeat. No match, a non-string value or a missing list gives null, meaning no
            // selection.
            return choices.FirstOrDefault(x => x.Value == text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other object goes back as a null value.
            return (value as ExternalChoiceItem)?.Value;
        }
    }
}
