using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Views;
using Torvoza.Mobile.Application.EZCollector.Web;

namespace Torvoza.Mobile.Application.EZCollector
{
    public partial class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// This is the age limit for the saved login: 7 days or more since DateOfLastLogin forces
        /// the login view.
        /// </summary>
        const double MAX_DAYS_SINCE_LAST_LOGIN = 7;  //7 Days

        public App()
        {
            InitializeComponent();

            // The flags are set before any page below is built, so those pages are created with
            // them.
            Device.SetFlags ( new List<string> { "QuickLayout_Experimental" } );

            // On Windows, images are looked up in the Assets folder.
            Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Application.SetImageDirectory(
            Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Windows>(), "Assets");

            var Manager = CollectManager.Instance ();

            WebServicesManager WebManager;
            WebManager = WebServicesManager.Instance ();

            var Setting = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton ();
            var BypassLogin = false;

            //Pour éviter de faire le login à chaque démarrage, si le compte a bien été sauvegarder (2.0.13 user no more saving user and password, only token...)
            //la date du dernier login est valide(moins de 7 jours), on continue avec le login.
            //En fait les web services retourne ou pas procurent un token valide qui sert à valider si l'usager peut vraiment entrer.

            var DaysSinceLastLogin = DateTime.Now - Setting.DateOfLastLogin;

            // A DateOfLastLogin in the future gives a negative span, which also passes this check.
            if ( DaysSinceLastLogin < TimeSpan.FromDays ( MAX_DAYS_SINCE_LAST_LOGIN ) )
            {
                // The constructor cannot await, so the account check runs on the thread pool and
                // Wait blocks until it ends. BypassLogin is therefore final before MainPage is
                // chosen. An exception from the lookup surfaces here wrapped in an
                // AggregateException.
                Task.Run ( async () =>
                {
                    var LastAccount = await CredentialsService.GetLastAccount ();

                    // The token is handed to the web manager only after SetClientAndUser succeeds.
                    // A null account, an invalid one or a failed set leaves BypassLogin false, and
                    // the login view is shown.
                    if ( LastAccount != null && LastAccount.IsValid () )
                        if ( await Manager.SetClientAndUser ( LastAccount ) )
                        {
                            WebManager.SetAccessToken ( LastAccount.AccessToken );
                            BypassLogin = true;
                        }
                } ).Wait ();
            }

            if ( BypassLogin )
            {
                Manager.LoginImmediate();

                MainPage = new NavigationPage(new MainView())
                {
                    BarBackgroundColor = Xamarin.Forms.Color.FromHex("#FF003A7F"),
                    BarTextColor = Xamarin.Forms.Color.White
                };
            }
            else
                MainPage = new NavigationPage(new LoginView())
                {
                    BarBackgroundColor = Xamarin.Forms.Color.FromHex("#FF003A7F"),
                    BarTextColor = Xamarin.Forms.Color.White
                };
        }

        ~App()
        {
        }

        /// <summary>
        /// Every lifecycle hook forwards to ViewModelManager first and GNSSManager second, in the
        /// same order for start, sleep and resume.
        /// </summary>
        protected override void OnStart()
        {
            // Handle when your app start

            //From OnPOZ 1.20.3
            ViewModelManager.OnStart();
            GNSSManager.Singleton ().OnStart();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps

            //From OnPOZ 1.20.3
            ViewModelManager.OnSleep();
            GNSSManager.Singleton().OnSleep();
        }

        protected override void OnResume()
        {
            // Handle when your app resumes

            //From OnPOZ 1.20.3
            ViewModelManager.OnResume();
            GNSSManager.Singleton().OnResume();
        }
    }
}
