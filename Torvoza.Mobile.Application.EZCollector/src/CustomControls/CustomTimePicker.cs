/*
 * A TimePicker with a TimeChanged event that is raised only through FireTimeChanged. That method
 * forwards the given sender and arguments to all subscribers.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomTimePicker : TimePicker
    {
        public event EventHandler TimeChanged;

        public void FireTimeChanged(object sender, EventArgs e)
        {
            TimeChanged?.Invoke(sender, e);
        }

        public CustomTimePicker() : base()
        {

        }
    }
}
