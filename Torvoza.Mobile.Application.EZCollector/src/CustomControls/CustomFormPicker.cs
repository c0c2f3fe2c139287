/*
 * Wraps a Picker as a form entry whose selection, items and title are two-way or one-way bound to
 * this control's own bindable properties. Outside code binds to ItemsSource, SelectedItem and
 * SelectedIndex, and the inner Picker keeps them in step with the user's choice. An optional round
 * clear button resets the selection to -1. OnPropertyChanged shows that button only while
 * something is selected or while the control is enabled. While the picker has focus, its title is
 * stashed and blanked, and it is restored when focus leaves.
 */
using Xamarin.Forms;
using System;
using System.Collections;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormPicker : CustomFormEntryAbstract
    {
        /// <summary>
        /// Horizontal row holding the picker and, when requested, the clear button to its right.
        /// </summary>
        private readonly StackLayout _pickerContainer;
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CustomFormPicker), null, BindingMode.Default);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CustomFormPicker), null, BindingMode.TwoWay);
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CustomFormPicker), -1, BindingMode.TwoWay);
        public static readonly BindableProperty PropertyToDisplayProperty = BindableProperty.Create(nameof(PropertyToDisplay), typeof(string), typeof(CustomFormPicker), null, BindingMode.Default);
        public static readonly BindableProperty PickerTitleProperty = BindableProperty.Create(nameof(PickerTitle), typeof(string), typeof(CustomFormPicker), string.Empty, BindingMode.Default);

        /// <summary>
        /// Created for every instance but added to the layout only when WithClearOption is true;
        /// the visibility updates check membership in _pickerContainer to tell the two cases apart.
        /// </summary>
        private readonly ImageButton _clearButton;
        public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value); }
        public string PropertyToDisplay { get => (string)GetValue(PropertyToDisplayProperty);
            set => SetValue(PropertyToDisplayProperty, value); }
        public string PickerTitle { get => (string)GetValue(PickerTitleProperty);
            set => SetValue(PickerTitleProperty, value); }
        /// <summary>
        /// Holds PickerTitle between ContentPicker_Focused and ContentPicker_Unfocused; it is empty
        /// at other times.
        /// </summary>
        string tempPickerTitle;
        public Picker ContentPicker;
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// Parameterless form so the control can be created without arguments, for example from
        /// XAML; it builds the version without a clear button.
        /// </summary>
        public CustomFormPicker() : this(false) { }
        public CustomFormPicker(bool WithClearOption = false)
        {
            _pickerContainer = new StackLayout() { Orientation = StackOrientation.Horizontal };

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
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(10, 0, 10, 0),
                IsVisible = false
            };
            tempPickerTitle = "";
            ContentPicker = new Picker
            {
                TextColor = Color.Gray,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumWidthRequest = 1
            };
            // With BindingContext set to this control, the bindings below read and write its own
            // bindable properties, so a user selection flows back into SelectedItem and
            // SelectedIndex.
            ContentPicker.BindingContext = this;
            ContentPicker.SetBinding(Picker.SelectedItemProperty, "SelectedItem", BindingMode.TwoWay);
            ContentPicker.SetBinding(Picker.SelectedIndexProperty, "SelectedIndex", BindingMode.TwoWay);
            ContentPicker.SetBinding(Picker.ItemsSourceProperty, "ItemsSource", BindingMode.TwoWay);
            // The title flows one way only, so the focus handlers can blank and restore it through
            // PickerTitle.
            ContentPicker.SetBinding(Picker.TitleProperty, "PickerTitle", BindingMode.OneWay);
            // Re-raises the picker's event with this control as sender, so subscribers never see
            // the inner Picker.
            ContentPicker.SelectedIndexChanged += (sender, e) => { SelectedIndexChanged?.Invoke(this, e); };
            ContentPicker.FontFamily = "Arial";
            ContentPicker.FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 24;
            _clearButton.Clicked += (e, o) =>
            {
                // Through the TwoWay binding this updates SelectedIndex, whose change handler then
                // hides the button again.
                ContentPicker.SelectedIndex = -1;
            };
            _pickerContainer.Children.Add(ContentPicker);
            if(WithClearOption)
                _pickerContainer.Children.Add(_clearButton);
            Children.Add(_pickerContainer);
            Children.Add(WarningLabel);
            // Gives the clear button a light gray background while pressed and a transparent one
            // in the Normal state.
            var visualStates = new VisualStateGroupList();
            var visualStateGroup = new VisualStateGroup();
            var visualStateNormal = new VisualState
            {
                Name = "Normal"
            };
            visualStateNormal.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = Color.Transparent
            });

            var visualStatePressed = new VisualState
            {
                Name = "Pressed"
            };
            visualStatePressed.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = Color.LightGray
            });
            visualStateGroup.States.Add(visualStateNormal);
            visualStateGroup.States.Add(visualStatePressed);
            visualStates.Add(visualStateGroup);
            VisualStateManager.SetVisualStateGroups(_clearButton, visualStates);
            ContentPicker.Focused += ContentPicker_Focused;
            ContentPicker.Unfocused += ContentPicker_Unfocused;
        }

        private void ContentPicker_Unfocused(object sender, FocusEventArgs e)
        {
            // Relies on Focused having run first to fill tempPickerTitle; the title is then put
            // back and the stash is emptied.
            PickerTitle = tempPickerTitle;
            tempPickerTitle = "";
        }

        private void ContentPicker_Focused(object sender, FocusEventArgs e)
        {
            tempPickerTitle = PickerTitle;
            // Blanks the title while the selection list is open.
            PickerTitle = "";
        }

        public override void FocusEntry()
        {
            base.FocusEntry();
            // Moves focus on to the inner picker after the base behaviour runs.
            ContentPicker?.Focus();
        }
        public override void ClearAllEventHandlers()
        {
            if (SelectedIndexChanged != null)
            {
                // Removes every subscriber of SelectedIndexChanged; with no subscribers there is
                // nothing to do.
                foreach (var d in SelectedIndexChanged.GetInvocationList()) {
                    SelectedIndexChanged -= (EventHandler)d;
                }
            }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CustomFormEntryAbstract.StatusProperty.PropertyName)
            {
                // Same status colouring as the other form entries: gray for UNCHANGED and INVALID,
                // black for the CHANGED states, and a translucent red background for either
                // invalid state.
                if (Status == EntryStatusEnum.UNCHANGED || Status == EntryStatusEnum.INVALID)
                {
                    ContentPicker.TextColor = Color.Gray;
                }
                else if (Status == EntryStatusEnum.CHANGED || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    ContentPicker.TextColor = Color.Black;
                }
                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    ContentPicker.BackgroundColor = Color.FromHex("#33FF3333");
                }
                else
                {
                    ContentPicker.BackgroundColor = Color.Transparent;
                }
            }
            else if (propertyName == PropertyToDisplayProperty.PropertyName)
            {
                // Treats PropertyToDisplay as a binding path on each item; for example, "Name"
                // lists each item by its Name value.
                ContentPicker.ItemDisplayBinding = new Binding(PropertyToDisplay);
            }
            else if (propertyName == SelectedItemProperty.PropertyName)
            {
                // Changes to SelectedItem and SelectedIndex both read the picker's own index, so
                // the button is visible exactly when an item is selected.
                if (_pickerContainer.Children.Contains(_clearButton))
                    _clearButton.IsVisible = ContentPicker.SelectedIndex != -1;
            }
            else if (propertyName == SelectedIndexProperty.PropertyName)
            {
                if (_pickerContainer.Children.Contains(_clearButton))
                    _clearButton.IsVisible = ContentPicker.SelectedIndex != -1;
            }
            else if(propertyName == Xamarin.Forms.VisualElement.IsEnabledProperty.PropertyName)
            {
                // Visibility follows IsEnabled alone here, so enabling the control shows the
                // button even with nothing selected, until the next selection change recomputes
                // it.
                if (_pickerContainer.Children.Contains(_clearButton))
                    _clearButton.IsVisible = IsEnabled;
            }
        }
    }
}
