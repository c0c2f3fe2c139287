using Torvoza.Mobile.Application.EZCollector.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    /// <summary>
    /// A class that allows to convert a dictionary of int keys and string values to a list of strings (ex. for combobox).
    /// </summary>
    public class ConverterDictionaryIntStringToList : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The list keeps only the values, in the dictionary's enumeration order. A null value
            // throws NullReferenceException, and any other type throws InvalidCastException.
            return ((Dictionary<int, string>)value).Values.ToList<string>();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
