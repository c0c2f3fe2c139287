/*
 * Exposes the app's fixed internal name and its display name.
 */
namespace Torvoza.Mobile.Application.EZCollector
{
    public partial class App
    {
        public static string AppName       { get { return "OnPOZCollect"; } }
        public static string AppNameToShow { get { return "OnPOZ Collect"; } }
    }
}
