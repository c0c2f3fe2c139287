/*
 * Opens the app's store listing: first through the store app's market URI, and if no activity can
 * handle that, through the Google Play web address built from App.AppName.
 */
using Android.Content;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Android.Net;
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.OpenGooglePlayAndroid))]


namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    class OpenGooglePlayAndroid : IOpenAppStore
    {
        public void Open()
        {
            try
            {
                var intent = new Intent(Intent.ActionView, Uri.Parse("market://details?id=com.torvoza.onpozcollect"));
                intent.AddFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                // Reached only when the market URI has no handler, for example on a device without
                // the store app.
                var intent = new Intent(Intent.ActionView, Uri.Parse("http://play.google.com/store/apps/details?id=" + App.AppName));
                intent.AddFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(intent);
            }
        }
    }
}
