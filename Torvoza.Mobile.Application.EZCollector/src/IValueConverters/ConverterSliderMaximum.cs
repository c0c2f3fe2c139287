using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// The maximum of a slider whose minimum is 0: at least 1, since a slider refuses a maximum that is not above its minimum
    /// (the vertex slider is hidden while the feature has less than 2 vertices).
    /// </summary>
    public class ConverterSliderMaximum : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double maximum = value == null ? 0 : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // The maximum never drops below 1. For example, null, 0 or -3 give 1, and 5 gives 5.
            return Math.Max(maximum, 1.0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack returns the slider maximum as it is, so a clamped 1 goes back as 1, not
            // as the original 0.
            return value;
        }
    }
}
