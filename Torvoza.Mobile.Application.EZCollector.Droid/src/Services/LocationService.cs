using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using AndroidX.Core.App;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using System;

namespace Torvoza.Mobile.Application.EZCollector.Droid.Services
{
    /// <summary>
    /// The attribute adds this service to the generated Android manifest.
    /// </summary>
    [Service]
    public class LocationService : Service
    {
        /// <summary>
        /// StartForeground needs a non-zero notification id.
        /// </summary>
        const int SERVICE_RUNNING_NOTIFICATION_ID = 123;
        /// <summary>
        /// The notification builder and the channel both use this id, so a notification is shown
        /// only on a channel that exists.
        /// </summary>
        const string NOTIFICATION_CHANNEL_ID = "com.torvoza.onpozcollect";

        private GNSSHelperClient BackgroundCollector;

        public override IBinder OnBind(Intent intent)
        {
            // Returning null means clients cannot bind. The service only runs when started.
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            //We get the GNSSHelperClient GNSS object to control the resources. 
            BackgroundCollector = GNSSHelperClient.Singleton();
            //We select version Oreo
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // Below Android Oreo this block is skipped, so the service runs without a
                // foreground notification.
                var intentMainActivity = new Intent(this, typeof(MainActivity));
                // Brings an existing MainActivity to the front instead of starting a new one.
                intentMainActivity.SetFlags(ActivityFlags.ReorderToFront); //if activty instance whitout this flag , do not open

                // Create a PendingIntent from the intent
                var pendingIntent = PendingIntent.GetActivity(this, 0, intentMainActivity, PendingIntentFlags.Immutable);

                // Create a Channel Notification to set Notification object and then Notify Service 
                var notification = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
                    .SetContentTitle(Resources.GetString(Resource.String.ServiceRunningMsg))
                    .SetContentText(Resources.GetString(Resource.String.MsgToBackgroudProces))
                    .SetSmallIcon(Resource.Drawable.logo)
                    .SetContentIntent(pendingIntent) //Send intent with  PendingIntent
                    .SetOngoing(true)
                    .Build();

                var notifyManager = GetSystemService(Context.NotificationService) as NotificationManager;
                NotificationChannel notificationChannel = new NotificationChannel(NOTIFICATION_CHANNEL_ID, "On-going Notification", NotificationImportance.Min);
                notifyManager.CreateNotificationChannel(notificationChannel);

                //This build control to prevent crash app when Service is started 
                StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
                }
             // Sticky lets Android recreate the service after it is killed. It may then call
             // OnStartCommand again with a null intent.
             return StartCommandResult.Sticky; //Return value to change if app is terminated
        }

        public override void OnDestroy()
        {
            if (BackgroundCollector != null)
            {
                BackgroundCollector = null;
            }
           
            base.OnDestroy(); 
        }
        /// <summary>
        /// Called when the user removes the app's task from the recents list.
        /// </summary>
        public override void OnTaskRemoved(Intent rootIntent)
        {
            //Whene the user close the app from list recents this call .
            base.OnTaskRemoved(rootIntent);

            //To terminal GNSS connection
            BackgroundCollector.BackgroundProcessTerminated();
        }
    }
}
