using System;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    /// <summary>
    /// A cached image is shown with a spinner in the same grid cell while it loads or saves.
    /// Tapping the image raises Tapped.
    /// </summary>
    public class CustomFormImage : CustomFormEntryAbstract
    {
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(
            propertyName: "ImageSource",
            returnType: typeof(string),
            declaringType: typeof(CustomFormImage),
            defaultValue: default(string));

        /// <summary>
        /// IsLoading defaults to OneWayToSource, so the control reports its loading state out to
        /// bindings rather than taking it in.
        /// </summary>
        public static readonly BindableProperty IsLoadingProperty = BindableProperty.Create(
            propertyName: "IsLoading",
            returnType: typeof(bool),
            declaringType: typeof(CustomFormImage),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWayToSource);

        public static readonly BindableProperty IsSavingProperty = BindableProperty.Create(
            propertyName: "IsSaving",
            returnType: typeof(bool),
            declaringType: typeof(CustomFormImage),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.Default
            );

        public string ImageSource
        {
            get => (string)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }
        public bool IsSaving
        {
            get => (bool)GetValue(IsSavingProperty);
            set => SetValue(IsSavingProperty, value);
        }

        private readonly Grid _contentGridView;
        private readonly CustomActivityIndicator _loadingIcon;
        private CachedImage _mainImage;

        public event EventHandler Tapped;
        public event EventHandler ImageSourceChanged;

        public CustomFormImage(object TapCommandParameter)
        {
            _contentGridView = new Grid();
            _loadingIcon = new CustomActivityIndicator { HeightRequest = 30, WidthRequest = 30 };
            _mainImage = new CachedImage { HeightRequest = Device.Idiom == TargetIdiom.Phone ? 128 : 192, WidthRequest = Device.Idiom == TargetIdiom.Phone ? 128 : 192, IsVisible = false};
            // With this control as the binding context, the image's IsLoading is pushed into this
            // control's IsLoading.
            _mainImage.BindingContext = this;
            _mainImage.SetBinding(CachedImage.IsLoadingProperty, nameof(IsLoading), BindingMode.OneWayToSource);
            _contentGridView.Children.Add(_loadingIcon);
            _contentGridView.Children.Add(_mainImage);

            var capturePictureTapGesture = new TapGestureRecognizer();
            // Only the parameter is set, with no Command. Tapped handlers receive this control as
            // sender along with the gesture's args.
            capturePictureTapGesture.CommandParameter = TapCommandParameter;
            capturePictureTapGesture.Tapped += (sender, e) => { Tapped?.Invoke(this, e); };

            _mainImage.GestureRecognizers.Add(capturePictureTapGesture);

            Children.Add(_contentGridView);
            Children.Add(WarningLabel);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ImageSourceProperty.PropertyName)
            {
                _mainImage.Source = ImageSource;
                // A null source hides the image; an empty string still leaves it visible.
                _mainImage.IsVisible = ImageSource != null;

                ImageSourceChanged?.Invoke(this, null);
                // Returning here keeps a source change from reaching the loading check below.
                return;
            }
            if(propertyName == IsLoadingProperty.PropertyName || propertyName == IsSavingProperty.PropertyName)
            {
                _loadingIcon.IsRunning = IsLoading || IsSaving;
                // While loading or saving, the image stays hidden even with a source, and the
                // spinner runs if either flag is true.
                _mainImage.IsVisible = !IsLoading && !IsSaving && ImageSource != null;
            }
        }

        public override void ClearAllEventHandlers()
        {
            if (Tapped != null)
            {
                foreach (EventHandler handler in Tapped.GetInvocationList())
                    Tapped -= handler;
            }
            if(ImageSourceChanged != null) 
            {
                foreach (EventHandler handler in ImageSourceChanged.GetInvocationList())
                    ImageSourceChanged -= handler;
            }
        }
    }
}
