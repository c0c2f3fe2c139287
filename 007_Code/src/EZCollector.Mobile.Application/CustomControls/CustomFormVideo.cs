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
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CustomFormImage.ImageSourceProperty.PropertyName)
            {
                ActionDeleteVideo.IsVisible = ImageSource != null;
            }
        }
    }
}
