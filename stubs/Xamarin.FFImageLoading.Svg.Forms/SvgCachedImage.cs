// Stands in for FFImageLoading.Svg.Forms.SvgCachedImage: a CachedImage for SVG sources with the string replacements applied to the SVG before drawing; nothing is drawn.
using System.Collections.Generic;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
        public static readonly BindableProperty ReplaceStringMapProperty = BindableProperty.Create(nameof(ReplaceStringMap), typeof(Dictionary<string, string>), typeof(SvgCachedImage),
            default(Dictionary<string, string>));

        public SvgCachedImage()
        {
        }

        // Replacements made in the SVG text before it is drawn (a key starting with "regex:" is a regular expression).
        public Dictionary<string, string> ReplaceStringMap
        {
            get { return (Dictionary<string, string>)GetValue(ReplaceStringMapProperty); }
            set { SetValue(ReplaceStringMapProperty, value); }
        }
    }
}
