/*
 * Shows a form field's value as read-only gray text. The base control's name label is grayed, and
 * the bindable Text is copied into an auto-sizing label each time it changes.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormEntryReadOnly : CustomFormEntryAbstract
    {
        #region Bindable Properties

        public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(CustomFormEntryReadOnly), string.Empty);
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        #endregion Bindable Properties

        /// <summary>
        /// Built with the instance, before the constructor body runs. Its height is 40 on phones
        /// and 60 on any other idiom.
        /// </summary>
        public AutoSizeLabel ContentLabel = new AutoSizeLabel()
        {
            TextColor = Color.Gray,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = Device.Idiom == TargetIdiom.Phone ? 40 : 60,
            PhoneFontSize = ENTRY_FONT_SIZE,
            Margin = new Thickness(3, 0, 0, 0)
        };

        #region Constructors

        public CustomFormEntryReadOnly(): base() {
            
            AttrNameLabel.TextColor = Color.FromHex("#FF777777");
            // Adds the value label first, so the warning label follows it in Children order.
            this.Children.Add(ContentLabel);
            this.Children.Add(WarningLabel);
        }
        #endregion Constructors

        #region Functions override

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only Text changes reach the label. Every other property is left to the base class.
            if (propertyName == CustomFormEntryReadOnly.TextProperty.PropertyName)
            {
                ContentLabel.Text = Text;
            }
        }

        /// <summary>
        /// This class declares no events, so there is nothing to detach.
        /// </summary>
        public override void ClearAllEventHandlers()
        {
            
        }

        #endregion Functions override
    }
}
