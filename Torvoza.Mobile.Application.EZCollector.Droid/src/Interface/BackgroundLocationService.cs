/*
 * Dependency-service implementation that starts and stops the Android LocationService through the
 * application context. A static flag shared by all instances guards both calls, so repeated Start
 * calls send one StartService until Stop is called.
 */
using Android.Content;
using Android.App;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Droid.Services;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.BackgroundLocationServiceAndroid))]

namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    public class BackgroundLocationServiceAndroid : IBackgroundLocationService
    {
        //Param to control if service is running
        private static bool IsRunning = false;
        public void Start()
        {
            /*Start Service only if is not running*/
            if (!IsRunning)
            {
                // The application context lets the service start without a reference to an
                // activity.
                Intent intent = new Intent(Android.App.Application.Context, typeof(LocationService));
                Android.App.Application.Context.StartService(intent);
                IsRunning = true;
            }
        }

        public void Stop()
        {
            if (IsRunning)
            {
                Intent intent = new Intent(Android.App.Application.Context, typeof(LocationService));
                Android.App.Application.Context.StopService(intent);
                // The flag changes only through Start and Stop, so a service stopped by the system
                // does not reset it.
                IsRunning = false;
            }
        }
    }
}
