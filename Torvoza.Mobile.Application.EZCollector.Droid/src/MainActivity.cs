/*
 * Starts the Android app and hosts the Xamarin.Forms App. The launcher activity switches from the
 * splash theme to the main theme and initializes NFC, popups, WebView, Essentials, barcode
 * scanning and image plugins before loading the Forms app. It then installs the toolbar with a
 * back arrow. Toolbar Home taps and hardware back presses are routed through the top page of the
 * Forms navigation stack, so intercepting pages can run their own back action. The lifecycle
 * overrides forward resume, new-intent and permission events to the NFC and Essentials plugins,
 * and OnDestroy stops background location.
 */
using Android.App;
using AndroidX.AppCompat.Widget;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Xamarin.Forms.Platform.Android;
using Torvoza.Mobile.Application.EZCollector;
using Xamarin.Forms;
using Plugin.NFC;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using Rg.Plugins.Popup;
using Xam.Plugin.WebView.Droid;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Xamarin.Essentials;
using ZXing.Net.Mobile.Forms.Android;
using FFImageLoading.Forms.Platform;
using FFImageLoading.Svg.Forms;
using AndroidX.Core.Content;
using Torvoza.Mobile.Application.EZCollector.Droid.Interface;
using Plugin.CurrentActivity;
using System.Linq;

namespace Torvoza.Mobile.Application.EZCollector.Droid
{
    [Activity(Label = "OnPOZ Collect", Theme = "@style/splashscreen", Icon = "@mipmap/icon", MainLauncher = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        [System.Security.SecuritySafeCritical]
        protected override void OnCreate(Bundle bundle)
        {
            Window.RequestFeature(WindowFeatures.ActionBar);
            // Switching from the splash theme named in the Activity attribute must happen before
            // base.OnCreate builds the window.
            SetTheme(Resource.Style.MainTheme);
            // These layout resources must be set before Forms.Init and LoadApplication create the
            // tabbed and navigation pages that use them.
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            CrossNFC.Init(this);
            base.OnCreate(bundle);
            // The handler approves a server certificate only when platform validation reported no
            // SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback += delegate (object o, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                return errors == SslPolicyErrors.None;
            };
            Popup.Init(this);
            FormsWebViewRenderer.Initialize();
            Xamarin.Essentials.Platform.Init(this, bundle);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            CachedImageRenderer.Init(true); //enable enhanced FFImage functions
            var ignore = typeof(SvgCachedImage); //Initiate SVG parser


            #region ENABLE WEBVIEW DEBUGGING
            // Remote WebView debugging is turned on only when the app was built with the
            // Debuggable flag.
            Android.Webkit.WebView.SetWebContentsDebuggingEnabled((ApplicationInfo.Flags & Android.Content.PM.ApplicationInfoFlags.Debuggable) != 0);
            #endregion

            Forms.Init(this, bundle);

            LoadApplication(new App());

            //ALLOWS SUPPORT FOR PREDEFINED TOOLBARS
            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            // The toolbar can be looked up only after LoadApplication has inflated the Forms
            // layout that contains it.
            SetSupportActionBar(toolbar);
            //Below is for displaying back arrow on Toolbar   
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);

            // Records this activity with the CurrentActivity plugin so plugin and service code can
            // reach the running activity.
            CrossCurrentActivity.Current.Activity = this;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {            
            // Forwarding the result to Xamarin.Essentials lets its pending permission requests
            // complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        [System.Security.SecuritySafeCritical]
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                var last = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
                // Matching uses the immediate base class only, so a page two levels below
                // ContentPageWithBackIntercept falls through to the default handling.
                if (last.GetType().BaseType == typeof(ContentPageWithBackIntercept))
                {
                    ContentPageWithBackIntercept contentPage = (ContentPageWithBackIntercept)last;
                    if (contentPage != null && contentPage.CustomBackButtonAction != null && contentPage.EnableBackButtonOverride == true)
                    {
                        contentPage?.CustomBackButtonAction.Invoke();
                        // The page's own back action replaces navigation, and false is returned
                        // instead of calling the base handler.
                        return false;
                    }
                }
                else if (last.GetType().BaseType == typeof(TabbedPageWithBackIntercept))
                {
                    TabbedPageWithBackIntercept tabbedPage = (TabbedPageWithBackIntercept)last;
                    if (tabbedPage != null && tabbedPage.CustomBackButtonAction != null && tabbedPage.EnableBackButtonOverride == true)
                    {
                        tabbedPage?.CustomBackButtonAction.Invoke();
                        return false;
                    }
                }
                return base.OnOptionsItemSelected(item);
            }
            return base.OnOptionsItemSelected(item);
        }

        [System.Security.SecuritySafeCritical]
        public override void OnBackPressed()
        {
            // The hardware back key follows the same page checks as the toolbar Home button.
            Page last = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
            if (last.GetType().BaseType == typeof(ContentPageWithBackIntercept))
            {
                ContentPageWithBackIntercept contentPage = (ContentPageWithBackIntercept)last;
                if (contentPage != null && contentPage.CustomBackButtonAction != null && contentPage.EnableBackButtonOverride == true)
                    contentPage?.CustomBackButtonAction.Invoke();
                else
                    Popup.SendBackPressed(base.OnBackPressed);
            }
            else if (last.GetType().BaseType == typeof(TabbedPageWithBackIntercept))
            {
                TabbedPageWithBackIntercept tabbedPage = (TabbedPageWithBackIntercept)last;
                if (tabbedPage != null && tabbedPage.CustomBackButtonAction != null && tabbedPage.EnableBackButtonOverride == true)
                    tabbedPage?.CustomBackButtonAction.Invoke();
                else
                    Popup.SendBackPressed(base.OnBackPressed);
            }
            else
                Popup.SendBackPressed(base.OnBackPressed);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            BackgroundLocationServiceAndroid locationServiceAndroid = new BackgroundLocationServiceAndroid();
            locationServiceAndroid.Stop();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The NFC plugin needs each resume to restart listening for tags.
            Plugin.NFC.CrossNFC.OnResume();
        }

        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
            // Because LaunchMode is SingleTop, an NFC tag intent arrives here rather than starting
            // a new activity, so it is passed to the plugin.
            Plugin.NFC.CrossNFC.OnNewIntent(intent);
        }
    }
}
