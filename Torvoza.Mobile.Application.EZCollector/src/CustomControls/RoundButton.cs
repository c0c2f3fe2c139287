/*
 * Image button drawn as a bordered round shape that forwards taps to a bindable command with an
 * optional parameter. Each handled click starts a 500 ms guard that drops further taps, and every
 * size change resets the corner radius to half the width.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class RoundButton : ImageButton
    {
        public static readonly BindableProperty TappedCommandProperty =
            BindableProperty.Create("TappedCommand", typeof(ICommand), typeof(RoundButton), null, BindingMode.OneWay, null, null, null, null, null);

        public ICommand TappedCommand
        {
            get { return (ICommand)GetValue(TappedCommandProperty); }
            set { SetValue(TappedCommandProperty, value); }
        }

        public static readonly BindableProperty TappedCommandParameterProperty =
            BindableProperty.Create("TappedCommandParameter", typeof(object), typeof(RoundButton), null, BindingMode.OneWay, null, null, null, null, null);

        public object TappedCommandParameter
        {
            get { return GetValue(TappedCommandParameterProperty); }
            set { SetValue(TappedCommandParameterProperty, value); }
        }

        public RoundButton()
        {
            BackgroundColor = Color.Transparent;
            BorderWidth = 1;
            BorderColor = Color.FromHex("#383838");
            CornerRadius = 20;

            Clicked += RoundButton_Clicked;
        }

        /// <summary>
        /// Shared with subclasses: true from a handled click until its 500 ms wait ends, and any
        /// click in that window returns at once.
        /// </summary>
        protected bool isTapped = false;
        protected virtual async void RoundButton_Clicked(object sender, EventArgs e)
        {
            if (isTapped) return;
            isTapped = true;

            // The command runs only when one is bound and CanExecute accepts the current
            // parameter; the guard is armed either way.
            if (TappedCommand != null && TappedCommand.CanExecute(TappedCommandParameter))
            {
                TappedCommand.Execute(TappedCommandParameter);
            }

            await System.Threading.Tasks.Task.Delay(500);
            isTapped = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Half the width, rounded by Convert.ToInt32 with banker's rounding: width 40 gives 20
            // and width 45 gives 22. The result is a circle when height equals width.
            this.CornerRadius = Convert.ToInt32(width / 2);
        }
    }
}
