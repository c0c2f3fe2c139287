/*
 * Wraps a plain text entry in a form field, optionally paired with a round scan button for barcode
 * or NFC tag fields. Inner text changes are copied to Text and raised again without any filtering.
 * When focus leaves, the text goes through the overridable FormatText, which trims it by default.
 * Outside changes to Text, Placeholder, Keyboard, AllowTextInput and Status reach the inner entry
 * through OnPropertyChanged, and the field type is fixed at construction.
 */
using System;

using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormTextEntry : CustomFormEntryAbstract
    {
        #region Bindable Properties

        public static readonly BindableProperty TextProperty =
        BindableProperty.Create("Text", typeof(string), typeof(CustomFormTextEntry), string.Empty);
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create("Placeholder", typeof(string), typeof(CustomFormTextEntry), string.Empty);
        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        public static readonly BindableProperty KeyboardProperty =
        BindableProperty.Create("Keyboard", typeof(Keyboard), typeof(CustomFormTextEntry),
          Keyboard.Text);
        public Keyboard Keyboard
        {
            get { return (Keyboard)GetValue(KeyboardProperty); }
            set { SetValue(KeyboardProperty, value); }
        }

        /// <summary>
        /// When false, typed text is not copied to Text and no trimming happens on unfocus or
        /// through FormatText(). The events still fire.
        /// </summary>
        public static readonly BindableProperty PropagateTextEntryChangesProperty =
        BindableProperty.Create("PropagateTextEntryChanges", typeof(bool), typeof(CustomFormNumericEntry), true);
        public bool PropagateTextEntryChanges
        {
            get { return (bool)GetValue(PropagateTextEntryChangesProperty); }
            set { SetValue(PropagateTextEntryChangesProperty, value); }
        }

        /// <summary>
        /// Copied to the inner entry's IsEnabled: once in the constructor and again on every later
        /// change.
        /// </summary>
        public static readonly BindableProperty AllowTextInputProperty =
        BindableProperty.Create("AllowTextInput", typeof(bool), typeof(CustomFormNumericEntry), true);
        public bool AllowTextInput
        {
            get { return (bool)GetValue(AllowTextInputProperty); }
            set { SetValue(AllowTextInputProperty, value); }
        }

        /// <summary>
        /// Set once by the constructor. Barcode and NFCTag add the action button, and any other
        /// value gives a bare entry.
        /// </summary>
        public CustomTextEntryTypeEnum CustomTextEntryType { get; private set; }

        #endregion Bindable Properties

        #region Events

        public event EventHandler TextChanged;

        public event EventHandler TextCompleted;

        public event EventHandler TextUnfocused;

        /// <summary>
        /// Raised when the scan button is tapped, with this control as the sender. Only Barcode and
        /// NFCTag fields have that button.
        /// </summary>
        public event EventHandler ActionButtonClicked;

        private readonly Entry _contentEntry;

        #endregion Events

        #region Attributes
        /// <summary>
        /// Holds the args of the latest inner text change, which are passed on with TextUnfocused.
        /// It stays null until the first change.
        /// </summary>
        private TextChangedEventArgs lastTextChangedEventArgs;
        #endregion Attributes

        #region Constructors

        /// <summary>
        /// The parameterless constructor builds a Standard field.
        /// </summary>
        public CustomFormTextEntry() : this(CustomTextEntryTypeEnum.Standard) { }

        public CustomFormTextEntry(CustomTextEntryTypeEnum customTextEntryType)
        {
            // This entry is always created, but on Android tablets it is replaced before any
            // handler or layout uses it.
            _contentEntry = new Entry ()
            {
                Text = string.Empty,
                TextColor = Color.Gray,
                FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 22.4,
                Keyboard = Keyboard.Text,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            
            CustomTextEntryType = customTextEntryType;

            if (Device.Idiom == TargetIdiom.Tablet && Device.RuntimePlatform == Device.Android)
            {
                //Specific Xamarin.Android If at any time a keyboard appear for tablet devices display a specific _contentEntry that suppress a little margin that th Grid.ColumnSpan="6" not suppress
                _contentEntry = new CustomTabletTextEntry ()
                {
                    Text = string.Empty,
                    TextColor = Color.LightGray,
                    FontSize = 22.4,
                    Keyboard = Keyboard.Text,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
            }

            _contentEntry.TextChanged += EntryTextChanged;
            _contentEntry.Completed += ContentEntry_Completed;
            _contentEntry.Unfocused += ContentEntry_Unfocused;
            // At this point AllowTextInput holds its default of true. Later changes arrive through
            // OnPropertyChanged.
            _contentEntry.IsEnabled = AllowTextInput;

            if (CustomTextEntryType == CustomTextEntryTypeEnum.Barcode || CustomTextEntryType == CustomTextEntryTypeEnum.NFCTag)
            {
                // The entry and the button share a horizontal row, with the button held at the end
                // inside a 40-unit circular outline. Its icon depends on the field type.
                var stackLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal
                };
                
                var button_LaunchScanReadEntry = new ImageButton ()
                {
                    WidthRequest = 40,
                    HeightRequest = 40,
                    CornerRadius = 20,
                    BorderWidth = 1,
                    BorderColor = Color.FromHex("#383838"),
                    BackgroundColor = Color.Transparent,
                    Source = CustomTextEntryType == CustomTextEntryTypeEnum.Barcode ? "icon_Collect_Scan.png" : "icon_Collect_NfcTag.png",
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(10, 0, 10, 0)
                };
                button_LaunchScanReadEntry.Clicked += (sender, e) =>
                {
                    ActionButtonClicked?.Invoke(this, e);
                };

                stackLayout.Children.Add(_contentEntry);
                stackLayout.Children.Add(button_LaunchScanReadEntry);

                // The row takes the entry's place among the children, and the warning label comes
                // after it in both branches.
                this.Children.Add(stackLayout);
            }
            else
            {
                Children.Add(_contentEntry);
            }

            Children.Add(WarningLabel);
        }

        #endregion Constructors

        #region Events handlers

        /// <summary>
        /// Nothing is filtered here: each change is stored, copied to Text when propagation is on,
        /// and raised again. Subclasses can override this to add checks.
        /// </summary>
        protected virtual void EntryTextChanged(object sender, TextChangedEventArgs e)
        {
            lastTextChangedEventArgs = e;
            if (PropagateTextEntryChanges)
            {
                // The equality check in OnPropertyChanged keeps the inner entry from being
                // rewritten with its own value.
                Text = _contentEntry.Text;
            }
            TextChanged?.Invoke(this, e);
        }

        void ContentEntry_Unfocused(object sender, FocusEventArgs e)
        {
            var entry = (Entry)sender;
            if (PropagateTextEntryChanges)
            {
                // When trimming changes the text, the assignment raises TextChanged again, so Text
                // picks up the trimmed value.
                entry.Text = FormatText(entry.Text);
            }
            // Focus moves to this control before TextUnfocused is raised. Subscribers receive the
            // last text-change args, which may be null.
            this.Focus();
            TextUnfocused?.Invoke(this, lastTextChangedEventArgs);
        }

        void ContentEntry_Completed(object sender, System.EventArgs e)
        {
            TextCompleted?.Invoke(this, e);
        }

        #endregion Events handlers

        #region Methods

        public void FormatText()
        {
            if (PropagateTextEntryChanges)
            {
                _contentEntry.Text = FormatText(_contentEntry.Text);
            }
        }

        /// <summary>
        /// Format the given string before updating the app status and raising the event allowing to set the new value in the application
        /// Usefull to overwrite when you need a custom behavior for the input
        /// </summary>
        /// <param name="InputText"></param>
        /// <returns>the formated text</returns>
        protected virtual string FormatText(string InputText)
        {
            // A null input stays null, and "  AB12 " becomes "AB12".
            return (InputText?.Trim());
        }

        #endregion Methods

        #region Functions override

        public override void FocusEntry()
        {
            base.FocusEntry();
            _contentEntry?.Focus();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Gray means unchanged and black means changed. Both invalid states tint the
            // background translucent red.
            if (propertyName == StatusProperty.PropertyName)
            {
                if (Status == EntryStatusEnum.UNCHANGED || Status == EntryStatusEnum.INVALID)
                {
                    _contentEntry.TextColor = Color.Gray;
                }
                else if (Status == EntryStatusEnum.CHANGED || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _contentEntry.TextColor = Color.Black;
                }

                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _contentEntry.BackgroundColor = Color.FromHex("#33FF3333");
                }
                else
                {
                    _contentEntry.BackgroundColor = Color.Transparent;
                }
            }
            else if (propertyName == TextProperty.PropertyName)
            {
                // Skipping equal values stops Text and the inner entry from updating each other in
                // a loop. A null Text shows as empty.
                if (_contentEntry.Text != Text)
                {
                    _contentEntry.Text = (Text ?? string.Empty);
                }
            }
            else if (propertyName == PlaceholderProperty.PropertyName)
            {
                // A null placeholder shows as empty.
                if (_contentEntry.Placeholder != Placeholder)
                {
                    _contentEntry.Placeholder = (Placeholder ?? string.Empty);
                }
            }
            else if (propertyName == KeyboardProperty.PropertyName)
            {
                _contentEntry.Keyboard = Keyboard;
            }
            else if (propertyName == AllowTextInputProperty.PropertyName)
            {
                _contentEntry.IsEnabled = AllowTextInput;
            }
        }

        public override void ClearAllEventHandlers()
        {
            // Detaches every delegate from TextChanged, TextCompleted and TextUnfocused, looping
            // over a copy of each invocation list. ActionButtonClicked keeps its subscribers.
            if (TextChanged != null)
            {
                foreach (EventHandler del in TextChanged?.GetInvocationList())
                {
                    TextChanged -= del;
                }
            }

            if (TextCompleted != null)
            {
                foreach (EventHandler del in TextCompleted?.GetInvocationList())
                {
                    TextCompleted -= del;
                }
            }

            if (TextUnfocused != null)
            {
                foreach (EventHandler del in TextUnfocused?.GetInvocationList())
                {
                    TextUnfocused -= del;
                }
            }
        }

        #endregion Functions override
    }
}
