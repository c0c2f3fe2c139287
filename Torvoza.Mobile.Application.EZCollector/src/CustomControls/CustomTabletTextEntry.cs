/*
 * An Entry subtype with no added members; its constructor only calls the base.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomTabletTextEntry : Entry
    {
        public CustomTabletTextEntry() : base()
        {

        }
    }
}
