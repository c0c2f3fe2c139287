/*
 * Builds the geometry-collection control row for the collect page and wires each label and button,
 * by property path, to the page's binding context, which supplies text, colours, visibility,
 * on-state, progress and commands. AddGeometryEntry takes a forNested flag that chooses the main-
 * or nested-feature property paths, which buttons are created and which container receives the
 * row. GetSymbolAsPngBytes renders a symbology definition to PNG bytes by generating SVG text and
 * drawing it with SkiaSharp. Two event handlers set a height value on the current feature view
 * when the nested form switch toggles, and forward scan-button clicks to SelectNFCTagOrBarcode.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Torvoza.Common.Dictionary;
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using ZXNet = ZXing.Net.Mobile.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage,
        IJavaSriptCommand,
        ICollectorNavigation,
        ICollectorAlertMessage,
        ICollectorActionSheet
    {
        /// <summary>
        /// Each call creates and appends a new grid, so calling it twice for the same forNested
        /// value adds two rows. With forNested the GNSS-continuous and delete buttons are left out
        /// and most paths point at the nested-feature status object.
        /// </summary>
        private void AddGeometryEntry(bool forNested = false)
        {
            // height also sets the width of the three fixed columns, so each button column is 50
            // units wide.
            int height = 50;
            int width = 50;    
            Grid gridContainer = new Grid();
            // Column 0 stretches for the status text and offset button; columns 1 to 3 hold the
            // round buttons in a single 50-unit row.
            gridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(height) });
            gridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(height) });
            gridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(height) });
            gridContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
            gridContainer.ColumnSpacing = Device.Idiom == TargetIdiom.Tablet ? 5 : 15;


            StackLayout layoutStatusMessages = new StackLayout { Orientation = StackOrientation.Vertical };
            AutoSizeLabel statusLabel = new AutoSizeLabel
            {
                FontFamily = "Arial",
                PhoneFontSize = 16,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            if (forNested)
            {
                // These paths are read from the binding context itself, not from the
                // CollectingStatus objects named by prefixBinding.
                statusLabel.SetBinding(Label.TextProperty, "CollectNestedStatusMessage");
                statusLabel.SetBinding(Label.TextColorProperty, "NestedGeometryValidTextColor");
            }
            else
            {
                statusLabel.SetBinding(Label.TextProperty, "CollectStatusMessage");
                statusLabel.SetBinding(Label.TextColorProperty, "GeometryValidTextColor");
            }


            layoutStatusMessages.Children.Add(statusLabel);


            // The trailing dot makes appended names into nested paths, e.g.
            // "CollectingStatusMainFeature.HasOffset".
            string prefixBinding = forNested ? "CollectingStatusNestedFeature." : "CollectingStatusMainFeature.";
            RoundSwitchButton buttonOffset = new RoundSwitchButton { WidthRequest = width, HeightRequest = width, SwitchWithTap = false };
            buttonOffset.SourceOff = ImageSource.FromFile("button_Collecting_Offset.png");
            buttonOffset.SourceOn = ImageSource.FromFile("button_Collecting_Offset_On.png");
            // TwoWay lets a change of the button's IsOn state be written back to HasOffset on the
            // status object.
            buttonOffset.SetBinding(RoundSwitchButton.IsOnProperty, prefixBinding + "HasOffset", BindingMode.TwoWay);
            buttonOffset.SetBinding(RoundSwitchButton.IsVisibleProperty, prefixBinding + "CanShowOffset");


            // The command path has no prefix, so main and nested rows bind the same
            // CommandAddOffset from the binding context.
            buttonOffset.SetBinding(RoundButton.TappedCommandProperty, "CommandAddOffset");
            layoutStatusMessages.Children.Add(buttonOffset);
            // The status label and offset button are stacked vertically in the stretching column
            // 0.
            gridContainer.Children.Add(layoutStatusMessages, 0, 0);

            if (!forNested)
            {
                RoundCollectButton gnssButton = new RoundCollectButton { WidthRequest = width, HeightRequest = height };
                gnssButton.Source = ImageSource.FromFile("button_Collecting_Auto.png");
                gnssButton.SourceOn = ImageSource.FromFile("button_Collecting_Auto_On.png");
                gnssButton.SetBinding(RoundCollectButton.IsOnProperty, prefixBinding + "IsCollectingGNSSContinuous", BindingMode.TwoWay);
                gnssButton.SetBinding(RoundCollectButton.IsVisibleProperty, prefixBinding + "CanCollectContinuous");
                gnssButton.SetBinding(RoundCollectButton.IsInAlarmProperty, prefixBinding + "HasAlarmWhileCollectingGNSSContinuous");
                gnssButton.SetBinding(RoundCollectButton.NoGNSSProperty, prefixBinding + "NoGNSSWhileCollectingGNSSContinuous");
                gnssButton.SetBinding(RoundCollectButton.ProgressProperty, prefixBinding + "CollectProgress");
                // Progress-ring visibility follows the same IsCollectingGNSSContinuous flag as
                // IsOn, so the ring is shown while continuous collection is on.
                gnssButton.SetBinding(RoundCollectButton.IsProgressVisibleProperty, prefixBinding + "IsCollectingGNSSContinuous", BindingMode.TwoWay);
                gnssButton.SetBinding(RoundButton.TappedCommandProperty, "CommandStartGNSSAuto");
                // The GNSS, delete and edit buttons all go into column 1; which one is seen
                // depends on their bound visibility flags, and if several are visible they occupy
                // the same cell.
                gridContainer.Children.Add(gnssButton, 1, 0);

                RoundButton deleteButton = new RoundButton { WidthRequest = width, HeightRequest = height, BorderColor = Color.FromHex("#707070") };
                deleteButton.Source = ImageSource.FromFile("button_Collecting_Delete_Point.png");
                deleteButton.SetBinding(RoundButton.IsVisibleProperty, prefixBinding + "CanDeletePoint");
                deleteButton.SetBinding(RoundButton.TappedCommandProperty, "CommandDeletePoint");
                gridContainer.Children.Add(deleteButton, 1, 0);
            }

            RoundButton editButton = new RoundButton { WidthRequest = width, HeightRequest = height, BorderColor = Color.FromHex("#707070") };
            editButton.Source = ImageSource.FromFile("button_Collecting_Edit_Coordinates.png");
            editButton.SetBinding(RoundButton.IsVisibleProperty, prefixBinding + "CanEditCoordinatesForPoint");
            editButton.SetBinding(RoundButton.TappedCommandProperty, "CommandEditCoordinates");
            gridContainer.Children.Add(editButton, 1, 0);


            RoundCollectButton pointButton = new RoundCollectButton { WidthRequest = width, HeightRequest = height };
            pointButton.Source = ImageSource.FromFile("button_Collecting_Manual.png");
            pointButton.SourceOn = ImageSource.FromFile("button_Collecting_Manual_On.png");
            pointButton.SetBinding(RoundCollectButton.IsOnProperty, prefixBinding + "IsCollectingGNSSPoint", BindingMode.TwoWay);
            pointButton.SetBinding(RoundCollectButton.IsVisibleProperty, prefixBinding + "CanCollectNewGNSS");
            pointButton.SetBinding(RoundCollectButton.IsInAlarmProperty, prefixBinding + "HasAlarmWhileCollectingGNSSPoint");
            pointButton.SetBinding(RoundCollectButton.NoGNSSProperty, prefixBinding + "NoGNSSWhileCollectingGNSSPoint");
            // Point, recapture and continuous buttons all bind the same CollectProgress value of
            // their status object.
            pointButton.SetBinding(RoundCollectButton.ProgressProperty, prefixBinding + "CollectProgress");
            // Ring visibility is bound to a flag on the binding context, not to the prefixed
            // status object, with a separate flag for each row.
            if (forNested)
            {
                pointButton.SetBinding(RoundCollectButton.IsProgressVisibleProperty, "CollectRingNestedIsVisible", BindingMode.TwoWay);
            }
            else
            {
                pointButton.SetBinding(RoundCollectButton.IsProgressVisibleProperty, "CollectProgressIsVisible", BindingMode.TwoWay);
            }
            pointButton.SetBinding(RoundCollectButton.TappedCommandProperty, "CommandStartNewGNSSPoint");
            gridContainer.Children.Add(pointButton, 2, 0);

            // Recapture shares column 2 and the IsCollectingGNSSPoint state with pointButton;
            // CanCollectNewGNSS versus CanRecollectGNSS picks which of the two is visible.
            RoundCollectButton recaptureButton = new RoundCollectButton { WidthRequest = width, HeightRequest = height};
            recaptureButton.Source = ImageSource.FromFile("button_Collecting_Recapture_Point.png");
            recaptureButton.SourceOn = ImageSource.FromFile("button_Collecting_Recapture_Point_On.png");
            recaptureButton.SetBinding(RoundCollectButton.IsOnProperty, prefixBinding + "IsCollectingGNSSPoint", BindingMode.TwoWay);
            recaptureButton.SetBinding(RoundCollectButton.IsVisibleProperty, prefixBinding + "CanRecollectGNSS");
            recaptureButton.SetBinding(RoundCollectButton.IsInAlarmProperty, prefixBinding + "HasAlarmWhileCollectingGNSSPoint");
            recaptureButton.SetBinding(RoundCollectButton.NoGNSSProperty, prefixBinding + "NoGNSSWhileCollectingGNSSPoint");            
            recaptureButton.SetBinding(RoundCollectButton.ProgressProperty, prefixBinding + "CollectProgress");
            
            if (forNested)
            {
                recaptureButton.SetBinding(RoundCollectButton.IsProgressVisibleProperty, "CollectRingNestedIsVisible", BindingMode.TwoWay);
            }
            else
            {
                recaptureButton.SetBinding(RoundCollectButton.IsProgressVisibleProperty, "CollectProgressIsVisible", BindingMode.TwoWay);
            }

            recaptureButton.SetBinding(RoundCollectButton.TappedCommandProperty, "CommandRecaptureGNSSPoint");
            gridContainer.Children.Add(recaptureButton, 2, 0);

            

            // Tap and move share column 3, the IsWaitingForTap state and CommandTapMap; they
            // differ only in icons and in the CanCollectTap versus CanEditTap visibility flag.
            RoundCollectButton tapButton = new RoundCollectButton { WidthRequest = width, HeightRequest = height };
            tapButton.Source = ImageSource.FromFile("button_Collecting_Tap.png");
            tapButton.SourceOn = ImageSource.FromFile("button_Collecting_Tap_On.png");
            tapButton.SetBinding(RoundCollectButton.IsOnProperty, prefixBinding + "IsWaitingForTap", BindingMode.TwoWay);
            tapButton.SetBinding(RoundCollectButton.IsVisibleProperty, prefixBinding + "CanCollectTap");
            tapButton.SetBinding(RoundCollectButton.TappedCommandProperty, "CommandTapMap");
            gridContainer.Children.Add(tapButton, 3, 0);

            RoundCollectButton editMoveButton = new RoundCollectButton { WidthRequest = width, HeightRequest = height };
            editMoveButton.Source = ImageSource.FromFile("button_Collecting_Move.png");
            editMoveButton.SourceOn = ImageSource.FromFile("button_Collecting_Move_On.png");
            editMoveButton.SetBinding(RoundCollectButton.IsOnProperty, prefixBinding + "IsWaitingForTap", BindingMode.TwoWay);
            editMoveButton.SetBinding(RoundCollectButton.IsVisibleProperty, prefixBinding + "CanEditTap");
            editMoveButton.SetBinding(RoundCollectButton.TappedCommandProperty, "CommandTapMap");
            gridContainer.Children.Add(editMoveButton, 3, 0);


            if (forNested)
            {
                GeometryContainerNested.Children.Add(gridContainer);
            }
            else
            {
                GeometryContainer.Children.Add(gridContainer);
            }
        }

        /// <summary>
        /// The output pixel size comes from the SVG's canvas size truncated to int (e.g. 31.7
        /// becomes 31), not directly from width, which is only passed to the SVG generator.
        /// </summary>
        private byte[] GetSymbolAsPngBytes(SymbologyDefinition symbol, int width)
        {
            byte[] svgContent = System.Text.Encoding.UTF8.GetBytes(SVGSymbolGenerator.GenerateSVGContent(symbol, width, 0, false, RGBCubeTypeEnum.Small, null));

            SKSvg svg = new SKSvg();
            // The source stream is only needed while Load parses it into svg.Picture, so it can be
            // disposed right after.
            using (MemoryStream source = new MemoryStream(svgContent))
            {
                svg.Load(source);
            }
            // pngStream is not disposed; ToArray copies its contents into the returned array.
            var pngStream = new MemoryStream();
            // isOpaque: false gives the bitmap an alpha channel, so the PNG keeps transparency
            // outside the drawn symbol.
            using (SKBitmap bitmap = new SKBitmap((int)svg.CanvasSize.Width, (int)svg.CanvasSize.Height, isOpaque: false))
            {
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.DrawPicture(svg.Picture);
                    canvas.Flush();
                    canvas.Save();
                    // The bitmap is wrapped as an SKImage because encoding to PNG is done on the
                    // image, after the picture has been drawn and the canvas flushed.
                    using (var image = SKImage.FromBitmap(bitmap))
                    {
                        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            data.SaveTo(pngStream);
                        }
                    }
                }
            }
            return pngStream.ToArray();
        }

        /// <summary>
        /// Sets IntermediateHeight2 only when the switch is turned on while the nested stack is
        /// visible, e.g. IntermediateHeight1 300 and stack height 120 give 300 + 120 + 10 = 430; in
        /// every other case it is set to 0.
        /// </summary>
        private void NestedFormSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (viewNestedStack.IsVisible && e.Value)
            {
                // viewNestedStack.Height is its current laid-out height, read at the moment of the
                // toggle; the 10 is added on top of the two heights.
                m_CurrentFeatureView.IntermediateHeight2 = m_CurrentFeatureView.IntermediateHeight1 + viewNestedStack.Height + 10;
            }
            else
            {
                m_CurrentFeatureView.IntermediateHeight2 = 0;
            }
        }

        /// <summary>
        /// async void fits the Clicked event signature; the handler only awaits the NFC-tag or
        /// barcode selection.
        /// </summary>
        private async void ScanAndSearchButton_Clicked(object sender, EventArgs e)
        {
            // the collector main view click
            await SelectNFCTagOrBarcode();
        }
    }
}
