/*
 * Adds a centered row of three round 40x40 buttons to the image form field, for recording a video,
 * choosing one from the library and deleting it. The row is inserted just before the warning label
 * the base class placed. Callers wire up the clicks, since the buttons are only exposed here. The
 * delete button stays visible only while ImageSource is non-null, checked at construction and on
 * each ImageSource change.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormVideo : CustomFormImage
    {
        public ImageButton ActionTakeVideo { get; private set; }
        public ImageButton ActionFromVideoLibrary { get; private set; }
        public ImageButton ActionDeleteVideo { get; private set; }

        public CustomFormVideo(object TapCommandParameter) : base(TapCommandParameter)
        {
            // the actions under the video, as CustomFormAudio has them: take, pick from the library, delete (shown once there is a video)
            ActionTakeVideo = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = "button_Take_Video.png" };
            ActionFromVideoLibrary = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = "button_Video_Library.png" };
            // Visible at first only if the base constructor already set an ImageSource; later
            // changes are tracked in OnPropertyChanged.
            ActionDeleteVideo = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = "icon_Clear_Attribute.png", IsVisible = ImageSource != null };

            StackLayout actions = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            // The two expanding empty views split the leftover width, keeping the buttons in the
            // middle of the row.
            actions.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });
            actions.Children.Add(ActionTakeVideo);
            actions.Children.Add(ActionFromVideoLibrary);
            actions.Children.Add(ActionDeleteVideo);
            actions.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });

            // above the warning, which the base class added last
            Children.Insert(Children.IndexOf(WarningLabel), actions);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Reacts only to ImageSource, after the base class has handled the change.
            if (propertyName == CustomFormImage.ImageSourceProperty.PropertyName)
            {
                ActionDeleteVideo.IsVisible = ImageSource != null;
            }
        }
    }
}
