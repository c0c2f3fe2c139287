using System;
using System.Linq;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    /// <summary>
    /// Converter to ensure the culture is properly set.
    /// Doing a binding with the Text value cutlure while the culture is full of Unicode characters or with wrong separator brings unpredictable behavior.
    /// </summary>
    public class ConverterDoubleToCurrentCultureString : IValueConverter
    {
        /// <summary>
        /// The value must be a boxed double; anything else throws on the cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double BaseValue = (double)value;
            return BaseValue.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This approach allows to handle this situation.
            // 1) The Phone is set in culture A, where the separator is , (ex: france).
            // 2) The program is open, and set to culture B, which use the separator . (english).
            // 3) For instance, a project is open where the value Target_Accuracy = 12,3 (the ','  separator is used, but 'culture' is using the '.' as separator).
            // This approach ensures we are able to parse and convert the string in any situations.
            string Value = (string)value;

            // The binding culture is tried first, then invariant culture with ',' turned into '.'.
            // For example, "12,3" under an English culture fails the first parse and gives 12.3
            // from the second.
            if (double.TryParse(Value, System.Globalization.NumberStyles.Float, culture, out double Result))
            {
                return Result;
            }
            else if (double.TryParse(Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Result))
            {
                return Result;
            }

            // Text that neither parse accepts becomes 0.
            return 0.0;
        }
    }
}
