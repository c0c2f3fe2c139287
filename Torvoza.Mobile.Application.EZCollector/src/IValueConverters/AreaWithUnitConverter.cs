using System;
using System.Globalization;
using Xamarin.Forms;
using Torvoza.Common.Project;
using Torvoza.Mobile.Include.Unit;
using Torvoza.Mobile.Application.EZCollector.Helpers;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts an area in square meters to a text with its unit, in the area unit given as parameter (AreaUnitDefinition, square meters when missing).
    /// </summary>
	public class AreaWithUnitConverter : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value == null)
            {
                return string.Empty;
            }

            // A value that cannot be converted to double throws FormatException or
            // InvalidCastException rather than returning text.
            double squareMeters = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);

            // AreaUnitDefinition and Unit_Area share their values (SquareMeter = ceAREA_METER_2 ... SquareMile = ceAREA_MILES_2)
            Unit_Area unit = Unit_Area.ceAREA_METER_2;
            // None, lower values, or a parameter that is not an AreaUnitDefinition (a boxed int
            // included) all give square meters.
            if (parameter is AreaUnitDefinition areaUnit && areaUnit > AreaUnitDefinition.None)
            {
                unit = (Unit_Area)(int)areaUnit;
            }

            return UnitFormatHelper.FormatArea(squareMeters, unit);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
