using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    /// <summary>
    /// The round GNSS collect button of the collect page: a RoundSwitchButton (on while collecting) that shows
    /// the progress of an averaged collect as a ring, and an alarm or no-GNSS state on its border.
    /// The ring is drawn by the platform renderer; here the state is kept in bindable properties.
    /// </summary>
    public class RoundCollectButton : RoundSwitchButton
    {
        /// <summary>
        /// Picked in OnPropertyChanged from NoGNSS and IsInAlarm.
        /// </summary>
        static readonly Color NORMAL_BORDER_COLOR = Color.FromHex("#383838");
        static readonly Color ALARM_BORDER_COLOR = Color.FromHex("#FF3333");
        static readonly Color NO_GNSS_BORDER_COLOR = Color.FromHex("#AAAAAA");

        public static readonly BindableProperty IsInAlarmProperty =
            BindableProperty.Create("IsInAlarm", typeof(bool), typeof(RoundCollectButton), false, BindingMode.OneWay);

        public bool IsInAlarm
        {
            get { return (bool)GetValue(IsInAlarmProperty); }
            set { SetValue(IsInAlarmProperty, value); }
        }

        public static readonly BindableProperty NoGNSSProperty =
            BindableProperty.Create("NoGNSS", typeof(bool), typeof(RoundCollectButton), false, BindingMode.OneWay);

        public bool NoGNSS
        {
            get { return (bool)GetValue(NoGNSSProperty); }
            set { SetValue(NoGNSSProperty, value); }
        }

        /// <summary>Progress of the collect, 0 to 1 (CollectViewModel.CollectProgress).</summary>
        public static readonly BindableProperty ProgressProperty =
            BindableProperty.Create("Progress", typeof(double), typeof(RoundCollectButton), 0.0, BindingMode.OneWay);

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        /// <summary>
        /// TwoWay, unlike the other state properties, so a value set on the control is written back
        /// to the bound source.
        /// </summary>
        public static readonly BindableProperty IsProgressVisibleProperty =
            BindableProperty.Create("IsProgressVisible", typeof(bool), typeof(RoundCollectButton), false, BindingMode.TwoWay);

        public bool IsProgressVisible
        {
            get { return (bool)GetValue(IsProgressVisibleProperty); }
            set { SetValue(IsProgressVisibleProperty, value); }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // SourceOff is captured once, from a Source set while off. Later Source changes leave
            // it as it is.
            if (propertyName == SourceProperty.PropertyName)
            {
                // the collect page sets Source as the image of the "off" state and SourceOn only
                if (SourceOff == null && !IsOn)
                    SourceOff = Source;
            }
            else if (propertyName == IsInAlarmProperty.PropertyName || propertyName == NoGNSSProperty.PropertyName)
            {
                // No GNSS takes precedence over alarm, so with both set the border takes
                // NO_GNSS_BORDER_COLOR. Until either property changes, the border keeps what the
                // base class set.
                BorderColor = NoGNSS ? NO_GNSS_BORDER_COLOR : (IsInAlarm ? ALARM_BORDER_COLOR : NORMAL_BORDER_COLOR);
            }
        }
    }
}
