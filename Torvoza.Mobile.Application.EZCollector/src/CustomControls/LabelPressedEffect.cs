/*
 * A Label subtype whose only change is black text, set in the constructor.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class LabelPressedEffect : Label
    {
        public LabelPressedEffect() : base()
        {
            TextColor = Color.Black;
        }
    }
}
