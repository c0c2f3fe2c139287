// Stand-in for Plugin.CurrentActivity: holds the activity the app says is current.
namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        class CurrentActivityImplementation : ICurrentActivity
        {
            /// <summary>
            /// Never updated by the activity lifecycle here, unlike the plugin after Init.
            /// </summary>
            public Android.App.Activity Activity { get; set; }
        }
    }
}
