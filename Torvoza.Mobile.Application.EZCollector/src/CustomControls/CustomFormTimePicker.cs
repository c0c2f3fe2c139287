/*
 * Form field for an optional time of day: a visible Entry only displays the bindable Time, while a
 * hidden CustomTimePicker does the editing. Focusing the entry moves focus to the picker. On UWP
 * the picker's TimeChanged writes Time directly; elsewhere the picker is seeded on focus and its
 * value is copied back on unfocus. Every Time change rewrites the entry text, updates the optional
 * clear button and raises TimeChanged, while Status changes recolor the entry.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormTimePicker:CustomFormEntryAbstract
    {
        /// <summary>
        /// Two-way by default, so a bound source receives times picked here; the default is null,
        /// meaning no time is set.
        /// </summary>
        public static readonly BindableProperty TimeProperty = BindableProperty.Create(propertyName: "Time",
            returnType: typeof(TimeSpan?),
            declaringType: typeof(CustomFormTimePicker),
            defaultValue: default,
            defaultBindingMode: BindingMode.TwoWay);

        public TimeSpan? Time
        {
            get => (TimeSpan?)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        private readonly StackLayout _timePickerContainer;
        private readonly CustomTimePicker _contentTimePicker;
        private readonly Entry _timeEntry;
        private readonly ImageButton _clearButton;
        /// <summary>
        /// The time the picker was pre-filled with when Time was null, or null when Time already
        /// had a value; Unfocused compares against it to tell a real pick from a dismissed picker.
        /// </summary>
        private TimeSpan? _pickerSeedTime;
        
        public event EventHandler TimeChanged;


        public CustomFormTimePicker():this(false)
        {

        }
        public CustomFormTimePicker(bool WithClearOption=false)
        {
            _timePickerContainer = new StackLayout {Orientation = StackOrientation.Horizontal};
            _contentTimePicker = new CustomTimePicker{IsVisible=false };
            _timeEntry = new Entry { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand ,FontFamily="Arial", FontSize= Device.Idiom == TargetIdiom.Phone ? 16: 24 };
            _clearButton = new ImageButton
            {
                WidthRequest = 30,
                HeightRequest = 30,
                CornerRadius = 15,
                BorderWidth = 1,
                BorderColor = Color.FromHex("#383838"),
                BackgroundColor = Color.Transparent,
                Source = "icon_Clear_Attribute.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0, 10, 0),
                IsVisible=false
            };

            // The picker uses the current culture's short time pattern, as does the
            // ToShortTimeString that fills the entry text.
            _contentTimePicker.Format = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            _timePickerContainer.Children.Add(_timeEntry);
            // The clear button exists in every instance but joins the layout only on request, so
            // later visibility updates check membership first.
            if (WithClearOption)
            {
                _timePickerContainer.Children.Add(_clearButton);
            }
            Children.Add(_timePickerContainer);
            Children.Add(_contentTimePicker);
            Children.Add(WarningLabel);

            // When Time had a value, setting it to null also hides this button and raises
            // TimeChanged through OnPropertyChanged.
            _clearButton.Clicked += (e, o) => { Time = default; _timeEntry.Text = string.Empty; };

            _timeEntry.Focused += TimeEntry_Focused;

            if (Device.RuntimePlatform == "UWP")
            {
                _contentTimePicker.TimeChanged += _contentTimePicker_TimeChanged;
            }
            else
            {
                _contentTimePicker.Focused += ContentTimePicker_Focused;
                _contentTimePicker.Unfocused += ContentTimePicker_Unfocused;
            }

            // The Pressed state shades the clear button light gray, and Normal restores it to
            // transparent.
            VisualStateGroupList visualStateGroupList = new VisualStateGroupList();
            VisualStateGroup visualStateGroup = new VisualStateGroup();
            VisualState Normal = new VisualState { Name = "Normal" };
            Normal.Setters.Add(new Setter { Property = Button.BackgroundColorProperty, Value = Color.Transparent });
            VisualState Pressed = new VisualState { Name = "Pressed" };
            Pressed.Setters.Add(new Setter { Property = Button.BackgroundColorProperty, Value = Color.LightGray });

            visualStateGroup.States.Add(Normal);
            visualStateGroup.States.Add(Pressed);
            visualStateGroupList.Add(visualStateGroup);
            VisualStateManager.SetVisualStateGroups(_clearButton, visualStateGroupList);
        }

        //When manually focusing the element, through code, it is necessary to manually change it for the element to appear and be able to receive input
        public override void FocusEntry()
        {
            base.FocusEntry();
            _contentTimePicker?.Focus();
        }

        private void _contentTimePicker_TimeChanged(object sender, EventArgs e)
        {
            Time = _contentTimePicker.Time;
        }

        private void ContentTimePicker_Unfocused(object sender, FocusEventArgs e)
        {
            // Example: with Time null, opening the picker at 09:15 seeds 09:15. Closing it
            // untouched leaves Time null, while choosing 10:00 sets Time to 10:00. When Time had a
            // value the seed is null, so the picker time is always copied back.
            if (_contentTimePicker.Time != _pickerSeedTime)
                Time = _contentTimePicker.Time;
        }

        private void ContentTimePicker_Focused(object sender, FocusEventArgs e)
        {
            // Seed with the current time only when no time is set, so the picker opens at the
            // existing Time or at now.
            _pickerSeedTime = Time.HasValue ? (TimeSpan?)null : DateTime.Now.TimeOfDay;
            _contentTimePicker.Time = Time ?? _pickerSeedTime.Value;
        }

        private void TimeEntry_Focused(object sender, FocusEventArgs e)
        {
            // Queued on the main thread, so the entry loses focus and the picker gains it after
            // this Focused event has returned.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Device.RuntimePlatform == "UWP")
                {
                    // On UWP the picker has no Focused seeding handler, so it is pre-filled here
                    // instead.
                    _contentTimePicker.Time = Time ?? DateTime.Now.TimeOfDay;
                }
                _timeEntry.Unfocus();
                _contentTimePicker.Focus();
            });
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == StatusProperty.PropertyName)
            {
                // Unchanged and invalid values show gray text and changed ones black; both invalid
                // states also get a tinted background.
                if (Status == EntryStatusEnum.UNCHANGED || Status == EntryStatusEnum.INVALID)
                {
                    _timeEntry.TextColor = Color.Gray;
                }
                else if (Status == EntryStatusEnum.CHANGED || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _timeEntry.TextColor = Color.Black;
                }

                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _timeEntry.BackgroundColor = Color.FromHex("#33FF3333");
                }
                else
                {
                    _timeEntry.BackgroundColor = Color.Transparent;
                }
                return;
            }
            if (propertyName == TimeProperty.PropertyName)
            {
                // Time is formatted through today's date: 14:30 gives "2:30 PM" under an en-US
                // culture, and null gives an empty string.
                _timeEntry.Text = Time.HasValue ? DateTime.Today.Add(Time.Value).ToShortTimeString() : "";
                if (_timePickerContainer.Children.Contains(_clearButton))
                {
                    _clearButton.IsVisible = Time.HasValue;
                }

                // Raised with null event args, after the text and clear button are already
                // updated.
                TimeChanged?.Invoke(this, null);
                return;
            }
            if (propertyName == IsEnabledProperty.PropertyName)
            {
                // Here the clear button's visibility follows IsEnabled alone, without checking
                // Time.
                if(_timePickerContainer.Children.Contains(_clearButton))
                   _clearButton.IsVisible = IsEnabled;
            }
        }

        public override void ClearAllEventHandlers()
        {
            // Removes every TimeChanged subscriber one by one from a snapshot of the invocation
            // list; a null event has nothing to remove.
            if (TimeChanged != null)
            {
                foreach (EventHandler handler in TimeChanged.GetInvocationList())
                    TimeChanged -= handler;
            }
        }
    }
}
