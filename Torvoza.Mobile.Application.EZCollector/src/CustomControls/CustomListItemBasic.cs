/*
 * These classes build tappable list rows. CustomListItemBasic lays out a horizontal row holding a
 * vertical title stack, and adds a subtitle label only once a non-empty SubTitle arrives.
 * CustomListItem extends it with an optional icon inserted at the row's start and an optional text
 * value or switch appended at its end. Every child beyond the title is created lazily in
 * OnPropertyChanged the first time its property gets a usable value, then reused and shown or
 * hidden afterwards. The switch writes its state back into BooleanValue and forwards the toggle
 * through the Toggled event. Taps anywhere on the row go through the exposed TapGesture.
 */
using System;
using System.Linq;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomListItemBasic : StackLayout
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(CustomListItemBasic), "", BindingMode.OneWay);
        public static readonly BindableProperty TitleFontSizeProperty = BindableProperty.Create(nameof(TitleFontSize), typeof(double), typeof(CustomListItemBasic), 16.0, BindingMode.OneWay);
        public static readonly BindableProperty SubTitleProperty = BindableProperty.Create(nameof(SubTitle), typeof(string), typeof(CustomListItemBasic), "", BindingMode.OneWay);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(CustomListItemBasic), Color.Black, BindingMode.OneWay);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(CustomListItemBasic), FontAttributes.None, BindingMode.OneWay);

        /// <summary>
        /// Attached to the whole row, so callers set its Command or Tapped handler to react to a
        /// tap anywhere on the item.
        /// </summary>
        public TapGestureRecognizer TapGesture { get; private set; }

        private StackLayout titleStack;
        private AutoSizeLabel titleLabel;
        private AutoSizeLabel subtitleLabel;

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public double TitleFontSize
        {
            get => (double)GetValue(TitleFontSizeProperty);
            set => SetValue(TitleFontSizeProperty, value);
        }

        public string SubTitle
        {
            get => (string)GetValue(SubTitleProperty);
            set => SetValue(SubTitleProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public FontAttributes FontAttributes
        {
            get => (FontAttributes)GetValue(FontAttributesProperty);
            set => SetValue(FontAttributesProperty, value);
        }

        public CustomListItemBasic()
        {
            // one row: [icon] title (and subtitle) [value], the icon and the value being added by CustomListItem
            this.Orientation = StackOrientation.Horizontal;
            this.Padding = new Thickness(10, 5, 10, 5);

            // Initial label values come from the properties' defaults at construction; later
            // values arrive through OnPropertyChanged.
            this.titleLabel = new AutoSizeLabel
            {
                Text = this.Title,
                PhoneFontSize = this.TitleFontSize,
                TextColor = this.TextColor,
                FontAttributes = this.FontAttributes,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };

            this.titleStack = new StackLayout
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };
            // The title stack is the first child, so icons that CustomListItem inserts at index 0
            // end up to its left.
            this.titleStack.Children.Add(this.titleLabel);
            this.Children.Add(this.titleStack);

            this.TapGesture = new TapGestureRecognizer();
            this.GestureRecognizers.Add(this.TapGesture);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == TitleProperty.PropertyName)
            {
                // The title label always exists, so it is updated without a null check; returning
                // skips the other branches.
                this.titleLabel.Text = this.Title;
                return;
            }

            if (propertyName == TitleFontSizeProperty.PropertyName)
            {
                this.titleLabel.PhoneFontSize = this.TitleFontSize;
                // The subtitle tracks the title at two units smaller, so TitleFontSize 16 gives 14
                // for the subtitle.
                if (subtitleLabel != null)
                    this.subtitleLabel.PhoneFontSize = this.TitleFontSize - 2;
            }
            else if (propertyName == SubTitleProperty.PropertyName)
            {
                // The subtitle label is created on the first SubTitle that is not "" and then
                // stays; setting SubTitle back to "" empties its text rather than removing it.
                if (subtitleLabel == null && SubTitle != "")
                {
                    subtitleLabel = new AutoSizeLabel
                    {
                        PhoneFontSize = this.TitleFontSize - 2,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    titleStack.Children.Add(subtitleLabel);
                }

                if (subtitleLabel != null)
                    this.subtitleLabel.Text = this.SubTitle;
                return;
            }
            else if (propertyName == TextColorProperty.PropertyName)
            {
                this.titleLabel.TextColor = this.TextColor;
                // The colour reaches the subtitle only if it already exists; a subtitle created
                // later keeps the label's own default colour.
                if (subtitleLabel != null)
                    this.subtitleLabel.TextColor = this.TextColor;
            }
            else if (propertyName == FontAttributesProperty.PropertyName)
            {
                // Font attributes apply to the title only.
                this.titleLabel.FontAttributes = this.FontAttributes;
            }
        }
    }

    /// <summary>
    /// Adds a left-hand icon, loaded from a file name or from SVG markup, and a right-hand value
    /// shown as text or as a switch.
    /// </summary>
    public class CustomListItem : CustomListItemBasic
    {
        public static readonly BindableProperty ImageFileNameProperty = BindableProperty.Create(nameof(ImageFileName), typeof(string), typeof(CustomListItem), "", BindingMode.OneWay);
        public static readonly BindableProperty ImageSizeProperty = BindableProperty.Create(nameof(ImageSize), typeof(double), typeof(CustomListItem), 30.0, BindingMode.OneWay);
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(CustomListItem), null, BindingMode.OneWay);
        public static readonly BindableProperty BooleanValueProperty = BindableProperty.Create(nameof(BooleanValue), typeof(bool?), typeof(CustomListItem), null, BindingMode.OneWay);
        public static readonly BindableProperty SvgStringProperty = BindableProperty.Create(nameof(SvgString), typeof(string), typeof(CustomListItem), "", BindingMode.OneWay);

        private SvgCachedImage vectorIcon;
        private Image rasterIcon;
        private AutoSizeLabel valueLabel;
        private Switch valueSwitch;

        public string ImageFileName
        {
            get => (string)GetValue(ImageFileNameProperty);
            set => SetValue(ImageFileNameProperty, value);
        }
        public string SvgString
        {
            get => (string)GetValue(SvgStringProperty);
            set => SetValue(SvgStringProperty, value);
        }
        public double ImageSize
        {
            get => (double)GetValue(ImageSizeProperty);
            set => SetValue(ImageSizeProperty, value);
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public bool? BooleanValue
        {
            get => (bool?)GetValue(BooleanValueProperty);
            set => SetValue(BooleanValueProperty, value);
        }

        /// <summary>
        /// Each entry is matched with Contains against the lower-cased result of Path.GetExtension,
        /// which includes the leading dot.
        /// </summary>
        private readonly System.Collections.Generic.IList<string> SupportedRasterImageFileTypes = new System.Collections.Generic.List<string>() { ".jpeg", ".jpg", ".png", ".gif", ".bmp" };


        public CustomListItem()
        {
        }
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ImageFileNameProperty.PropertyName)
            {
                // A null file name is ignored, so whichever icon is already shown stays.
                if (this.ImageFileName != null)
                {
                    // Path.GetExtension returns "" for a name without an extension; that matches
                    // neither branch, so both icons are hidden.
                    string fileExtension = System.IO.Path.GetExtension(this.ImageFileName).ToLowerInvariant();

                    if (fileExtension.Contains("svg"))
                    {
                        // The vector view is created once and reused. On a tablet its size is 1.5
                        // times ImageSize, so the default 30 gives 45.
                        if (this.vectorIcon == null)
                        {
                            this.vectorIcon = new SvgCachedImage
                            {
                                HeightRequest = Device.Idiom == TargetIdiom.Tablet ? this.ImageSize * 1.5 : this.ImageSize,
                                WidthRequest = Device.Idiom == TargetIdiom.Tablet ? this.ImageSize * 1.5 : this.ImageSize,
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Center
                            };
                            this.Children.Insert(0, this.vectorIcon);
                        }
                        this.vectorIcon.Source = SvgImageSource.FromFile(this.ImageFileName);
                        this.vectorIcon.IsVisible = true;
                        // Only one icon is visible at a time; switching between SVG and raster
                        // files keeps both views and hides the other one.
                        if (this.rasterIcon != null)
                        {
                            this.rasterIcon.IsVisible = false;
                        }
                    }
                    else if (SupportedRasterImageFileTypes.Any(x => fileExtension.Contains(x)))
                    {
                        if (this.rasterIcon == null)
                        {
                            this.rasterIcon = new Image
                            {
                                HeightRequest = Device.Idiom == TargetIdiom.Tablet ? this.ImageSize * 1.5 : this.ImageSize,
                                WidthRequest = Device.Idiom == TargetIdiom.Tablet ? this.ImageSize * 1.5 : this.ImageSize,
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Center
                            };
                            this.Children.Insert(0, this.rasterIcon);
                        }
                        this.rasterIcon.Source = ImageSource.FromFile(this.ImageFileName);
                        this.rasterIcon.IsVisible = true;
                        if (this.vectorIcon != null)
                        {
                            this.vectorIcon.IsVisible = false;
                        }
                    }
                    else
                    {
                        if (this.rasterIcon != null) this.rasterIcon.IsVisible = false;
                        if (this.vectorIcon != null) this.vectorIcon.IsVisible = false;
                    }
                }
            }
            else if (propertyName == ImageSizeProperty.PropertyName)
            {
                // Sizes of zero or less are ignored. Only icons that already exist are resized, to
                // exactly ImageSize with no tablet factor. The update is queued on the main thread
                // and followed by ForceLayout so the row re-measures.
                if (this.ImageSize > 0)
                {
                    if (this.rasterIcon != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.rasterIcon.HeightRequest = this.ImageSize;
                            this.rasterIcon.WidthRequest = this.ImageSize;
                            this.ForceLayout();
                        });
                    }
                    if (this.vectorIcon != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.vectorIcon.HeightRequest = this.ImageSize;
                            this.vectorIcon.WidthRequest = this.ImageSize;
                            this.ForceLayout();
                        });
                    }
                }
            }
            else if (propertyName == ValueProperty.PropertyName)
            {
                SetValueLabel();
            }
            else if (propertyName == BooleanValueProperty.PropertyName)
            {
                SetBooleanValue();

            }
            else if (propertyName == SvgStringProperty.PropertyName)
            {
                // Null or empty markup leaves the current icon untouched. Otherwise it shares the
                // vector view with the SVG file path, so whichever of ImageFileName and SvgString
                // changed last decides the image.
                if (this.SvgString != null && this.SvgString != "")
                {

                    if (this.vectorIcon == null)
                    {
                        this.vectorIcon = new SvgCachedImage
                        {
                            HeightRequest = Device.Idiom == TargetIdiom.Tablet ? this.ImageSize * 1.5 : this.ImageSize,
                            WidthRequest = Device.Idiom == TargetIdiom.Tablet ? this.ImageSize * 1.5 : this.ImageSize,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Center
                        };
                        this.Children.Insert(0, this.vectorIcon);
                    }
                    this.vectorIcon.Source = SvgImageSource.FromSvgString(this.SvgString);
                    this.vectorIcon.IsVisible = true;
                    if (this.rasterIcon != null)
                    {
                        this.rasterIcon.IsVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// The value label is appended at the row's end on the first non-null Value and stays; a
        /// later null shows as empty text.
        /// </summary>
        private void SetValueLabel()
        {
            if (this.valueLabel == null && this.Value != null)
            {
                this.valueLabel = new AutoSizeLabel
                {
                    PhoneFontSize = 14,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.End
                };
                this.Children.Add(this.valueLabel);
            }
            if (this.valueLabel != null)
            {
                this.valueLabel.Text = this.Value ?? "";
            }
        }


        /// <summary>
        /// The switch is appended at the row's end on the first non-null BooleanValue; a later null
        /// hides it and turns it off.
        /// </summary>
        private void SetBooleanValue()
        {
            if (this.valueSwitch == null && BooleanValue != null)
            {
                this.valueSwitch = new Switch
                {
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };

                // iOS gets an explicit on colour, while other platforms keep the switch's default.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    this.valueSwitch.OnColor = Color.FromHex("#0073FF");
                }

                this.valueSwitch.Toggled += ValueSwitch_Toggled;

                this.Children.Add(this.valueSwitch);
            }
            if (this.valueSwitch != null)
            {
                this.valueSwitch.IsVisible = BooleanValue != null;
                // Comparing bool with bool?: null differs from both states, so a null value sets
                // IsToggled to false. Writing only on a difference means a write-back of the same
                // state does not touch the switch again.
                if (this.valueSwitch.IsToggled != this.BooleanValue)
                {
                    this.valueSwitch.IsToggled = this.BooleanValue ?? false;
                }

            }
        }

        /// <summary>
        /// Runs for both user flips and changes made by SetBooleanValue, since Switch raises
        /// Toggled whenever IsToggled changes. It copies the state into BooleanValue, which does
        /// nothing when it already matches, then forwards the switch's event args to this item's
        /// listeners.
        /// </summary>
        private void ValueSwitch_Toggled(object sender, ToggledEventArgs e)
        {

            this.BooleanValue = this.valueSwitch.IsToggled;
            this.Toggled?.Invoke(this, e);
        }

        /// <summary>
        /// Raised after BooleanValue has been updated, with this item as sender and the switch's
        /// ToggledEventArgs as args.
        /// </summary>
        public event EventHandler Toggled;
    }
}
