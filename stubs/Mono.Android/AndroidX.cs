// Stand-in for the AndroidX support libraries the app calls: the app-compat activity with its action bar, the toolbar and the notification builder.
namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Android.Content.Context context) : base(context) { }
    }
}

namespace AndroidX.AppCompat.App
{
    public class ActionBar : Java.Lang.Object
    {
        public bool DisplayHomeAsUp { get; private set; }
        public bool DisplayShowHome { get; private set; }
        public bool DisplayShowTitle { get; private set; }

        public void SetDisplayHomeAsUpEnabled(bool enabled) { DisplayHomeAsUp = enabled; }
        public void SetDisplayShowHomeEnabled(bool enabled) { DisplayShowHome = enabled; }
        public void SetDisplayShowTitleEnabled(bool enabled) { DisplayShowTitle = enabled; }
    }

    public class AppCompatActivity : Android.App.Activity
    {
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Widget.Toolbar toolbar)
        {
            SupportActionBar = toolbar == null ? null : new ActionBar();
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Android.App.Notification m_Notification = new Android.App.Notification();

            public Builder(Android.Content.Context context, string channelId) { m_Notification.ChannelId = channelId; }

            public Builder SetContentTitle(string title) { m_Notification.Title = title; return this; }
            public Builder SetContentText(string text) { m_Notification.Text = text; return this; }
            public Builder SetSmallIcon(int icon) { m_Notification.SmallIcon = icon; return this; }
            public Builder SetContentIntent(Android.App.PendingIntent intent) { m_Notification.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { m_Notification.Ongoing = ongoing; return this; }
            /// <summary>
            /// Returns the one Notification that the builder fills, so setters called later change
            /// a notification already built; AndroidX builds a new Notification on each call.
            /// </summary>
            public Android.App.Notification Build() => m_Notification;
        }
    }
}
