/*
 * Code-behind for the project list page, which turns list selections and taps into loading a
 * project and switching to the collect tab. The view model is fetched with this page as its
 * navigator and binding context, and the collect-mode flag lives on the shared collect manager.
 * When the user is collecting, or the project exists only remotely, selection changes are reverted
 * and the tap that follows is ignored through a small counter. Logout and cleanup reset that
 * shared state, and cleanup drops the sync-finished subscription.
 */
using System;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using FFImageLoading.Svg.Forms;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DepLang = Torvoza.Mobile.Application.EZCollector.Resources.Language;
using DataManager = Torvoza.Mobile.Application.EZCollector.DataManagement.CollectManager;
using AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.DataManagement;

namespace Torvoza.Mobile.Application.EZCollector.Views.Project
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectPage : ContentPage, ICollectorNavigation, ICollectorAlertMessage
    {        
        /// <summary>
        /// Reads and writes the flag on the shared collect manager, not on this page, so any other
        /// code using that manager sees the same collect mode.
        /// </summary>
        private bool IsInCollectMode
        {
            get
            {
                return Manager.IsInCollectMode;
            }
            set
            {
                Manager.IsInCollectMode = value;
            }
        }
        private readonly ProjectViewModel m_Model;
        private readonly DataManager Manager = DataManager.Instance();
        private readonly AppSettings AppSettings = AppSettings.Singleton();
        /// <summary>
        /// Tap-suppression counter set by the selection handler; a value of 2 makes the next tap
        /// drop to 1 and return, and the tap after that drops to 0 and is handled normally.
        /// </summary>
        private int m_GoToCollectIfZero;
        private bool m_FirstTimeLoad = true;
        public ProjectPage()
        {
            InitializeComponent();
            // The item template is assigned before the binding context so the bound list is
            // rendered with it.
            listProjects.ItemTemplate = CreateProjectItemTemplate();
            m_Model = ViewModelManager.GetProjectViewModel(this);
            BindingContext = m_Model;
            m_Model.Initialize(this);
            buttonSync.SvgSource = SvgImageSource.FromFile("button_Project_Synchronize.svg");
            // After a sync the list selection is restored from the view model's selected project;
            // this runs on the main thread because the message may come from a background sync.
            MessagingCenter.Subscribe<ProjectViewModel>(this, "SyncFinished", (ProjectViewModel sender) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    listProjects.SelectedItem = m_Model.SelectedProjectInfo;
                });
            });
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            MessagingCenter.Send(this, "ProjectViewAppeared");
            NavigationPage.SetHasNavigationBar(this, false);
            // The flag limits the UWP power-settings popup to the first appearance of this page
            // instance.
            if (m_FirstTimeLoad)
            {
                // OS specific shenanigans
                if (Device.RuntimePlatform is Device.UWP && !AppSettings.DoNotShowPowerOptionsWarning)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushPopupAsync(new PowerSettingsPopup());
                    });
                }
                m_FirstTimeLoad = false;
            }
        }
        public async Task NavigateTo(string navigateIdentifier, object optionalParameter = null)
        {
            // Unknown identifiers fall through and do nothing.
            switch (navigateIdentifier)
            {
                case "LoginPopup":
                    await Navigation.PushPopupAsync(new LoginPopup());
                    break;
                case "Collect":
                    // The page must be hosted in a TabbedPage whose second child is the collect
                    // tab; with any other parent, tabbedPage is null and the next line throws.
                    var tabbedPage = (Parent as TabbedPage);
                    tabbedPage.CurrentPage = tabbedPage.Children[1];
                    break;
            }
        }
        // invokes xamarin display alert on main thread with option of cancel    true means yes / ok , false means cancel
        public async Task<bool> DisplayAlertMessage(string title, string message, string ok, string cancel = null)
        {
            // Stays true for the one-button form, so callers always get true when no cancel text
            // is passed.
            bool result = true;
            if (cancel == null)
                await Device.InvokeOnMainThreadAsync(async () => await base.DisplayAlert(title, message, ok));
            else
                await Device.InvokeOnMainThreadAsync(async () => result = await base.DisplayAlert(title, message, ok, cancel));
            return (result);
        }
        private async void ProjectListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var projectInfo = (ProjectInfo)((ListView)sender).SelectedItem;


            if (IsInCollectMode || (projectInfo != null && projectInfo.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY)) // if selecting a different project while in collect mode, revert and go to collect + pop-up
            {
                // Only a change to a different project is reverted; reselecting the current one
                // passes through to the tap handler.
                if (projectInfo != m_Model.SelectedProjectInfo)
                {
                    ((ListView)sender).SelectedItem = m_Model.SelectedProjectInfo;
                    // Setting the selection back above raises this handler again with the model's
                    // project, which is equal and so ignored, and the tap that follows the user's
                    // selection is suppressed by this counter.
                    m_GoToCollectIfZero = 2;
                    if(IsInCollectMode)
                    {
                        await DisplayAlertMessage(DepLang.Alert_UnsavedChanges_Title, DepLang.Alert_ProjectChange_IsCollecting, DepLang.Alert_GenericOK);
                        await NavigateTo("Collect");
                    }
                    else if (await DisplayAlertMessage("", DepLang.Project_NotAvailableLocally_Message, DepLang.Project_DownloadNow, DepLang.Project_DownloadLater)) // do auto sync
                    {
                        // The manual sync runs on a thread-pool task, and the handler waits for it
                        // to finish.
                        await Task.Run(async () =>
                        {
                            await m_Model.DoManualSync();
                        });
                    }
                }
                return;
            }

        }
        private async void ProjectListView_ItemTapped(object sender, ItemTappedEventArgs e) // handles much of the logic associated with tapping / clicking a project in the projects list
        {
            // Example: after a revert the counter is 2, so this tap sets it to 1 and returns; on
            // the next tap 1 is not above 1, so it becomes 0 and the tap goes through.
            m_GoToCollectIfZero = (m_GoToCollectIfZero > 1) ? (m_GoToCollectIfZero - 1) : 0; // if revert from selection happened, ignore tap. If no, do nothing.
            if (m_GoToCollectIfZero != 0)
            {
                return;
            }

            var selectedProjectInfo = (ProjectInfo)((ListView)sender).SelectedItem; // handles the case where user is tapping a project that's already selected
                                                                                    // and the session feature is already displayed

            if (selectedProjectInfo != m_Model.SelectedProjectInfo) // handles case where they select a different project and thus they try to collect in a different project
            {
                m_Model.SelectedProjectInfo = selectedProjectInfo;
                // Passing true asks the view model to handle a newly chosen project, while the
                // already-selected case below passes false.
                await m_Model.GetDataForSelectedProject(true);
            }
            else if (!IsInCollectMode) // handles case when no other project was previously selected.
            {
                await m_Model.GetDataForSelectedProject(false);
                // Sessions are only updated for projects whose data is available locally without
                // issues.
                if (selectedProjectInfo != null && selectedProjectInfo.DataSentStatus != LocalDataTransferStatusEnum.LOCAL_ISSUES && selectedProjectInfo.DataSentStatus != LocalDataTransferStatusEnum.REMOTE_ONLY)
                {
                    Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndNoLock);
                }
            }


            if (selectedProjectInfo == null) // user has deselected their project, and we are presumably just updating UI elements... Do not go into collect page.
            {
                return;
            }
            await NavigateTo("Collect"); // if after all this, the selected project is not null, open up the collect page
        }

        private async void LogoutClicked(object sender, EventArgs e)
        {
            if (IsInCollectMode) // Inform user they can't login while collecting.
            {
                await DisplayAlertMessage(DepLang.Alert_UnsavedChanges_Title, DepLang.Alert_Logout_IsCollecting, DepLang.Alert_GenericOK);
                await NavigateTo("Collect");
            }
            else
            {
                if (await DisplayAlert(DepLang.Alert_GenericTitle,
                    DepLang.MainPage_LogoutWarning,
                    DepLang.Alert_GenericOK,
                    DepLang.Alert_GenericCancel))
                {
                    var appSettings = AppSettings.Singleton();
                    // Setting the last login to MinValue clears the stored login date, so the
                    // saved login no longer carries a recent value.
                    appSettings.DateOfLastLogin = DateTime.MinValue;
                    var newLoginPager = new LoginView()
                    {
                    };
                    // Logout requires the parent to be a MainView; the cast throws otherwise.
                    var mainView = (MainView)Parent;
                    mainView.CleanUpBeforePop();
                    MessagingCenter.Send(this, "SyncBeforeLogout");
                    if (appSettings.GNSS.ConnectionType == Library.GNSSDriver.GNSSDriverConnectionType.ceBluetooth)
                        Torvoza.Mobile.Application.EZCollector.GNSS.GNSSManager.Singleton().Stop();
                    // The login view is inserted beneath the main view and the main view is then
                    // popped, so the login view is what remains on the navigation stack.
                    Navigation.InsertPageBefore(newLoginPager, mainView);
                    await Navigation.PopAsync();

                }
            }
        }
        /// <summary>
        /// Clears the shared collect-mode flag and the model's selected project, then stops
        /// listening for SyncFinished so that handler is not run again for this page.
        /// </summary>
        public void CleanupBeforePop()
        {
            IsInCollectMode = false;
            m_Model.SelectedProjectInfo = null;


            MessagingCenter.Unsubscribe<ProjectViewModel>(this, "SyncFinished");
        }

    }
}
