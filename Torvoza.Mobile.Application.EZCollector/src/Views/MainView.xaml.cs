/*
 * Hosts the app's main tabbed screen with project, collect, GNSS status and settings tabs, and
 * controls what the back button and logout do from it. The constructor sets per-platform tab
 * icons, turns off swipe paging, stops the Android background location service and subscribes to
 * MessagingCenter messages from the view models and the GNSS helper. Collect mode is not stored
 * here: it lives in the CollectManager singleton, so other code that changes the manager changes
 * what this page sees. Both logout paths run CleanUpBeforePop, wait 500 ms, clear the last login
 * date, then put a LoginView under this page and pop, so the app lands on login.
 */
using Plugin.Media;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Rg.Plugins.Popup.Extensions;
using Torvoza.Mobile.Library.GNSSDriver;
using DepLang = Torvoza.Mobile.Application.EZCollector.Resources.Language;

namespace Torvoza.Mobile.Application.EZCollector.Views
{
    using CustomControls;
    using DataManagement;
    using Torvoza.Mobile.Application.EZCollector.GNSS;
    using Interfaces;
    using ViewModels;
    using ViewModels.GNSS;
    using GNSS;
    using GNSS_Status = ViewModels.GNSS;
    using Settings;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainView : TabbedPageWithBackIntercept
    {
        /* Properties
         * ---------------------*/
        private bool IsInCollectMode
        {
            get
            {
                // Reads and writes go straight to the shared manager, so the value reflects
                // changes made anywhere else through CollectManager.
                return Manager.IsInCollectMode;
            }

            set
            {
                Manager.IsInCollectMode = value;
            }
        }

        /// <summary>
        /// Set by "IsLoadingProjectData" and cleared by "ProjectDataLoaded"; while it is true, back
        /// on the collect tab does not switch to the project tab.
        /// </summary>
        private bool IsLoadingProject = false;

        /* Members
         * ---------------------*/
        private readonly CollectManager Manager = CollectManager.Instance();
        private readonly GNSSHelperClient GNSSHelper = GNSSHelperClient.Singleton();
        private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();


        /* Methods
         * ---------------------*/
        public MainView()
        {
            /* Language & Layout Initialization
             * --------------------------------------+*/
            InitializeComponent();

            /*** Tabbed Page ***
             * --------------------------------------+*/

            NavigationPage.SetBackButtonTitle(this, string.Empty);

            // On Windows, tab headers show icons at a fixed 30 by 30 size.
            this.On<Xamarin.Forms.PlatformConfiguration.Windows>().SetHeaderIconsEnabled(true);
            this.On<Xamarin.Forms.PlatformConfiguration.Windows>().SetHeaderIconsSize(new Size(30, 30));

            // Android get set by image
            switch (Device.RuntimePlatform)
            {
                // Android and UWP use the same icon files; iOS uses the _ios variants.
                case Device.Android:
                    projectPage.IconImageSource = ImageSource.FromFile("folder.png");
                    collectPage.IconImageSource = ImageSource.FromFile("collect.png");
                    gnssStatusPage.IconImageSource = ImageSource.FromFile("gps.png");
                    settingsPage.IconImageSource = ImageSource.FromFile("settings.png");
                    break;

                case Device.iOS:
                    projectPage.IconImageSource = ImageSource.FromFile("folder_ios.png");
                    collectPage.IconImageSource = ImageSource.FromFile("collect_ios.png");
                    gnssStatusPage.IconImageSource = ImageSource.FromFile("gps_ios.png");
                    settingsPage.IconImageSource = ImageSource.FromFile("settings_ios.png");
                    break;

                case Device.UWP:
                    projectPage.IconImageSource = ImageSource.FromFile("folder.png");
                    collectPage.IconImageSource = ImageSource.FromFile("collect.png");
                    gnssStatusPage.IconImageSource = ImageSource.FromFile("gps.png");
                    settingsPage.IconImageSource = ImageSource.FromFile("settings.png");
                    // UWP also gets explicit tab bar and tab text colors.
                    this.BarBackgroundColor = Color.FromHex("#FFF0F0F0");
                    this.SelectedTabColor = Color.Black;
                    this.UnselectedTabColor = Color.DarkGray;
                    break;
            }

            // Resets the shared collect-mode flag each time this page is built, e.g. after a fresh
            // login.
            IsInCollectMode = false;

            // GNSS
            GNSSHelper.ActiveWhileAsleep = false;

            // Only Android runs the background location service, which is stopped together with
            // turning off GNSS activity while asleep.
            if (Device.RuntimePlatform == Device.Android)
            {
                DependencyService.Get<IBackgroundLocationService>().Stop();
            }

            // With swipe paging off, tabs change only through the tab bar or code.
            On<Xamarin.Forms.PlatformConfiguration.Android>()
                .SetIsSwipePagingEnabled(false);
            // PageChanged recomputes the back-button override on every tab switch.
            CurrentPageChanged += PageChanged;

            // This local is what the back-button lambda below captures.
            var Manager = CollectManager.Instance();


            /* Custom Back button behaviour Android & iOS
             * --------------------------------------+*/
            EnableBackButtonOverride = false;
            // Picks an action by tab: from settings or GNSS status, go to the project tab if the
            // selected project is empty, else the collect tab. From collect, cancel a capture,
            // else close the top popup, else go to the project tab unless a project is loading.
            // Anywhere else, block logout while collecting, or ask before logging out.
            CustomBackButtonAction = async () =>
            {
                // Sent on every back press, before any branch runs.
                MessagingCenter.Send(this, "MayLogout");

                //Back from settings or gps screen
                if (CurrentPage.GetType() == typeof(Settings.MainSettingsPage) || CurrentPage.GetType() == typeof(GnssStatusPage))
                {
                    // Children[0] is the project tab and Children[1] the collect tab; reordering
                    // the tabs breaks these jumps.
                    if (Manager.MySelectedProject.IsEmptyProject)
                    {
                        this.CurrentPage = Children[0];
                    }
                    else
                    {
                        this.CurrentPage = Children[1];
                    }
                }
                else if (CurrentPage.GetType() == typeof(Collect.CollectPage))
                {
                    if (IsInCollectMode)
                    {
                        //that's what cancels the campture, if any
                        MessagingCenter.Send(this, "CancelCollect");
                    }
                    else if(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
                    {
                        // Only the top popup is closed per back press.
                        await Navigation.PopPopupAsync();
                    } 
                    else if (!IsLoadingProject)
                    {
                        this.CurrentPage = Children[0]; // Project
                    }


                }
                else if (IsInCollectMode)
                {
                    // No cancel text is passed, so this is a single-button alert; afterwards the
                    // user is sent back to the collect tab.
                    await DisplayAlertMessage(DepLang.Alert_UnsavedChanges_Title, DepLang.Alert_Logout_IsCollecting, DepLang.Alert_GenericOK);
                    this.CurrentPage = Children[1];
                }
                else
                {
                    // DisplayAlert returns true only when OK is pressed; Cancel leaves the user on
                    // this page.
                    if (await DisplayAlert(DepLang.Alert_GenericTitle, DepLang.MainPage_LogoutWarning, DepLang.Alert_GenericOK, DepLang.Alert_GenericCancel))
                    {
                        // If a gnss process is running when logout by back button take no action on quit.
                        CleanUpBeforePop();

                        // some time is needed to close all shaders etc on the gnss process, while the help client will start anyway on new login
                        await Task.Delay(500);

                        // Clean last login date
                        Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton().DateOfLastLogin = DateTime.MinValue;

                        // The login page goes beneath this page before the pop, so the stack ends
                        // on login rather than on whatever was below.
                        var mainPage = new LoginView();

                        Navigation.InsertPageBefore(mainPage, this);
                        await Navigation.PopAsync();
                    }
                }
            };

            /* Message receivers
            * ------------------+*/
            MessagingCenter.Subscribe<ViewModels.CollectViewModel>(this, "GoToCollectMode", (sender) =>
            {
                // Entering collect mode always turns the back override on, whatever tab is
                // showing.
                this.EnableBackButtonOverride = true;
            });

            MessagingCenter.Subscribe<ViewModels.CollectViewModel>(this, "LeaveCollectMode", (sender) =>
            {
                // Leaving collect mode applies the same rule as PageChanged with collect mode off:
                // override everywhere except the project tab.
                this.EnableBackButtonOverride = (CurrentPage.GetType() != typeof(Project.ProjectPage));
            });

            MessagingCenter.Subscribe<ProjectViewModel>(this, "IsLoadingProjectData", (sender) =>
            {
                IsLoadingProject = true;
            });

            MessagingCenter.Subscribe<ProjectViewModel>(this, "ProjectDataLoaded", (sender) =>
            {
                IsLoadingProject = false;
            });

            // For tablet if you click on a task which does not belong to a project
            MessagingCenter.Subscribe<LoginViewModel>(this, "ForceLogOut", async (sender) =>
            {
                // If a gnss process is running when logout by back button take no action on quit.
                CleanUpBeforePop();

                // Same 500 ms pause as in the back-button logout.
                await Task.Delay(500);

                // Clean last login date
                Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton().DateOfLastLogin = DateTime.MinValue;

                // Navigation changes are marshalled to the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var mainPage = new LoginView();

                    // InsertPageBefore needs this page on the stack; PopAsync is still called when
                    // the stack is empty.
                    if (Navigation.NavigationStack.Count > 0)
                    {
                        Navigation.InsertPageBefore(mainPage, this);
                    }

                    await Navigation.PopAsync();
                });
            });

            // Warn when GNSS position data is no longer received and offer to open the GNSS device page.
            MessagingCenter.Subscribe<GnssStatusViewModel>(this, "PPAnomaly", (sender) =>
            {
                // The alert and any push run on the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var stack = Navigation.NavigationStack;

                    // If NavigationStack is empty, Count is zero & we get an exception when requeting [0] within the async back (),
                    // when the app goes to background and come back to foreground exception was thrown
                    if (stack.Count > 0 && stack[stack.Count - 1].GetType() != typeof(GNSSDevicePage))
                    {
                        // The CHCNAVi73 device model gets its own message text.
                        var message = (AppSettings.GNSS.DeviceModel == GNSSDeviceModel.CHCNAVi73) ? DepLang.Alert_GNSS_PPNotReceived_CHC : DepLang.Alert_GNSS_PPNotReceived;

                        var okPressed = await DisplayAlert("", message, DepLang.Alert_GenericOK, DepLang.Alert_GenericCancel);
                        {
                            // The OK result is combined with the same top-of-stack check, so the
                            // device page is pushed only when it is not already on top.
                            if (okPressed == true && stack.Count > 0 && stack[stack.Count - 1].GetType() != typeof(GNSSDevicePage))
                            {
                                await Navigation.PushAsync(new GNSSDevicePage());
                            }
                        }
                    }
                });
            });

            // Only cleans up here; unlike ForceLogOut, no navigation to login happens.
            MessagingCenter.Subscribe<GNSSHelperClient>(this, "BackgroundProcessTerminated", (sender) =>
            {
                // If Background process dies, take no action on quit.
                CleanUpBeforePop();
            });

            // The tabbed page shows no navigation bar of its own.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        /// <summary>
        /// Adds nothing beyond the base behaviour.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Adds nothing beyond the base behaviour.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /***********************************************/
        // Update back button behaviour and notify the settings page on tab change
        private void PageChanged(object sender, EventArgs args)
        {
            // The project tab outside collect mode is the only case where the override is off.
            if (CurrentPage.GetType() == typeof(Project.ProjectPage) && !IsInCollectMode)
            {
                this.EnableBackButtonOverride = false;
            }
            else
            {
                this.EnableBackButtonOverride = true;
            }

            // The settings page is told each time it becomes the current tab.
            if (CurrentPage.GetType() == typeof(Settings.MainSettingsPage))
            {
                ((Settings.MainSettingsPage)CurrentPage).OnTabbedPageChanged();
            }
        }

        /// <summary>
        /// With cancel null, a one-button alert is shown and true is always returned. Otherwise the
        /// result is true for OK and false for cancel. Either way the dialog runs on the main
        /// thread, so callers on other threads can use it.
        /// </summary>
        public async Task<bool> DisplayAlertMessage(string title, string message, string ok, string cancel = null)
        {
            bool result = true;

            if (cancel == null)
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await DisplayAlert(title, message, ok);
                });
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    result = await DisplayAlert(title, message, ok, cancel);
                });
            }

            return result;
        }

        /// <summary>
        /// Cleans the collect, project and GNSS status child pages (not settings), then removes all
        /// seven subscriptions made in the constructor, so later messages no longer reach this
        /// page.
        /// </summary>
        public void CleanUpBeforePop()
        {
            // Cleanup before logging off
            collectPage.CleanupBeforePop();
            projectPage.CleanupBeforePop();
            gnssStatusPage.CleanupBeforePop();

            MessagingCenter.Unsubscribe<ViewModels.CollectViewModel>(this, "GoToCollectMode");
            MessagingCenter.Unsubscribe<ViewModels.CollectViewModel>(this, "LeaveCollectMode");
            MessagingCenter.Unsubscribe<ProjectViewModel>(this, "IsLoadingProjectData");
            MessagingCenter.Unsubscribe<ProjectViewModel>(this, "ProjectDataLoaded");
            // GNSS_Status aliases the ViewModels.GNSS namespace, so this is the same
            // GnssStatusViewModel type used in the subscription.
            MessagingCenter.Unsubscribe<GNSS_Status.GnssStatusViewModel>(this, "PPAnomaly");
            MessagingCenter.Unsubscribe<LoginViewModel>(this, "ForceLogOut");
            MessagingCenter.Unsubscribe<GNSSHelperClient>(this, "BackgroundProcessTerminated");
        }


    }
}
