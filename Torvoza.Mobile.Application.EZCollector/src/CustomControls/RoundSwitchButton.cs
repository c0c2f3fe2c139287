/*
 * Two-state round button that shows one of two images, chosen by a bindable IsOn flag. The images
 * come either as ImageSource values or as file names, which are turned into sources.
 * Property-change handling then picks the image that matches the current state. A tap flips IsOn
 * when SwitchWithTap allows, before the inherited handler runs the command and starts its 500 ms
 * guard. Because IsOn binds two-way, the new state flows back to the bound source.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class RoundSwitchButton : RoundButton
    {
        public static readonly BindableProperty SourceOffProperty =
            BindableProperty.Create("SourceOff", typeof(ImageSource), typeof(RoundSwitchButton), null, BindingMode.OneWay, null, null, null, null, null);

        public ImageSource SourceOff
        {
            get { return (ImageSource)GetValue(SourceOffProperty); }
            set { SetValue(SourceOffProperty, value); }
        }

        public static readonly BindableProperty SourceOnProperty =
            BindableProperty.Create("SourceOn", typeof(ImageSource), typeof(RoundSwitchButton), null, BindingMode.OneWay, null, null, null, null, null);

        public ImageSource SourceOn
        {
            get { return (ImageSource)GetValue(SourceOnProperty); }
            set { SetValue(SourceOnProperty, value); }
        }

        public static readonly BindableProperty SourceOffImageFileProperty =
            BindableProperty.Create("SourceOffImageFile", typeof(string), typeof(RoundSwitchButton), null, BindingMode.OneWay, null, null, null, null, null);

        public string SourceOffImageFile
        {
            get { return (string)GetValue(SourceOffImageFileProperty); }
            set { SetValue(SourceOffImageFileProperty, value); }
        }

        public static readonly BindableProperty SourceOnImageFileProperty =
            BindableProperty.Create("SourceOnImageFile", typeof(string), typeof(RoundSwitchButton), null, BindingMode.OneWay, null, null, null, null, null);

        public string SourceOnImageFile
        {
            get { return (string)GetValue(SourceOnImageFileProperty); }
            set { SetValue(SourceOnImageFileProperty, value); }
        }

        /// <summary>
        /// Two-way by default, so a toggle caused by a tap is written back to whatever IsOn is
        /// bound to.
        /// </summary>
        public static readonly BindableProperty IsOnProperty =
            BindableProperty.Create("IsOn", typeof(bool), typeof(RoundSwitchButton), false, BindingMode.TwoWay, null, null, null, null, null);

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        /// <summary>
        /// Defaults to true. When false, taps still run the command but leave IsOn unchanged, so
        /// only the binding changes the state.
        /// </summary>
        public static readonly BindableProperty SwitchWithTapProperty =
            BindableProperty.Create("SwitchWithTap", typeof(bool), typeof(RoundSwitchButton), true, BindingMode.OneWay, null, null, null, null, null);

        public bool SwitchWithTap
        {
            get { return (bool)GetValue(SwitchWithTapProperty); }
            set { SetValue(SwitchWithTapProperty, value); }
        }

        public RoundSwitchButton()
        {
            BackgroundColor = Color.Transparent;
            BorderWidth = 1;
            BorderColor = Color.FromHex("#383838");
            CornerRadius = 20;
        }

        /// <summary>
        /// The base constructor subscribes this method through virtual dispatch, so this override
        /// receives every click. The toggle must come before the base call, which sets isTapped.
        /// Clicks inside the 500 ms window neither toggle nor run the command, and the command sees
        /// the already-flipped IsOn.
        /// </summary>
        protected override void RoundButton_Clicked(object sender, EventArgs e)
        {
            if (SwitchWithTap && !isTapped) IsOn = !IsOn;

            base.RoundButton_Clicked(sender, e);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // A new image is shown only if it matches the current state; otherwise it stays unused
            // until IsOn changes.
            if      (propertyName == SourceOffProperty.PropertyName)
            {
                if(!IsOn)   Source = SourceOff;
            }
            else if (propertyName == SourceOnProperty.PropertyName)
            {
                if(IsOn)    Source = SourceOn;
            }
            else if (propertyName == SourceOffImageFileProperty.PropertyName)
            {
                // Assigning SourceOff re-enters this method under SourceOffProperty, and that pass
                // updates Source if the button is off.
                SourceOff = ImageSource.FromFile(SourceOffImageFile);
            }
            else if (propertyName == SourceOnImageFileProperty.PropertyName)
            {
                SourceOn = ImageSource.FromFile(SourceOnImageFile);
            }
            else if (propertyName == IsOnProperty.PropertyName)
            {
                // If the matching image was never set, Source becomes null and the button shows no
                // image.
                if (IsOn)       Source = SourceOn;
                else            Source = SourceOff;
            }
        }
    }
}
