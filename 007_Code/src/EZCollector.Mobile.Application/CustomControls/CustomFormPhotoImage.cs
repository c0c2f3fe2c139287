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
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CustomFormImage.ImageSourceProperty.PropertyName)
            {
                ActionDeletePhoto.IsVisible = ImageSource != null;
            }
        }
    }
}
