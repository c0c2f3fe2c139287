/*
 * Adds a row of three round 40x40 buttons to the image form field (capture, pick from library,
 * delete) and places it just above the base warning label. The buttons have private setters and no
 * click handlers are attached here, so callers subscribe to them. The delete button is shown only
 * while ImageSource is non-null. That is checked once at construction and again on every
 * ImageSource change.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormPhotoImage : CustomFormImage
    {
        public ImageButton ActionTakePhoto { get; private set; }
        public ImageButton ActionFromCameraRoll { get; private set; }
        public ImageButton ActionDeletePhoto { get; private set; }

        public CustomFormPhotoImage(object TapCommandParameter) : base(TapCommandParameter)
        {
            // the actions under the photo, as CustomFormAudio has them: take, pick from the library, delete (shown once there is a photo)
            ActionTakePhoto = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = "button_Take_Photo.png" };
            ActionFromCameraRoll = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = "button_Photo_Library.png" };
            // Starts visible only if the base constructor already set an image; later image
            // changes are handled in OnPropertyChanged.
            ActionDeletePhoto = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = "icon_Clear_Attribute.png", IsVisible = ImageSource != null };

            StackLayout actions = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Expanding empty views at both ends share the spare width equally, which centers the
            // three buttons between them.
            actions.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });
            actions.Children.Add(ActionTakePhoto);
            actions.Children.Add(ActionFromCameraRoll);
            actions.Children.Add(ActionDeletePhoto);
            actions.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });

            // above the warning, which the base class added last
            Children.Insert(Children.IndexOf(WarningLabel), actions);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only ImageSource changes matter here, and base handling runs first for every
            // property.
            if (propertyName == CustomFormImage.ImageSourceProperty.PropertyName)
            {
                ActionDeletePhoto.IsVisible = ImageSource != null;
            }
        }
    }
}
