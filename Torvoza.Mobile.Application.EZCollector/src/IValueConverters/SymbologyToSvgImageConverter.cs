/*
 * Renders a SymbologyDefinition as an image by generating SVG markup with SVGSymbolGenerator and
 * wrapping it in an SvgImageSource. Values of any other type fail the cast. The converter is
 * one-way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using FFImageLoading.Svg.Forms;
using Torvoza.Common.Dictionary;
using Torvoza.Common.SVG;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
	public class SymbologyToSvgImageConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			SymbologyDefinition symbol = (SymbologyDefinition)value;
			
			return SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(symbol));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
