/*
 * Returns true when an int, float or double value equals the threshold given as the binding
 * parameter. Any other value type gives false.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
	public class ValueIsEqualsToThresholdConverter : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if(value is int)
            {
                int val = (int)value;
                int th = 0;
                // The parameter must be boxed as the same numeric type as the value, or be a
                // string. Otherwise the threshold silently stays 0; for example, an int value 0
                // with no parameter returns true.
                if (parameter is Int32)
                {
                    th = ((int)parameter);
                }
                else if (parameter is string && Int32.TryParse((string)parameter, out int thParsed))
                {
                    th = thParsed;
                }

                return val == th;
            }
            else if (value is float)
            {
                float val = (float)value;
                float th = 0;
                if (parameter is float)
                {
                    th = ((float)parameter);
                }
                else if (parameter is string && float.TryParse((string)parameter, out float thParsed))
                {
                    th = thParsed;
                }

                // This is an exact floating-point equality test with no tolerance.
                return val == th;
            }
            else if (value is double)
            {
                double val = (double)value;
                double th = 0;
                if (parameter is double)
                {
                    th = ((double)parameter);
                }
                else if (parameter is string && double.TryParse((string)parameter, out double thParsed))
                {
                    th = thParsed;
                }

                return val == th;
            }

            return false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
		#endregion
	}
}
