/*
 * Two form rows built on CustomFormEntryAbstract, each with a switch and the shared WarningLabel.
 * CustomFormSwitch keeps the bindable IsOn and its own Switch in step both ways and re-raises the
 * switch's Toggled. CustomFormSwitchAndEntry wraps a switch and an entry supplied by the caller in
 * one horizontal row. It enables the entry only while the switch is on and re-raises both
 * controls' events with itself as sender.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormSwitch : CustomFormEntryAbstract
    {
        #region Property

        /// <summary>
        /// BindingMode.Default, unlike the other controls' TwoWay properties.
        /// </summary>
        public static readonly BindableProperty IsOnProperty = BindableProperty.Create("IsOn", typeof(bool), typeof(CustomFormSwitch), false, BindingMode.Default);
        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        public event EventHandler Toggled;

        public Switch ContentSwitch = new Switch
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start
        };
        #endregion
        public CustomFormSwitch()
        {

            if (Device.RuntimePlatform == Device.iOS)
            {
                ContentSwitch.OnColor = Color.FromHex("#0073FF");
            }

            ContentSwitch.Toggled += (object sender, ToggledEventArgs e) =>
            {


                // IsOn is set before Toggled is raised, so handlers read the new value.
                this.IsOn = ContentSwitch.IsToggled;
                Toggled?.Invoke(this, e);

            };
            Children.Add(ContentSwitch);
            Children.Add(WarningLabel);





        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsOnProperty.PropertyName)
            {
                // The inequality check ends the round trip switch → IsOn → switch: the switch's
                // own Toggled writes back an equal IsOn.
                if (ContentSwitch.IsToggled != IsOn)
                {
                    ContentSwitch.IsToggled = IsOn;
                }
            }

        }

        public override void ClearAllEventHandlers()
        {
            if (Toggled != null)
                foreach (var d in Toggled.GetInvocationList())
                    Toggled -= (d as EventHandler);
        }
    }
    public class CustomFormSwitchAndEntry : CustomFormEntryAbstract
    {

        #region PROPERTIES
        public Switch ContentSwitch;
        public Entry ContentEntry;
        public event EventHandler TextChanged;
        public event EventHandler Toggled;
        #endregion

        public CustomFormSwitchAndEntry(Switch ContentSwitch, Entry ContentEntry)
        {
            this.ContentSwitch = ContentSwitch;
            this.ContentEntry = ContentEntry;

            this.ContentEntry.TextColor = Color.Gray;
            // IsEnabled is read once here and again on each toggle; its later changes are not
            // applied to the entry by this class.
            this.ContentEntry.IsEnabled = IsEnabled && ContentSwitch.IsToggled;
            this.ContentSwitch.IsEnabled = IsEnabled;

            if (Device.RuntimePlatform == Device.iOS)
            {
                this.ContentSwitch.OnColor = Color.FromHex("#0073FF");
            }

            ContentSwitch.Toggled += (object sender, ToggledEventArgs e) =>
            {
                Switch switchFromSender = (Switch)sender;

                // The cast needs the switch's parent to be a StackLayout, which the row built
                // below provides. Only an exact Entry type matches, and only the first one is
                // changed.
                var children = ((StackLayout)switchFromSender.Parent).Children;
                foreach (var child in children)
                {
                    if (child.GetType().Equals(typeof(Entry)))
                    {
                        child.IsEnabled = IsEnabled && switchFromSender.IsToggled;
                        break;
                    }
                }
                Toggled?.Invoke(this, e);
            };

            // Forwards the entry's text changes with this control, not the entry, as sender.
            ContentEntry.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                TextChanged?.Invoke(this, e);
            };

            var stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Zero margin places the switch and entry row flush with the surrounding control.
            stackLayout.Margin = 0;

            stackLayout.Children.Add(ContentSwitch);
            stackLayout.Children.Add(ContentEntry);

            ContentEntry.HorizontalOptions = LayoutOptions.FillAndExpand;
            Children.Add(stackLayout);
            Children.Add(WarningLabel);

        }

        /// <summary>
        /// Removes every subscriber from both TextChanged and Toggled.
        /// </summary>
        public override void ClearAllEventHandlers()
        {
            if (TextChanged != null)
                foreach (var d in TextChanged.GetInvocationList())
                    TextChanged -= (d as EventHandler);
            if (Toggled != null)
                foreach (var d in Toggled.GetInvocationList())
                    Toggled -= (d as EventHandler);
        }
    }
}
