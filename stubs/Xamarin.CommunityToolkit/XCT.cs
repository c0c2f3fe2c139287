// Stands in for Xamarin.CommunityToolkit.Helpers.XCT: the toolkit's initialization, which has nothing to set up here.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static bool IsInitialized { get; private set; }

        public static void Init()
        {
            IsInitialized = true;
        }
    }
}
