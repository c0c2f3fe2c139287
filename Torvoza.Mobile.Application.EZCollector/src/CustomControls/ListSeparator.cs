/*
 * A light grey view one unit high, used as a thin horizontal divider.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class ListSeparator : ContentView
    {

        public ListSeparator()
        {
            this.HeightRequest = 1;
            this.BackgroundColor = Color.FromHex("#EEEEEE");
        }
    }
}
