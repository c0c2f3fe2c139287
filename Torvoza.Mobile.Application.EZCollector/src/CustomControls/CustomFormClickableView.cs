/*
 * Wraps a caller-supplied view, attaches a tap recognizer to it, and re-raises each tap as Tapped
 * with this control as sender; the base WarningLabel is placed after the view.
 */
using System;
using Xamarin.Forms;
namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormClickableView : CustomFormEntryAbstract
    {
        public View ContentView;//View that has Tap handler

        public event EventHandler Tapped;
        public CustomFormClickableView(View _ContentView, object TapCommandParameter)
        {
            ContentView = _ContentView;
            var tap = new TapGestureRecognizer();

            tap.CommandParameter = TapCommandParameter;
            tap.Tapped += (object sender, EventArgs e) => Tapped?.Invoke(this, e);
            ContentView.GestureRecognizers.Add(tap);

            Children.Add(ContentView);
            Children.Add(WarningLabel);
        }

        /// <summary>
        /// Removes every subscriber from Tapped using a snapshot of its invocation list; the
        /// recognizer stays attached, but its forwarding then reaches no one.
        /// </summary>
        public override void ClearAllEventHandlers()
        {
            if (Tapped != null)
            {
                var handlers = Tapped.GetInvocationList();
                foreach (var item in handlers)
                {
                    Tapped -= (EventHandler)item;
                }
            }
        }
    }
}
