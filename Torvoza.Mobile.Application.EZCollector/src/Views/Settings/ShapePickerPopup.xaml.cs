/*
 * Shows a grid of point-symbol previews, one per shape draw form, and lets the user pick one by
 * tapping. Tapping moves a highlight border to the frame of the chosen shape. On back navigation,
 * a "NewShape" message with that shape is sent if it differs from the one the page opened with.
 * The page is then popped, except on UWP.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Torvoza.Common.Dictionary;
using Torvoza.Common.SVG;
using FFImageLoading.Svg.Forms;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShapePickerPopup : ContentPageWithBackIntercept
    {
        /// <summary>
        /// Stays -1 when the initial shape is not among the generated previews, so any tapped shape
        /// counts as a change.
        /// </summary>
        private int _initialShapeIndex = -1;

        private SvgCachedImageIndexed _selectedShape;

        public ShapePickerPopup(ShapeDrawFormEnum currentShapeDrawForm)
        {
            InitializeComponent();

            BindingContext = this;

            ConstructShapesGrid(currentShapeDrawForm);

            EnableBackButtonOverride = true;

            if (EnableBackButtonOverride)
            {
                // The shape is sent only when one is selected and its index differs from the
                // initial one, so reopening and leaving unchanged sends nothing.
                CustomBackButtonAction = async () =>
                {
                    if (_selectedShape != null && _selectedShape.Index != _initialShapeIndex)
                    {
                        MessagingCenter.Send<ShapePickerPopup, ShapeDrawFormEnum>(this, "NewShape", (ShapeDrawFormEnum)_selectedShape.Index);
                    }

                    // No pop is done here on UWP.
                    if (Device.RuntimePlatform != Device.UWP)
                    {
                        await Navigation.PopAsync();
                    }
                };
            }
        }

        private void ConstructShapesGrid(ShapeDrawFormEnum InitialShapeDrawForm)
        {
            // Only the row count comes from shapeCount: a phone uses 3 columns and 5 rows, and
            // other idioms use 6 columns and ceil(15/6) = 3 rows.
            int shapeCount = 15;
            int columnCount = Device.Idiom == TargetIdiom.Phone ? 3 : 6;
            int rowCount = (int)Math.Ceiling((double)shapeCount / columnCount);
            for (int i = 0; i < rowCount; i++)
            {
                gridShapes.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            }
            for (int i = 0; i < columnCount; i++)
            {
                gridShapes.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            }

            int shapeIndex = 0;

            // Walks the enum values from Circle upward while their int value is below 17, giving
            // one preview per value.
            for (ShapeDrawFormEnum i = ShapeDrawFormEnum.Circle; (int)i < 17; i++)
            {
                // Fills the grid row by row: with 3 columns, shapeIndex 7 lands in row 2, column
                // 1.
                int column = shapeIndex % columnCount;
                int row = shapeIndex / columnCount;

                var shapeFrame = new Frame
                {
                    WidthRequest = 40,
                    HeightRequest = 40,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    BorderColor = Color.Transparent,
                    HasShadow = true
                };

                // Index holds the enum value itself, not the grid position, so it can be cast
                // straight back to ShapeDrawFormEnum.
                var shapeImage = new SvgCachedImageIndexed()
                {
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Index = (int)i                    
                };

                // The preview is a point symbol at scale 15 with a fully transparent fill.
                SymbologyDefinition symbology = new SymbologyDefinition(GeometryType.Point);
                symbology.Shape.DrawForm = i;
                symbology.Shape.Scale = 15;
                symbology.Fill.Opacity = 0f;
                symbology.Fill.HexColor = "#FFFFFF"; 

                // The shape the page opened with starts highlighted and its value is kept for the
                // change check on back.
                if (InitialShapeDrawForm == i)
                {
                    _selectedShape = shapeImage;

                    _initialShapeIndex = shapeImage.Index;

                    shapeFrame.BorderColor = Color.FromRgb(153, 153, 255);
                }

                shapeImage.Source = SvgImageSource.FromSvgString(
                    SVGSymbolGenerator.GenerateSVGContent(symbology, 0, 0, false, RGBCubeTypeEnum.None, null));

                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += ShapeTapGesture_Tapped;
                shapeImage.GestureRecognizers.Add(tapGestureRecognizer);

                shapeFrame.Content = shapeImage;
                gridShapes.Children.Add(shapeFrame, column, row);

                shapeIndex++;
            }
        }

        /// <summary>
        /// Relies on each image's Parent being the Frame it was placed in: the old frame's border
        /// is cleared before the tapped one is highlighted.
        /// </summary>
        private void ShapeTapGesture_Tapped(object sender, EventArgs e)
        {
            if (_selectedShape != null)
            {
                ((Frame)_selectedShape.Parent).BorderColor = Color.Transparent;
            }

            _selectedShape = (SvgCachedImageIndexed)sender;

            ((Frame)_selectedShape.Parent).BorderColor = Color.FromRgb(153, 153, 255);
        }
    }
}
