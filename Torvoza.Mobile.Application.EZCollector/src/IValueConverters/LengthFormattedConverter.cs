/*
 * Formats a length held in meters as text in the unit chosen by a MeasureUnitDefinition parameter,
 * through UnitFormatHelper.FormatLength; null gives empty text and converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Torvoza.Common.Project;
using Torvoza.Mobile.Include.Unit;
using Torvoza.Mobile.Application.EZCollector.Helpers;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts a length in meters to a text with its unit, in the measure unit given as parameter (MeasureUnitDefinition, meters when missing).
    /// </summary>
	public class LengthFormattedConverter : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value == null)
            {
                return string.Empty;
            }

            // The invariant culture means a text value must use '.' as its decimal separator, e.g.
            // "1.5" reads as 1.5 meters.
            double meters = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);

            // Meters stay the unit for a missing parameter, a parameter of another type, and any
            // MeasureUnitDefinition other than Imperial or USSurvey.
            Unit_Length unit = Unit_Length.ceLENGTH_METER;
            if (parameter is MeasureUnitDefinition measureUnit)
            {
                if (measureUnit == MeasureUnitDefinition.Imperial)
                {
                    unit = Unit_Length.ceLENGTH_FEET;
                }
                else if (measureUnit == MeasureUnitDefinition.USSurvey)
                {
                    unit = Unit_Length.ceLENGTH_US_SURVEY_FEET;
                }
            }

            return UnitFormatHelper.FormatLength(meters, unit);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
