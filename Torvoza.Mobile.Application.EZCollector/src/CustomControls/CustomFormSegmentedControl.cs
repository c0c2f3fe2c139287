/*
 * Edits a text value with a segmented control built from ItemsSource. It falls back to a disabled
 * entry when the text is not one of the items. ShowSelectedText switches between the two views
 * whenever the items or SelectedText change. A transparent view over the entry catches taps and
 * replaces SelectedText with the segmented control's current segment text. That swaps the view
 * back whenever the text is found in ItemsSource. A segment the user picks writes both
 * SelectedText and SelectedSegment, and a bound SelectedSegment is passed down to the segmented
 * control.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Xamarin.Forms;


using Plugin.Segmented.Control;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormSegmentedControl : CustomFormEntryAbstract
    {
        #region Properties

        public static readonly BindableProperty SelectedTextProperty = BindableProperty.Create(
                                                    "SelectedText",
                                                    typeof(string),
                                                    typeof(CustomFormSegmentedControl),
                                                    string.Empty,
                                                    BindingMode.TwoWay);

        public string SelectedText
        {
            get { return (string)GetValue(SelectedTextProperty); }
            set { SetValue(SelectedTextProperty, value); }
        }

        public event EventHandler SelectedTextChanged;

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
                                                    "ItemsSource",
                                                    typeof(IList),
                                                    typeof(CustomFormSegmentedControl),
                                                    default(IList),
                                                    BindingMode.Default);

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        public static readonly BindableProperty SelectedSegmentProperty =
            BindableProperty.Create(
                nameof(SelectedSegment),
                typeof(int),
                typeof(CustomFormSegmentedControl),
                0, BindingMode.TwoWay);

        public int SelectedSegment
        {
            get { return (int)GetValue(SelectedSegmentProperty); }
            set { SetValue(SelectedSegmentProperty, value); }
        }
        #endregion

        #region PRIVATE VARIABLE
        /// <summary>
        /// Starts hidden; ShowSelectedText makes it visible only once SelectedText is found in
        /// ItemsSource.
        /// </summary>
        SegmentedControl segCtrl = new SegmentedControl
        {
            TintColor = Color.DarkGray,
            BorderColor = Color.DarkGray,
            TextColor = Color.Gray,
            Margin = new Thickness(16, 10, 16, 0),
            IsVisible = false

        };
        readonly Grid dummyGrid;
        readonly Entry dummyEntry;
        /// <summary>
        /// Sits over the disabled entry in the same grid cell, because the disabled entry does not
        /// react to taps itself.
        /// </summary>
        readonly ContentView clickableView;

        #endregion
        public CustomFormSegmentedControl()
        {
            dummyGrid = new Grid();

            dummyEntry = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontFamily = "Arial",
                FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 24,
                IsEnabled = false
            };

            clickableView = new ContentView { BackgroundColor = Color.Transparent };

            // Binding context is this control, so bindings on the segmented control resolve
            // against its properties.
            segCtrl.BindingContext = this;
            segCtrl.OnSegmentSelected += SegCtrl_OnSegmentSelected;

            dummyGrid.Children.Add(dummyEntry);
            // Added after the entry, so it is drawn on top and receives the taps.
            dummyGrid.Children.Add(clickableView);

            Children.Add(dummyGrid);
            Children.Add(segCtrl);
            Children.Add(WarningLabel);

            TapGestureRecognizer dummyclickTap = new TapGestureRecognizer();
            dummyclickTap.Tapped += DummyclickTap_Tapped;

            clickableView.GestureRecognizers.Add(dummyclickTap);
        }

        private void DummyclickTap_Tapped(object sender, EventArgs e)
        {
            //Switch to segmented control if dummy is attached
            if (segCtrl.SelectedSegment < segCtrl.Children.Count)
                SelectedText = segCtrl.Children[segCtrl.SelectedSegment].Text;
        }

        private void SegCtrl_OnSegmentSelected(object sender, Plugin.Segmented.Event.SegmentSelectEventArgs e)
        {
            var segment = (SegmentedControl)sender;
            // Selections made while the segmented control is hidden, such as through a bound
            // SelectedSegment, do not overwrite SelectedText.
            if (e.NewValue < segment.Children.Count && segCtrl.IsVisible)
            {
                SelectedText = segment.Children[e.NewValue].Text;
                SelectedSegment = segment.SelectedSegment;
            }

        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == StatusProperty.PropertyName)
            {
                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    dummyEntry.BackgroundColor = Color.FromHex("#33FF3333");
                }
                else
                    dummyEntry.BackgroundColor = Color.Transparent;
            }
            else
                if (propertyName == ItemsSourceProperty.PropertyName)
            {
                // Old segments are removed before the new source is assigned; ShowSelectedText
                // then checks the current text against the new items.
                segCtrl.Children.Clear();
                segCtrl.ItemsSource = ItemsSource;
                ShowSelectedText();
            }
            else
              if (propertyName == SelectedTextProperty.PropertyName)
            {
                ShowSelectedText();

                // Raised for every SelectedText change, whether from a tap, a segment pick or a
                // binding.
                SelectedTextChanged?.Invoke(this, null);
            }
            else
              if (propertyName == SelectedSegmentProperty.PropertyName && segCtrl.SelectedSegment != SelectedSegment)
            {
                segCtrl.SelectedSegment = SelectedSegment;
            }
        }

        // Shows the selected text: its segment when it is one of the items, else the read-only entry
        private void ShowSelectedText()
        {
            // A null ItemsSource gives -1, so the entry view is shown. Matching uses IList.IndexOf
            // on the string.
            int itemsIndex = ItemsSource?.IndexOf(SelectedText) ?? -1;

            // With items ["Yes","No"], "No" gives index 1 and shows the segmented control on
            // segment 1. "Maybe" gives -1 and shows "Maybe" in the entry.
            bool IsValueInList = itemsIndex > -1;

            dummyGrid.IsVisible = !IsValueInList;
            segCtrl.IsVisible = !dummyGrid.IsVisible;

            // The entry is emptied while segments are shown, and a null SelectedText becomes an
            // empty string.
            dummyEntry.Text = (!IsValueInList ? SelectedText : string.Empty) ?? "";

            // The segment is assigned only when it differs from the current one.
            if (IsValueInList && itemsIndex != segCtrl.SelectedSegment)
            {
                segCtrl.SelectedSegment = itemsIndex;
            }
        }

        /// <summary>
        /// Removes every subscriber from SelectedTextChanged.
        /// </summary>
        public override void ClearAllEventHandlers()
        {
            if (SelectedTextChanged != null)
                foreach (var d in SelectedTextChanged.GetInvocationList())
                    SelectedTextChanged -= (d as EventHandler);
        }

    }
}
