/*
 * Maps between an int key and its string value in a Dictionary<int, string> given as the converter
 * parameter, so a control can show the text while the bound property keeps the key. Convert
 * returns an empty string for an unknown key.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using System.Collections.Generic;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    /// <summary>
    /// A converter used to binding a dictionary (ex: GNSSDeviceConnectionTypeDictionary) to a control.
    /// </summary>
    public class ConverterIntKeyToValue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int Key = (int)value;
            var dictionary = (Dictionary<int, string>)parameter;

            if (dictionary.ContainsKey(Key))
                return dictionary[Key];
            else
                return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string Value = (string)value;
            var dictionary = (Dictionary<int, string>)parameter;
            // FirstOrDefault returns the first pair whose value matches, so duplicate values
            // resolve to whichever comes first in enumeration; with no match the default pair
            // gives key 0.
            return dictionary.FirstOrDefault(x => x.Value == Value).Key;
        }
    }
}
