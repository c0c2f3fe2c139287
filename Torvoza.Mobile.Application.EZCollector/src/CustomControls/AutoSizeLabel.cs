/*
 * A Label with black Arial text whose font size comes from PhoneFontSize and is scaled up on
 * tablets. The constructor applies the default size once. OnPropertyChanged applies it again
 * whenever PhoneFontSize changes, so a later PhoneFontSize change overwrites any FontSize set
 * directly.
 */
using Xamarin.Forms;
using System;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class AutoSizeLabel : Label
    {
        public double PhoneFontSize
        {
            get { return (double)GetValue(PhoneFontSizeProperty); }
            set { SetValue(PhoneFontSizeProperty, value); }
        }

        public static readonly BindableProperty PhoneFontSizeProperty = BindableProperty.Create("PhoneFontSize", typeof(double), typeof(AutoSizeLabel), defaultValue: 14.0, propertyChanged: null);

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == PhoneFontSizeProperty.PropertyName)
            {
                // Example: PhoneFontSize 16 on a tablet gives Math.Round(22.4) = 22. On any other
                // idiom the factor is 1, so the size stays 16.
                this.FontSize = Math.Round(PhoneFontSize * (Device.Idiom == TargetIdiom.Tablet ? 1.4 : 1));
            }
        }

        public AutoSizeLabel()
        {
            this.TextColor = Color.Black;
            this.FontFamily = "Arial";
            this.FontSize = Math.Round(PhoneFontSize * (Device.Idiom == TargetIdiom.Tablet ? 1.4 : 1));
        }
    }
}
