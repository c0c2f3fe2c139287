/*
 * Round SVG button that recolours its image by rewriting the SVG text through regex replacement
 * maps rather than by swapping images. It keeps two maps, one for the released look and one for
 * the pressed look. Pressing and releasing gesture recognizers switch which map the cached image
 * uses. A change of source, fill colour or enabled state rebuilds both maps.
 */
using System.Collections.Generic;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    /// <summary>
    /// Svg image control for pressed and released event
    /// </summary>
    public class RoundButtonSvg : ContentView
    {
        public static readonly BindableProperty SvgSourceProperty =
            BindableProperty.Create("SvgSource", typeof(SvgImageSource), typeof(RoundButtonSvg), null, BindingMode.OneWay, null, null, null, null, null);

        public SvgImageSource SvgSource
        {
            get { return (SvgImageSource)GetValue(SvgSourceProperty); }
            set { SetValue(SvgSourceProperty, value); }
        }

        public static readonly BindableProperty FillColorHexProperty =
            BindableProperty.Create("FillColorHex", typeof(string), typeof(RoundButtonSvg), null, BindingMode.OneWay, null, null, null, null, null);

        public string FillColorHex
        {
            get { return (string)GetValue(FillColorHexProperty); }
            set { SetValue(FillColorHexProperty, value); }
        }

        /// <summary>
        /// Sole content of the view; every visual change goes through its Source and
        /// ReplaceStringMap.
        /// </summary>
        SvgCachedImage MainImage = new SvgCachedImage();
        /// <summary>
        /// Both maps are filled by SetReplacement, which clears and refills them together.
        /// </summary>
        Dictionary<string, string> Pressed_Replacement = new Dictionary<string, string>();
        Dictionary<string, string> Released_Replacement = new Dictionary<string, string>();

        public RoundButtonSvg()
        {
            // This value differs from the null default, so the change handler runs here and builds
            // both maps before any source is set.
            FillColorHex = "#FFFFFF";

            Content = MainImage;

            PressedGestureRecognizer pressed = new PressedGestureRecognizer();
            pressed.Command = new Command(() =>
            {
                MainImage.ReplaceStringMap = Pressed_Replacement;
            });
            GestureRecognizers.Add(pressed);

            ReleasedGestureRecognizer released = new ReleasedGestureRecognizer();
            released.Command = new Command(() =>
            {
                MainImage.ReplaceStringMap = Released_Replacement;
            });
            GestureRecognizers.Add(released);
        }

        /// <summary>
        /// Both maps edit the element with id ezbutton. The released map sets its fill to
        /// FillColorHex and the pressed map sets it to #AAAAAA. Both set the stroke to #707070 when
        /// enabled and #CCCCCC when disabled.
        /// </summary>
        private void SetReplacement()
        {
            Released_Replacement.Clear();
            Pressed_Replacement.Clear();

            Released_Replacement.Add("regex:(?<=id=[\"']ezbutton[\"'] ) *fill=[\"'](.*?)[\"'] +stroke=[\"'](.*?)[\"']",    string.Format("fill='{0}' stroke='{1}'", FillColorHex, base.IsEnabled ? "#707070" : "#CCCCCC"));

            Pressed_Replacement.Add("regex:(?<=id=[\"']ezbutton[\"'] ) *fill=[\"'](.*?)[\"'] +stroke=[\"'](.*?)[\"']",     string.Format("fill='{0}' stroke='{1}'", "#AAAAAA", base.IsEnabled ? "#707070" : "#CCCCCC"));

            // Disable icon color
            Released_Replacement.Add("regex:(?<=<g id='MainImage' ) *style= *[\"']fill: *(.*?);?[\"']", string.Format("style='fill: {0};'", base.IsEnabled ? "#000000" : "#CCCCCC"));
            // The MainImage icon group gets a black fill when enabled and #CCCCCC when disabled in
            // both maps, so pressing leaves the icon colour unchanged.
            Pressed_Replacement.Add("regex:(?<=<g id='MainImage' ) *style= *[\"']fill: *(.*?);?[\"']", string.Format("style='fill: {0};'", base.IsEnabled ? "#000000" : "#CCCCCC"));
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

                 if (propertyName == SvgSourceProperty.PropertyName)
            {
                // A new source rebuilds both maps but does not reassign ReplaceStringMap.
                MainImage.Source = SvgSource;
                SetReplacement();
            }
            else if (propertyName == FillColorHexProperty.PropertyName)
            {
                // A fill change rebuilds the maps and shows the released look with the new fill.
                SetReplacement();
                MainImage.ReplaceStringMap = Released_Replacement;
            }
            else if (propertyName == IsEnabledProperty.PropertyName)
            {
                // The enabled state drives the stroke and icon colours, so the maps are rebuilt,
                // and the released map is the one left assigned.
                SetReplacement();
                MainImage.ReplaceStringMap = Pressed_Replacement;
                MainImage.ReplaceStringMap = Released_Replacement;
            }
        }
    }
}
