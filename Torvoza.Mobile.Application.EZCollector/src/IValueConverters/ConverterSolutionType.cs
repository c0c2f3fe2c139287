/*
 * Maps a position's solution type to a localized label; the type may come as the
 * LocationSolutionType enum or as its name. A null value, a non-text value or unparsable text
 * gives an empty text, while any parsed value without its own case gets the None label.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts the solution type of a position (LocationSolutionType, or its name) to its display text.
    /// </summary>
	public class ConverterSolutionType : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // Parsing text is case-sensitive, so "RTKFixed" matches but "rtkfixed" returns an
            // empty text instead of a label.
            LocationSolutionType solution;
            if (value is LocationSolutionType solutionType)
            {
                solution = solutionType;
            }
            else if (!(value is string text) || !Enum.TryParse(text, out solution))
            {
                return string.Empty;
            }

            switch (solution)
            {
                // Both kinds share the RT label, so the display cannot tell them apart.
                case LocationSolutionType.RT:
                case LocationSolutionType.Standalone:
                    return Language.Collecting_SolutionType_RT;
                case LocationSolutionType.RTKFloat:
                    return Language.Collecting_SolutionType_RTK_Float;
                case LocationSolutionType.RTKFixed:
                    return Language.Collecting_SolutionType_RTK_Fixed;
                case LocationSolutionType.PPPSR:
                    return Language.Collecting_SolutionType_PPPSR;
                case LocationSolutionType.PPFloat:
                    return Language.Collecting_SolutionType_PPFloat;
                case LocationSolutionType.PPFixed:
                    return Language.Collecting_SolutionType_PPFixed;
                // Also catches a numeric text like "42" that parses to an undefined value.
                default:
                    return Language.Collecting_SolutionType_None;
            }
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
