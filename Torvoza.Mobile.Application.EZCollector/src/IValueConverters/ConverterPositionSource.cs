/*
 * Maps a position source to its localized label from the Language resources. The source may come
 * as the LocationSource enum or as its name in text. Any other input gives an empty text, and
 * converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
    /// <summary>
    /// Converts the source of a position (LocationSource, or its name) to its display text.
    /// </summary>
	public class ConverterPositionSource : IValueConverter
	{
		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // Filled either by the type test or by Enum.TryParse on text; parsing is
            // case-sensitive, so "User" gets a label while "user" yields an empty text.
            LocationSource source;
            if (value is LocationSource locationSource)
            {
                source = locationSource;
            }
            else if (!(value is string text) || !Enum.TryParse(text, out source))
            {
                return string.Empty;
            }

            switch (source)
            {
                case LocationSource.None:
                    return Language.Collecting_Source_None;
                case LocationSource.User:
                    return Language.Collecting_Source_User;
                case LocationSource.GNSSInternal:
                    return Language.Collecting_Source_GNSSInternal;
                case LocationSource.GNSSExternal:
                    return Language.Collecting_Source_GNSSExternal;
                case LocationSource.Imported:
                    return Language.Collecting_Source_Imported;
                // Reached by values with no label here, such as a numeric text like "99" that
                // Enum.TryParse accepts though it is no defined member.
                default:
                    return string.Empty;
            }
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            throw new NotSupportedException();
		}
        #endregion
	}
}
