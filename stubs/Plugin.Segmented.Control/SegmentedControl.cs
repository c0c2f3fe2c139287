// Stands in for Plugin.Segmented.Control's SegmentedControl and SegmentedControlOption (package Plugin.SegmentedControl.Netstandard): the segments and the selection, with OnSegmentSelected raised when the selected segment changes as the Android renderer raises it; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Plugin.Segmented.Event;
using Xamarin.Forms;

namespace Plugin.Segmented.Event
{
    public class SegmentSelectEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }
}

namespace Plugin.Segmented.Control
{
    public class SegmentedControlOption : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SegmentedControlOption), string.Empty);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        // The ItemsSource item the segment was made from.
        public object Item { get; set; }

        public override string ToString() => Text;
    }

    [ContentProperty(nameof(Children))]
    public class SegmentedControl : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SegmentedControl), null,
            propertyChanged: (bindable, oldValue, newValue) => ((SegmentedControl)bindable).OnItemsSourceChanged((IEnumerable)newValue));
        public static readonly BindableProperty SelectedSegmentProperty = BindableProperty.Create(nameof(SelectedSegment), typeof(int), typeof(SegmentedControl), 0, BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) => ((SegmentedControl)bindable).RaiseSelectionChanged());
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(SegmentedControl), Color.Blue);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(SegmentedControl), default(Color));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SegmentedControl), Color.Black);

        public SegmentedControl()
        {
            Children = new List<SegmentedControlOption>();
        }

        public IList<SegmentedControlOption> Children { get; set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        // The index of the selected segment. Setting it (in code or by a tap) raises OnSegmentSelected when it changes.
        public int SelectedSegment
        {
            get { return (int)GetValue(SelectedSegmentProperty); }
            set { SetValue(SelectedSegmentProperty, value); }
        }

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        public event EventHandler<SegmentSelectEventArgs> OnSegmentSelected;

        // The user taps a segment (by index, or by its text): it becomes the selected one. False when there is no such segment or the control is disabled.
        public bool SendSegmentTapped(int index)
        {
            if (!IsEnabled || index < 0 || index >= Children.Count)
                return false;
            SelectedSegment = index;
            return true;
        }

        public bool SendSegmentTapped(string text)
        {
            int index = Children.Select(c => c.Text).ToList().IndexOf(text);
            return index >= 0 && SendSegmentTapped(index);
        }

        public void RaiseSelectionChanged()
        {
            OnSegmentSelected?.Invoke(this, new SegmentSelectEventArgs { NewValue = SelectedSegment });
        }

        void OnItemsSourceChanged(IEnumerable items)
        {
            Children = items?.Cast<object>().Select(item => new SegmentedControlOption { Text = item?.ToString(), Item = item }).ToList() ?? new List<SegmentedControlOption>();
        }
    }
}
