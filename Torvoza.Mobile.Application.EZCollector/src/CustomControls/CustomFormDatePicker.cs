/*
 * Shows a date as yyyy-MM-dd text in an entry and lets the user pick it through a hidden
 * DatePicker. Focusing the entry moves focus to the picker, and the picked date flows back into
 * the bindable Date property. Every Date change, whether from the picker, the optional clear
 * button or a binding, reaches OnPropertyChanged. There it refreshes the entry text and the clear
 * button and raises DateSelected. On UWP the date is copied on the picker's DateSelected event;
 * other platforms seed the picker on focus and copy its date on unfocus. dateBidon marks a cleared
 * picker, and that value is never copied into Date on UWP.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormDatePicker : CustomFormEntryAbstract
    {
        #region PRIVATE VARIABLE


        readonly StackLayout _datePickerContainer;
        readonly DatePicker _contentDatePicker;
        readonly Entry _dateEntry;
        readonly ImageButton _clearButton;
        /// <summary>
        /// Sentinel date put into the picker on clear and on UWP focus;
        /// _contentDatePicker_DateSelected ignores it.
        /// </summary>
        private DateTime dateBidon = new DateTime(1999, 9, 9);


        #endregion

        #region PROPERTIES

        /// <summary>
        /// Nullable and two-way, default null, so an empty field pushes null back to the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty DateProperty = BindableProperty.Create("Date", typeof(DateTime?), typeof(CustomFormDatePicker), default(DateTime?), BindingMode.TwoWay);
        public DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        public event EventHandler DateSelected;

        #endregion


        public CustomFormDatePicker()
            : this(false)
        {

        }

        public CustomFormDatePicker(bool WithClearOption = false)
        {
            _datePickerContainer = new StackLayout { Orientation = StackOrientation.Horizontal };

            // The picker has zero size, no opacity and transparent colours, so the entry is what
            // the user sees; it is only opened through Focus() calls.
            _contentDatePicker = new DatePicker
            {
                IsVisible = Device.RuntimePlatform == Device.UWP ? true : false,
                TextColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                HeightRequest = 0,
                WidthRequest = 0,
                Opacity = 0,

            };
            _dateEntry = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontFamily = "Arial",
                FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 24
            };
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
                IsVisible = false

            };

            _datePickerContainer.Children.Add(_dateEntry);
            // Without the option the button is created but never added, and the Contains checks in
            // OnPropertyChanged then leave it alone.
            if (WithClearOption)
            {
                _datePickerContainer.Children.Add(_clearButton);
            }
            Children.Add(_datePickerContainer);
            Children.Add(_contentDatePicker);
            Children.Add(WarningLabel);

            // Setting the picker to dateBidon makes the UWP DateSelected event that follows a
            // no-op, so a clear is not undone by the picker's old value.
            _clearButton.Clicked += (e, o) =>
            {
                Date = null;
                _dateEntry.Text = string.Empty;
                _contentDatePicker.Date = dateBidon;
            };

            _dateEntry.Focused += DateEntry_Focused;
            // UWP copies the date as soon as the picker changes; other platforms use the focus
            // pair, seeding on open and copying on close.
            if (Device.RuntimePlatform == Device.UWP)
            {
                _contentDatePicker.DateSelected += _contentDatePicker_DateSelected;
            }
            else
            {

                _contentDatePicker.Focused += ContentDatePicker_Focused;
                _contentDatePicker.Unfocused += ContentDatePicker_Unfocused;
            }

        }

        public override void FocusEntry()
        {

            base.FocusEntry();
            // Focusing the picker directly opens it without going through the entry's focus
            // redirect.
            _contentDatePicker?.Focus();
        }

        private void _contentDatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            // A picker date equal to dateBidon comes from a clear or from the UWP focus reset, so
            // it is skipped instead of becoming Date.
            if (_contentDatePicker.Date != dateBidon)
                Date = _contentDatePicker.Date;
        }

        private void ContentDatePicker_Focused(object sender, FocusEventArgs e)
        {
            // Opens the dialog on the current date, or on today when Date is null.
            _contentDatePicker.Date = Date ?? DateTime.Now.Date;
        }

        private void ContentDatePicker_Unfocused(object sender, FocusEventArgs e)
        {
            // Whatever the picker holds when it closes becomes Date, which refreshes the text and
            // raises DateSelected.
            Date = _contentDatePicker.Date;
        }

        private void DateEntry_Focused(object sender, FocusEventArgs e)
        {
            // The redirect is posted to the main thread, so the entry's unfocus and the picker's
            // focus run after the focus event has finished.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Device.RuntimePlatform == Device.UWP)
                {
                    // With Date null, the picker passes through dateBidon to today, so the second
                    // assignment is always a real change. Its DateSelected then writes today into
                    // Date.
                    _contentDatePicker.Date = Date ?? dateBidon;
                    if (!Date.HasValue)
                    {
                        _contentDatePicker.Date = DateTime.Now.Date;
                    }
                }
                _dateEntry.Unfocus();
                _contentDatePicker.Focus();
            });
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // UNCHANGED and INVALID give gray text, CHANGED and INVALID_AND_CHANGED black; both
            // invalid states also get a red tint background.
            if (propertyName == StatusProperty.PropertyName)
            {

                if (Status == EntryStatusEnum.UNCHANGED || Status == EntryStatusEnum.INVALID)
                {
                    _dateEntry.TextColor = Color.Gray;
                }
                else if (Status == EntryStatusEnum.CHANGED || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _dateEntry.TextColor = Color.Black;
                }

                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _dateEntry.BackgroundColor = Color.FromHex("#33FF3333");
                }
                else
                    _dateEntry.BackgroundColor = Color.Transparent;
            }

            else if (propertyName == DateProperty.PropertyName)
            {
                // For example, 5 March 2021 shows as 2021-03-05, and null shows as an empty
                // string.
                _dateEntry.Text = (Date != null) ? Date?.ToString("yyyy-MM-dd") : "";

                if (_datePickerContainer.Children.Contains(_clearButton))
                    _clearButton.IsVisible = Date != null;

                // Raised for every Date change, including a clear (null) and bound updates, not
                // only for user picks.
                DateSelected?.Invoke(this, null);

            }

            else if (propertyName == VisualElement.IsEnabledProperty.PropertyName &&
                     _datePickerContainer.Children.Contains(_clearButton))
            {
                // Visibility here follows IsEnabled alone, whatever Date holds.
                _clearButton.IsVisible = IsEnabled;
            }




        }
        /// <summary>
        /// Removes every subscriber from DateSelected, one delegate at a time.
        /// </summary>
        public override void ClearAllEventHandlers()
        {
            if (DateSelected != null)
                foreach (var d in DateSelected.GetInvocationList())
                    DateSelected -= (d as EventHandler);
        }

    }
}
