using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a length in metres to its text in feet (3 decimals, or the number of decimals given as parameter), and a text in feet back to metres.
    /// </summary>
    public class ConverterFloatNumericMetersToFeetString2 : IValueConverter
    {
        private const double METERS_PER_FOOT = 0.3048;

        private readonly ConverterFloatNumericToString m_NumberConverter = new ConverterFloatNumericToString();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            // For example, 1 m gives 3.28084 ft, shown as "3.281" with 3 decimals.
            double feet = System.Convert.ToDouble(value, CultureInfo.InvariantCulture) / METERS_PER_FOOT;
            // 3 is used only when the parameter is null. A parameter that is not an int gets the
            // culture's default formatting.
            return m_NumberConverter.Convert(feet, targetType, parameter ?? 3, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object feet = m_NumberConverter.ConvertBack(value, targetType, parameter, culture);
            // Only a parsed number is scaled, so "10" ft gives 3.048 m. A null default passes
            // through as it is.
            if (feet is double number)
            {
                return number * METERS_PER_FOOT;
            }
            return feet;
        }
    }
}
