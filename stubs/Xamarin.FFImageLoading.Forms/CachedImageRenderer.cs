// Stands in for FFImageLoading.Forms.Platform.CachedImageRenderer (Android): its Init, with nothing to set up here.
namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(bool? enableFastRenderer)
        {
            IsInitialized = true;
        }
    }
}
