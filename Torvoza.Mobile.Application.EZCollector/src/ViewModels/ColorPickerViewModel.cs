/*
 * Keeps a color picker's #AARRGGBB code and its alpha in step. Setting a valid code extracts the
 * alpha. Setting the alpha rewrites the code's first two hex digits and derives a 0–100 opacity
 * percentage. Invalid codes are ignored, so the previous value stays.
 */
using Torvoza.Mobile.Application.EZCollector.Resources;
using xForms = Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Rg.Plugins.Popup.Extensions;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using static Torvoza.Common.Dictionary.FeatureDefinition;
using Torvoza.Common.Dictionary;
using Xamarin.Essentials;
using System;
using FFImageLoading.Svg.Forms;
using Torvoza.Common.SVG;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    class ColorPickerViewModel : ViewModelBase
    {
        #region Properties
        /// <summary>
        /// Opacity alpha 0 >= x <= 255
        /// </summary>
        int m_Alpha;
        public int Alpha { 
            get { return m_Alpha; }
            set { 
                if(m_Alpha != value )
                {
                    SetProperty(ref m_Alpha, value < 0 ? 0 : value > 255 ? 255 : value);
                    // Integer division truncates: alpha 128 gives 12800 / 255 = 50.
                    Opacity = m_Alpha * 100 / 255;
                    // This rewrites RGBHexCode, whose setter sets Alpha again; that re-entry stops
                    // when the parsed alpha equals m_Alpha and the guard above skips it.
                    ChangeOpacityInCurrentColor();
                }
            }
        }
        /// <summary>
        /// Opacity percentage 0 >= x <= 100
        /// </summary>
        int m_Opacity;
        public int Opacity {
            get { return m_Opacity; }
            set { 
                SetProperty(ref m_Opacity, value < 0 ? 0 : value > 100 ? 100 : value);
            }
        }

        string m_RGBHexCode;
        /// <summary>
        /// #aarrggbb
        /// </summary>
        public string RGBHexCode {
            get { return m_RGBHexCode; } 
            set { 
                if (m_RGBHexCode != value)
                {
                    
                    // A rejected value is dropped without notice, and the old code is kept.
                    if (!IsValidARBGHex(value))
                        return;

                    
                    SetProperty(ref m_RGBHexCode, value);
                    
                    xForms.Color color = new xForms.Color();
                    color = xForms.Color.FromHex(m_RGBHexCode);
                    // Color.A is 0–1, so it is scaled back to 0–255; "#80FF0000" gives 128, which
                    // sets Opacity to 50.
                    Alpha = (int)(color.A * 255);
                    
                }
            }
        }
        #endregion
        public ColorPickerViewModel(string _RGBHex)
        {
            // Goes through the setter so the code is validated and Alpha and Opacity are set from
            // it.
            RGBHexCode = _RGBHex;
        }

        void ChangeOpacityInCurrentColor()
        {
            if (RGBHexCode == null)
                return;
            // Swaps the leading "#aa" for "#" plus the alpha as two uppercase hex digits, e.g.
            // alpha 255 turns "#80FF0000" into "#FFFF0000".
            RGBHexCode = RGBHexCode.Replace(RGBHexCode.Substring(0, 3), string.Format("#{0:X2}", Alpha));
           
        }

        bool IsValidARBGHex(string ARGBHexString)
        {
            // Only '#' plus eight hex digits passes; the parse just checks the digits.
            if (ARGBHexString.Length != 9)
                return false;
            
            int hex;
            if (int.TryParse(ARGBHexString.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out hex))
                return true;
            return false;
        }
    }
}
