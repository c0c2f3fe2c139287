/*
 * Shows a six-column grid of preset colours and edits a colour held by ColorPickerViewModel as
 * #AARRGGBB text. Tapping a box replaces the RGB part and keeps the model's alpha, while the hex
 * entry is capped at nine characters. Leaving through the intercepted back button publishes the
 * current code as "NewColor" on MessagingCenter.
 */
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ColorPickerView : ContentPageWithBackIntercept
    {
        ColorPickerViewModel m_Model;
        /// <summary>
        /// Eighteen presets, placed row by row, six per row, in list order.
        /// </summary>
        List<string> AvailableColors = new List<string> {
            "#000000", "#8B0000", "#FFA500", "#008000", "#00008B", "#800080",
            "#A2A2A2", "#FF0000", "#FFD700", "#20B2AA", "#0000FF", "#8A2BE2",
            "#FFFFFF", "#FFB6C1", "#FFFF00", "#00FF00", "#00FFFF", "#FF00FF"
        };

        public ColorPickerView(string ColorInHex)
        {
            InitializeComponent();

            m_Model = new ColorPickerViewModel(ColorInHex);
            BindingContext = m_Model;

            EnableBackButtonOverride = true;

            if (EnableBackButtonOverride)
            {


                // Sends the current RGBHexCode to "NewColor" subscribers before leaving. On UWP
                // the page is not popped here.
                CustomBackButtonAction = async () =>
                {

                    MessagingCenter.Send<ColorPickerView, string>(this, "NewColor", m_Model.RGBHexCode);

                    if (Device.RuntimePlatform != Device.UWP)
                    {
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        return;
                    }

                };

            }

            ConstructColorGrid();

        }

        void ConstructColorGrid()
        {
            int columnCount = 6;
            // Rounds up so a partial last row still gets a row; 18 colours / 6 = 3 rows, each 50
            // units high.
            int rowCount = (int)Math.Ceiling((double)AvailableColors.Count / columnCount);

            //populate column and row definitions
            for (int col = 0; col < columnCount; col++)
            {
                gridColors.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Star) });
            }

            for (int row = 0; row < rowCount; row++)
            {
                gridColors.RowDefinitions.Add(new RowDefinition() { Height = 50 });
            }

            int availableColorIndex = 0;
            foreach (string colorInHex in AvailableColors)
            {
                // Example: index 7 gives row 7 / 6 = 1 and column 7 % 6 = 1.
                var indexRow = availableColorIndex / columnCount;
                var indexColumn = availableColorIndex % columnCount;
                availableColorIndex++;
                var colorBox = new Frame { BackgroundColor = Color.FromHex(colorInHex), BorderColor = Color.Gray, HasShadow = false };

                var tapGestureRecognizer = new TapGestureRecognizer();
                // Every box shares one handler, which reads the colour from the tapped Frame.
                tapGestureRecognizer.Tapped += ColorBox_Tapped;
                colorBox.GestureRecognizers.Add(tapGestureRecognizer);

                gridColors.Children.Add(colorBox, indexColumn, indexRow);

            }

        }

      

        void ColorBox_Tapped(object sender, EventArgs e)
        {
            // Example: box #FFA500 gives ToHex "#FFFFA500" and Substring(3) "FFA500"; with Alpha
            // 128 the result is "#80FFA500".
            Frame colorBox = sender as Frame;

            // ToHex gives #AARRGGBB with the box's full alpha: keep the opacity already chosen
            m_Model.RGBHexCode = string.Format("#{0:X2}", m_Model.Alpha) + colorBox.BackgroundColor.ToHex().Substring(3);

        }


        void Entry_TextChanged_Hex(object sender, TextChangedEventArgs e)
        {
            var entry = (Entry)sender;

            // Nine characters fit "#AARRGGBB". Trimming sets Text, which raises TextChanged again
            // with nine characters, so the trimming stops there.
            if (e.NewTextValue.Length > 9)
            {
                entry.Text = entry.Text.Remove(9);
            }
        }
    }
}
