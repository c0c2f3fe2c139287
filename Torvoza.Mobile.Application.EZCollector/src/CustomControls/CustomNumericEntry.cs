/*
 * An Entry subtype with no added members; its constructor does nothing.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomNumericEntry : Entry
    {
        public CustomNumericEntry()
        {

        }
    }
}
