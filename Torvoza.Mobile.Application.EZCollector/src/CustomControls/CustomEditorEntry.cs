/*
 * An Editor subtype with no added members; it behaves as the base control.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomEditorEntry : Editor
    {
        public CustomEditorEntry() : base()
        {

        }
    }
}
