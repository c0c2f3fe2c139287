/*
 * Defines the cell template for a list of FeatureItem rows: a horizontal row with a symbol image
 * and a text label. Both are bound by property name through the Community Toolkit Bind extension,
 * so each cell shows its row's SymbolSvgSource and Label. Sizes depend on the device idiom.
 */
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Xamarin.CommunityToolkit.Markup;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    class FeatureListCell : ViewCell
    {
        public FeatureListCell()
        {
            var featureStack = new StackLayout
            {
                HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 75: 50,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new SvgCachedImage
                    {
                        // Only phones get the 20-unit icon, while row height changes only on
                        // tablets, so other idioms get a 50-high row with a 30-unit icon.
                        WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20: 30,
                        HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20: 30,
                        VerticalOptions = LayoutOptions.CenterAndExpand
                    }.Bind(CachedImage.SourceProperty, nameof(FeatureItem.SymbolSvgSource)),
                    new AutoSizeLabel
                    {
                        PhoneFontSize = 14,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    }.Bind(Label.TextProperty, nameof(FeatureItem.Label), BindingMode.OneWay),
               }
            };

            View = featureStack;
        }
    }
}
