/*
 * Presents a nullable boolean as a Picker with Yes at index 0 and No at index 1; no selection,
 * index -1, stands for null. A user choice goes through the SelectedIndexChanged handler, which
 * sets IsTrue and raises Toggled. Setting IsTrue from code goes through OnPropertyChanged and
 * moves the picker's index. Moving the index raises the picker's event again, so Toggled also
 * fires for changes made from code. Status changes recolour the picker in the same way as the
 * other form entries.
 */
using System;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormPickerBoolean : CustomFormEntryAbstract
    {
        public static readonly BindableProperty PickerTitleProperty = BindableProperty.Create(nameof(PickerTitle), typeof(string), typeof(CustomFormPickerBoolean), string.Empty, BindingMode.Default);
        public static readonly BindableProperty IsTrueProperty = BindableProperty.Create(nameof(IsTrue), typeof(bool?), typeof(CustomFormPickerBoolean), null, BindingMode.Default);

        public event EventHandler Toggled;

        public string PickerTitle
        {
            get => (string)GetValue(PickerTitleProperty);
            set => SetValue(PickerTitleProperty, value);
        }

        public bool? IsTrue
        {
            get => (bool?)GetValue(IsTrueProperty);
            set => SetValue(IsTrueProperty, value);
        }

        /// <summary>
        /// Yes comes before No here, the reverse of the segmented control, so index 0 maps to true
        /// in this control.
        /// </summary>
        public Picker ContentPicker = new Picker
        {
            TextColor = Color.Gray,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            ItemsSource = new List<string>() { Language.Collecting_Boolean_Yes, Language.Collecting_Boolean_No },
        };

        public CustomFormPickerBoolean()
        {
            ContentPicker.BindingContext = this;
            ContentPicker.SetBinding(Xamarin.Forms.Picker.TitleProperty, "PickerTitle", BindingMode.OneWay);
            ContentPicker.SelectedIndexChanged += (sender, e) =>
            {
                // Each index maps to one IsTrue value: -1 to null, 0 to true, 1 to false. Toggled
                // fires after the mapping in every case.
                switch (((Picker)sender).SelectedIndex)
                {
                    case -1:
                        IsTrue = null;
                        break;
                    case 0:
                        IsTrue = true;
                        break;
                    case 1:
                        IsTrue = false;
                        break;
                }

                Toggled?.Invoke(this, e);
            };
            ContentPicker.FontFamily = "Arial";
            ContentPicker.FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 24;
            Children.Add(ContentPicker);
            Children.Add(WarningLabel);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CustomFormEntryAbstract.StatusProperty.PropertyName)
            {
                // Gray text for UNCHANGED and INVALID, black for the CHANGED states, and a
                // translucent red background for either invalid state.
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
            else if (propertyName == IsTrueProperty.PropertyName)
            {
                // Null uses the default branch and clears the selection to -1. Because that
                // changes the picker's index, the handler above sets IsTrue to the value it
                // already has, so no further change is raised.
                switch (IsTrue)
                {
                    case true:
                        ContentPicker.SelectedIndex = 0;
                        break;
                    case false:
                        ContentPicker.SelectedIndex = 1;
                        break;
                    default:
                        ContentPicker.SelectedIndex = -1;
                        break;
                }
            }
        }

        public override void ClearAllEventHandlers()
        {
            if (Toggled != null)
            {
                // Removes each Toggled subscriber in turn; nothing happens when the event has no
                // subscribers.
                foreach (var d in Toggled.GetInvocationList()) {
                    Toggled -= (EventHandler)d;
                }
            }
        }
    }
}
