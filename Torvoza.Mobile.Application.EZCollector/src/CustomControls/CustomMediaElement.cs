/*
 * A Xamarin Community Toolkit MediaElement subtype with no added members or behavior.
 */
using Xamarin.CommunityToolkit.UI.Views;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomMediaElement : MediaElement
    {
        public CustomMediaElement() : base()
        {

        }
    }
}
