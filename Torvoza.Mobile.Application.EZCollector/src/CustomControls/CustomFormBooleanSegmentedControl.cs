/*
 * Presents a nullable boolean form value as a two-segment control whose segment 0 means false and
 * segment 1 means true. A user tap goes through SegCtrl_OnSegmentSelected, which writes IsTrue and
 * then raises Toggled. Setting IsTrue from code goes the other way through OnPropertyChanged and
 * moves the selected segment. A null IsTrue matches no case there, so the current selection stays
 * as it is. A new ItemsSource reaches the segmented control only when it holds exactly two labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Plugin.Segmented.Control;
using Plugin.Segmented.Event;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormBooleanSegmentedControl : CustomFormEntryAbstract
    {
        public event EventHandler Toggled;

        public static readonly BindableProperty IsTrueProperty = BindableProperty.Create(nameof(IsTrue), typeof(bool?), typeof(CustomFormBooleanSegmentedControl), null, BindingMode.Default);
        
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
           nameof(ItemsSource),
           typeof(IList),
           typeof(CustomFormBooleanSegmentedControl),
           new List<string>() { Language.Collecting_Boolean_No, Language.Collecting_Boolean_Yes },
           BindingMode.Default
           );

        public bool? IsTrue
        {
            get => (bool?)GetValue(IsTrueProperty);
            set => SetValue(IsTrueProperty, value);
        }
        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }


        public SegmentedControl segCtrl = new SegmentedControl()
        {
            TintColor = Color.DarkGray,
            BorderColor = Color.DarkGray,
            TextColor = Color.Gray,
            Margin = new Thickness(16,10,16,0)
        };
        public CustomFormBooleanSegmentedControl()
        {
            // Copies the current ItemsSource once at construction; later replacements reach
            // segCtrl only through the ItemsSource branch of OnPropertyChanged.
            segCtrl.ItemsSource = ItemsSource;
            segCtrl.BindingContext = this;
            segCtrl.OnSegmentSelected += SegCtrl_OnSegmentSelected;

            Children.Add(segCtrl);
            Children.Add(WarningLabel);
        }

        void SegCtrl_OnSegmentSelected(object sender, SegmentSelectEventArgs e)
        {
            // An index other than 0 or 1 leaves IsTrue unchanged, but Toggled is still raised
            // below with the plugin's event args as its argument.
            switch (e.NewValue)
            {
                case 0:
                    IsTrue = false;
                    break;
                case 1:
                    IsTrue = true;
                    break;

            }
            Toggled?.Invoke(this, e);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CustomFormEntryAbstract.StatusProperty.PropertyName)
            {

            }
            else if (propertyName == IsTrueProperty.PropertyName)
            {
                // Only true and false have cases, so clearing IsTrue to null keeps whichever
                // segment was last selected.
                switch (IsTrue)
                {
                    case false:
                        segCtrl.SelectedSegment = 0;
                        break;
                    case true:
                        segCtrl.SelectedSegment = 1;
                        break;
                }
            }
            else if(propertyName == ItemsSourceProperty.PropertyName)
            {
                // A list with any other count is ignored; for example, three labels leave the
                // previous two in place, which keeps index 0 as false and 1 as true.
                if (ItemsSource.Count == 2)
                    segCtrl.ItemsSource = ItemsSource;
            }
        }

        public override void ClearAllEventHandlers()
        {
            // Removes each subscriber in the invocation list one by one; with no subscribers there
            // is nothing to do.
            if (Toggled != null)
            {
                foreach (var d in Toggled.GetInvocationList()) {
                    Toggled -= (EventHandler)d;
                }
            }
        }
        
    }
}
