/*
 * Base layout for one form field. It holds a header row with a bold title label and an info toggle
 * button, an info label shown while that button is on, and a warning label. The bindable Status,
 * Title, WarningMessage and InfoMessage properties update these labels through OnPropertyChanged.
 * Derived classes must implement ClearAllEventHandlers. The warning label is created but never
 * added to Children here, so a derived class has to place it in the layout before any warning can
 * appear.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public abstract class CustomFormEntryAbstract : StackLayout
    {
        /// <summary>
        /// Numerically, INVALID_AND_CHANGED equals CHANGED | INVALID (1 | 2 = 3). Only the two
        /// invalid values can make the warning label visible.
        /// </summary>
        public enum EntryStatusEnum
        {
            UNCHANGED = 0,
            CHANGED = 1,
            INVALID = 2,
            INVALID_AND_CHANGED = 3
        }

        /// <summary>
        /// These are passed as PhoneFontSize to AutoSizeLabel, which scales by 1.4 and rounds on
        /// tablets: 16 becomes 22, 14 becomes 20 and 10 becomes 14.
        /// </summary>
        public const int TITLE_FONT_SIZE = 16;
        public const int ENTRY_FONT_SIZE = 16;
        public const int WARNING_FONT_SIZE = 10;
        public const int INFO_FONT_SIZE = 14;

        public EntryStatusEnum Status
        {
            get { return (EntryStatusEnum)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string WarningMessage
        {
            get { return (string)GetValue(WarningMessageProperty); }
            set { SetValue(WarningMessageProperty, value); }
        }

        public string InfoMessage
        {
            get { return (string)GetValue(InfoMessageProperty); }
            set { SetValue(InfoMessageProperty, value); }
        }

        public static readonly BindableProperty StatusProperty = BindableProperty.Create("Status", typeof(EntryStatusEnum), typeof(CustomFormEntryAbstract), EntryStatusEnum.UNCHANGED, propertyChanged: null);
        public static readonly BindableProperty TitleProperty = BindableProperty.Create("Title", typeof(string), typeof(CustomFormEntryAbstract), "", propertyChanged: null);
        public static readonly BindableProperty WarningMessageProperty = BindableProperty.Create("WarningMessage", typeof(string), typeof(CustomFormEntryAbstract), "", propertyChanged: null);
        public static readonly BindableProperty InfoMessageProperty = BindableProperty.Create("InfoMessage", typeof(string), typeof(CustomFormEntryAbstract), "", propertyChanged: null);

        /// <summary>
        /// Protected so derived classes can reach these controls. WarningLabel in particular must
        /// be added to a layout by a subclass, because the constructor does not add it to Children.
        /// </summary>
        protected AutoSizeLabel WarningLabel;
        protected AutoSizeLabel AttrNameLabel;
        protected AutoSizeLabel InfoLabel;
        protected RoundSwitchButton infoButton;

        /// <summary>
        /// Each derived field implements this. Nothing in this class calls it.
        /// </summary>
        public abstract void ClearAllEventHandlers();

        public CustomFormEntryAbstract()
        {
            // Zero spacing keeps the title row and info label tight together. The margin gives 16
            // units left and right and 10 above and below.
            this.Spacing = 0;
            this.Margin = new Thickness(16, 10, 16, 10);
            StackLayout AttrNameWithInfoButton = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            this.Children.Add(AttrNameWithInfoButton);

            // Title is still its empty default at this point. Later Title values reach this label
            // through OnPropertyChanged.
            AttrNameLabel = new AutoSizeLabel { Text = Title, TextColor = Color.Black, FontFamily = "Arial", FontAttributes = FontAttributes.Bold, PhoneFontSize = TITLE_FONT_SIZE, HorizontalOptions = LayoutOptions.FillAndExpand };
            AttrNameWithInfoButton.Children.Add(AttrNameLabel);

            // The info button starts hidden and is shown only once InfoMessage holds
            // non-whitespace text.
            infoButton = new RoundSwitchButton
            {
                SourceOff = ImageSource.FromFile("button_Info.png"),
                SourceOn = ImageSource.FromFile("button_Info_On.png"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                WidthRequest = 30,
                Margin = new Thickness(10, 0, 10, 10),
                IsVisible = false
            };

            AttrNameWithInfoButton.Children.Add(new ContentView { Content = infoButton });

            InfoLabel = new AutoSizeLabel { Text = "", TextColor = Color.FromHex("#0073FF"), FontFamily = "Arial", PhoneFontSize = INFO_FONT_SIZE, VerticalTextAlignment = TextAlignment.Start };
            // The info label's visibility is bound to the button's IsOn, so toggling the button
            // shows or hides the info text with no further code here.
            InfoLabel.BindingContext = infoButton;
            InfoLabel.SetBinding(IsVisibleProperty, "IsOn");

            this.Children.Add(InfoLabel);

            // Created hidden, with a fixed height of 18 on phones and 28 on other idioms. Its text
            // follows WarningMessage and its visibility follows Status.
            WarningLabel = new AutoSizeLabel { Text = WarningMessage, TextColor = Color.FromHex("#FF3333"), FontFamily = "Arial", PhoneFontSize = WARNING_FONT_SIZE, HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 18 : 28), VerticalTextAlignment = TextAlignment.Start, IsVisible = false };
        }

        /// <summary>
        /// The default focus target is the layout itself. Derived classes can override this to move
        /// focus elsewhere.
        /// </summary>
        public virtual void FocusEntry()
        {
            this.Focus();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Visibility is computed only when Status changes, and a WarningMessage change does
            // not recompute it. Set WarningMessage before Status: if Status becomes INVALID while
            // the text is empty, the label stays hidden even after text arrives, until Status
            // changes again.
            if (propertyName == StatusProperty.PropertyName)
            {
                if(Status == EntryStatusEnum.UNCHANGED)
                {
                    WarningLabel.IsVisible = false;
                }
                else if(Status == EntryStatusEnum.CHANGED)
                {
                    WarningLabel.IsVisible = false;
                }
                else if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    // The test compares against the empty string only, so a null WarningMessage
                    // also counts as text here.
                    WarningLabel.IsVisible = WarningLabel.Text != "";
                }
            }
            else if (propertyName == TitleProperty.PropertyName)
            {
                AttrNameLabel.Text = Title;
            }
            else if (propertyName == WarningMessageProperty.PropertyName)
            {
                WarningLabel.Text = WarningMessage;
            }
            else if (propertyName == IsEnabledProperty.PropertyName)
            {
                // Dims the title to grey while the field is disabled and restores black when it is
                // enabled again.
                this.AttrNameLabel.TextColor = this.IsEnabled ? Color.Black : Color.FromHex("#FF777777");
            }
            else if (propertyName == InfoMessageProperty.PropertyName)
            {
                // A null or whitespace-only InfoMessage clears the info text and hides the info
                // button.
                bool InfoStringIsValid = !string.IsNullOrWhiteSpace(InfoMessage);
                InfoLabel.Text = InfoStringIsValid ? InfoMessage : "";
                infoButton.IsVisible = InfoStringIsValid;
            }
        }
    }
}
