/*
 * Runs the project screen. It holds the observable state the page binds to: user name, selected
 * project, loading and sync flags, progress, and the update and maintenance banners. It also
 * starts the cloud syncs for this screen. Manual syncs, app resume, messages from other view
 * models and a ten-minute timer reach DoSyncProcess, which checks the version and maintenance,
 * asks SyncDataManager what must move, then runs PerformSync under a one-slot semaphore. After a
 * full sync the project list is reread, mirrored into ProjectsListShownToUser on the main thread,
 * and the selected project is reloaded when the sync touched it. Initialize first starts the
 * timer; OnSleep stops it and OnResume restarts it.
 */
using Torvoza.Common;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Views.Project;
using Torvoza.Mobile.Application.EZCollector.Web;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    /// <summary>
    /// The constructor registers the event handlers, message subscriptions and the periodic timer.
    /// Initialize then resets the visible state and runs the first sync.
    /// </summary>
    class ProjectViewModel : ViewModelBase
    {
        /// <summary>
        /// Initialize replaces this again, so navigation and alerts go to whichever navigator was
        /// passed last.
        /// </summary>
        ICollectorNavigation m_Navigator;
        /// <summary>
        /// Obtained with an as-cast from the navigator, so it is null when the navigator does not
        /// also implement ICollectorAlertMessage.
        /// </summary>
        ICollectorAlertMessage m_AlertMessage;

        private readonly CollectManager collectManager = CollectManager.Instance();
        private readonly WebServicesManager WebManager = WebServicesManager.Instance();
        private readonly SyncDataManager m_SyncManager = SyncDataManager.Instance();
        private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();
        /// <summary>
        /// Once started, it fires every ten minutes and starts a send-only sync when the user is
        /// neither collecting nor already syncing.
        /// </summary>
        private readonly CancellableTimer m_PeriodicCheckAndSync;
        /// <summary>
        /// Created for each DoSyncProcess run after the semaphore is taken, and disposed and nulled
        /// in its finally. CancelSyncCommand therefore only has an effect while a sync is actually
        /// performing.
        /// </summary>
        private CancellationTokenSource SyncCancellationTokenSource;
        /// <summary>
        /// Initial count one: only one DoSyncProcess at a time gets past WaitAsync to PerformSync.
        /// A second caller waits until the first releases in its finally.
        /// </summary>
        private readonly SemaphoreSlim m_SyncSemaphore;
        /// <summary>
        /// Sticky: once a sync finds the selected project changed on the server, this stays true
        /// until GetDataForSelectedProject runs and clears it, even across send-only syncs that
        /// skip the reload.
        /// </summary>
        private bool m_NeedToReloadCurrentProject = false;
        /// <summary>
        /// Written by every caller of DoSyncProcess. DoManualSync reads it to build the step report
        /// and the failure alert.
        /// </summary>
        private SyncLog lastSyncLog = null;  //The result of the last sync

        private bool IsInCollectMode { get { return collectManager.IsInCollectMode; } }
        /// <summary>
        /// Set by OnResume and consumed by the next ProjectViewAppeared message, which then
        /// attempts a hard sync instead of a status check.
        /// </summary>
        public bool NeedSyncAfterResume { get; private set; } = false;
        /// <summary>
        /// MinValue makes the first DoSyncProcess run the maintenance and user info checks at once.
        /// After that they run at most once per hour.
        /// </summary>
        private DateTime m_LastMaintenanceCheck = DateTime.MinValue;

        /*********  Observable members  *********/
        private string m_SelectedProjectName = Language.Project_NoProjectSelected;
        private bool m_IsLoadingProjectData = false;
        private bool m_ProjectDataLoaded = false;
        private bool m_IsSyncing = false;
        private bool m_IsGettingSyncStatus = false;
        private SyncResultEnum m_LastSyncResult = SyncResultEnum.NONE;
        private string m_UserName = "";
        private SyncProgress m_SyncingProgress = new SyncProgress();
        private string m_SoftwareUpdateMessage = "";
        private bool m_SoftwareUpdateAvailable = false;
        private string m_CloudMaintenanceMessage = "";
        private bool m_HasCloudMaintenance = false;

        /*********  Observable properties  *********/
        public ICommand SyncCommand { get; private set; }
        public ICommand CancelSyncCommand { get; private set; }
        public ICommand GoToAppStoreCommand { get; set; }

        /// <summary>
        /// The timer is created here but not started; Initialize starts it.
        /// </summary>
        public ProjectViewModel(ICollectorNavigation navigateTo)
        {
            m_Navigator = navigateTo;
            m_AlertMessage = navigateTo as ICollectorAlertMessage;
            m_SyncSemaphore = new SemaphoreSlim(1);

            // Keeps the bound user name in step with CollectManager whenever the user changes.
            collectManager.OnUserChanged += (sender, args) =>
            {
                UserName = collectManager.UserName;
            };

            // ProjectDataLoaded only becomes true here, when a real project has been read.
            // GetDataForSelectedProject only ever sets it to false.
            collectManager.MySelectedProject.OnProjectDataRead += (sender, args) =>
            {
                if (collectManager.MySelectedProject.IsEmptyProject)
                {
                    SelectedProjectName = Language.Project_NoProjectSelected;
                    ProjectDataLoaded = false;
                }
                else
                {
                    SelectedProjectName = collectManager.MySelectedProject.Name;
                    ProjectDataLoaded = true;
                }
            };

            // A manual sync shows its result and any error alert.
            SyncCommand = new Command(async () =>
            {
                await DoManualSync();
            });

            // Cancels through the token passed to PerformSync. When no sync is running the token
            // source is null, so this does nothing.
            CancelSyncCommand = new Command(async () =>
            {
                await Task.Run(() =>
                {
                    SyncCancellationTokenSource?.Cancel();
                });
            });

            // The platform store opener is resolved through DependencyService at each tap.
            GoToAppStoreCommand = new Command(() =>
            {
                Xamarin.Forms.DependencyService.Get<IOpenAppStore>().Open();
            });

            // Raised by CollectViewModel when a feature changes. The project's feature counts are
            // refreshed locally, then the change is pushed with a quiet send-only sync on a
            // background task.
            MessagingCenter.Subscribe<CollectViewModel, string>(this, "FeatureChangedId", (sender, arg) =>
            {
                //Update the number of feature collected for the selected project
                var proj = collectManager.MyProjectsList.FirstOrDefault(p => p.ID == collectManager.MySelectedProject.ID);
                if (proj != null)
                {
                    // The list entry is looked up by ID because MyProjectsList holds ProjectInfo
                    // objects separate from MySelectedProject. Its count is copied from the
                    // selected project's tag collection.
                    proj.NbFeatures = collectManager.MySelectedProject.TagCollection.Count;
                }
                collectManager.MySelectedProject.UpdateCountByFeatureClass();

                //Then send the new data
                _ = Task.Run(async () =>
                {
                    // showResult false leaves LastSyncResult at NONE afterwards, so background
                    // sends do not flash a result on the button.
                    lastSyncLog = await DoSyncProcess(SyncModeEnum.SEND_ONLY, showResult: false);
                });
            });

            // When CollectManager removes the selected project, the selection is dropped so a
            // later sync has nothing to rebind by ID.
            MessagingCenter.Subscribe<CollectManager>(this, "SelectedProjectRemoved", (sender) =>
            {
                SelectedProjectInfo = null;
            });

            // Before logout, pending local data is pushed only if the client has an ID, is online
            // and meets the minimal version. The access token is reset in every case, even when
            // nothing is sent.
            MessagingCenter.Subscribe<ProjectPage>(this, "SyncBeforeLogout", async (sender) =>
            {
                if (collectManager.ClientID != 0 && !collectManager.OfflineMode)  //If the client is not in offline mode attempt to sync - better safe than sorry
                {
                    var lastMinimalVersion = new EZVersion(AppSettings.LastMinimalVersion);
                    var lastRunVersion = new EZVersion(AppSettings.LastRunVersion);
                    // Same version gate as DoSyncProcess: a build older than the stored minimal
                    // version does not sync.
                    if (lastRunVersion >= lastMinimalVersion)
                    {
                        //Check and see if we need to send something; this assumes that the internet connection is good, or else it will take a while to return anyway
                        await m_SyncManager.AnalyzeSyncStatus(collectManager, SyncModeEnum.SEND_ONLY);

                        //If there is something to send
                        UpdateListOfProjectsShown();

                        // Only the project list is passed, without a progress reporter, a cancel
                        // token or the selected project.
                        await m_SyncManager.PerformSync(collectManager.MyProjectsList);
                    }
                }
                WebManager.ResetAccessToken();
            });

            // After a successful login popup, a full manual sync, alerts included, runs off the
            // calling thread.
            MessagingCenter.Subscribe<LoginViewModel>(this, "PopupLoginOk", (sender) =>
            {
                //If we're here from offline mode and there is connection, try to get data
                 _ = Task.Run(async () =>
                {
                    await DoManualSync();
                });
            });

            // Runs each time the project page appears. Right after a resume a hard sync runs;
            // otherwise only a send-only status check runs to colour the list. Both are skipped
            // while a sync is running or when ProjectsHaveBeenRead is true.
            MessagingCenter.Subscribe<ProjectPage>(this, "ProjectViewAppeared", (sender) =>
            {
                if (NeedSyncAfterResume)
                {
                    // Cleared before the checks, so a resume triggers at most one attempt even
                    // when the conditions skip it.
                    NeedSyncAfterResume = false;
                    //Attempt a full Sync right away
                    if (!IsInCollectMode && !IsSyncing && !collectManager.ProjectsHaveBeenRead)
                    {
                        _ = Task.Run(async () =>
                        {
                            lastSyncLog = await DoSyncProcess(SyncModeEnum.HARD, showResult: false);
                        }); //Do on a separate thread
                    }
                }
                else
                {
                    if (!IsGettingSyncStatus && !IsSyncing && !collectManager.ProjectsHaveBeenRead)  //If nothing special's happening
                    {
                        _ = Task.Run(async () =>
                        {
                            _ = await GetSyncStatus(SyncModeEnum.SEND_ONLY);
                        });
                    }
                }
            });

            //Create timer for auto-sync checks
            m_PeriodicCheckAndSync = new CancellableTimer(TimeSpan.FromMinutes(10), () =>
            {
                // The session list is refreshed first. The send-only sync then runs on its own
                // task, so the timer callback returns at once.
                if (!IsInCollectMode && !IsSyncing)
                {
                    //Send tags automatically to the cloud
                    collectManager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.RefreshOnly); //This also checks for the last session
                    _ = Task.Run(async () =>
                    {
                        lastSyncLog = await DoSyncProcess(SyncModeEnum.SEND_ONLY, showResult: false);
                    });
                }
            }, true);
        }

        /// <summary>
        /// async void: callers cannot await it, and everything after the first await finishes after
        /// control returns to them. It resets all bound state, empties the shown list before
        /// refilling it from MyProjectsList, runs a hard sync with a visible result, then schedules
        /// the result reset and starts the timer.
        /// </summary>
        public async void Initialize(ICollectorNavigation navigateTo)
        {
            m_Navigator = navigateTo;
            m_AlertMessage = navigateTo as ICollectorAlertMessage;

            UserName = collectManager.UserName;
            SelectedProjectName = Language.Project_NoProjectSelected;
            ProjectDataLoaded = false;
            IsSyncing = false;
            IsGettingSyncStatus = false;
            ProjectsListShownToUser.Clear();

            UpdateListOfProjectsShown();

            // The sync runs through Task.Run, so the Thread.Sleep in its finally does not block
            // the caller's thread.
            await Task.Run(async () =>
            {
                lastSyncLog = await DoSyncProcess(SyncModeEnum.HARD, showResult: true);

                //Check and see if there is already something to send
                collectManager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.RefreshOnly);
            });

            // Clears the result indicator three seconds after the first sync completes.
            DelayResetSynchroButton();
            
            m_PeriodicCheckAndSync.Start();  //Start this even if we're not doing auto-sync - it may be turned on later and the call to Stop() at OnSleep() will block any error
        }

        /// <summary>
        /// Fire and forget: after three seconds LastSyncResult goes back to NONE, whatever a later
        /// sync has set in between.
        /// </summary>
        private void DelayResetSynchroButton()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(3)); // Wait for three seconds.
                LastSyncResult = SyncResultEnum.NONE;
            });
        }

        /// <summary>
        /// When the app goes to the background, the active session is recorded and the periodic
        /// sync stops.
        /// </summary>
        public override void OnSleep()
        {
            //Serialize any active session
            collectManager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.RefreshOnly);
            m_PeriodicCheckAndSync.Stop();
        }

        /// <summary>
        /// On resume, the sync is deferred to the next page appearance instead of running here. The
        /// session list is refreshed and the timer restarted.
        /// </summary>
        public override void OnResume()
        {
            NeedSyncAfterResume = true;
            //In case the app was closed without properly closing the session; very low chance - this will not create a new empty session, just check and see
            collectManager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.RefreshOnly);

            m_PeriodicCheckAndSync.Start();
        }

        public string SelectedProjectName
        {
            get { return m_SelectedProjectName; }
            set { SetProperty(ref m_SelectedProjectName, value); }
        }

        public bool IsLoadingProjectData
        {
            get { return m_IsLoadingProjectData; }
            set { SetProperty(ref m_IsLoadingProjectData, value); }
        }

        public bool ProjectDataLoaded
        {
            get { return m_ProjectDataLoaded; }
            set { SetProperty(ref m_ProjectDataLoaded, value); }
        }

        public bool IsSyncing
        {
            get { return m_IsSyncing; }
            set { SetProperty(ref m_IsSyncing, value); }
        }

        public bool IsGettingSyncStatus
        {
            get { return m_IsGettingSyncStatus; }
            set { SetProperty(ref m_IsGettingSyncStatus, value); }
        }

        /// <summary>
        /// SYNCING while DoSyncProcess holds the semaphore, then the result or NONE. This drives
        /// the sync result indicator.
        /// </summary>
        public SyncResultEnum LastSyncResult
        {
            get { return m_LastSyncResult; }
            set { SetProperty(ref m_LastSyncResult, value); }
        }

        /// <summary>
        /// Computed from ClientID on each read. Zero means no client, and DoSyncProcess likewise
        /// exits early on zero.
        /// </summary>
        public bool IsSyncAvailable
        {
            get { return (collectManager.ClientID != 0); }
        }

        //Progress
        public SyncProgress SyncingProgress
        {
            get { return m_SyncingProgress; }
            set { SetProperty(ref m_SyncingProgress, value); }
        }

        //Project List Shown to User Variables and Properties
        public ObservableCollection<ProjectInfo> ProjectsListShownToUser { get; private set; } = new ObservableCollection<ProjectInfo>();

        public string UserName
        {
            get { return m_UserName; }
            set { SetProperty(ref m_UserName, value); }
        }

        public string SoftwareUpdateMessage
        {
            get { return m_SoftwareUpdateMessage; }
            set { SetProperty(ref m_SoftwareUpdateMessage, value); }
        }

        public bool SoftwareUpdateAvailable
        {
            get { return m_SoftwareUpdateAvailable; }
            set { SetProperty(ref m_SoftwareUpdateAvailable, value); }
        }

        public string CloudMaintenanceMessage
        {
            get { return m_CloudMaintenanceMessage; }
            set { SetProperty(ref m_CloudMaintenanceMessage, value); }
        }

        public bool HasCloudMaintenance
        {
            get { return m_HasCloudMaintenance; }
            set { SetProperty(ref m_HasCloudMaintenance, value); }
        }

        /// <summary>
        /// Set from outside this class. DoSyncProcess swaps it for the matching entry of the reread
        /// project list, and the SelectedProjectRemoved message sets it to null.
        /// </summary>
        public ProjectInfo SelectedProjectInfo { get; set; }

        /// <summary>
        /// Reads the selected project's data. With ProjectChanged it first closes the old session,
        /// and on success moves to the Collect page. DoSyncProcess calls it without a change, only
        /// to reload after a sync.
        /// </summary>
        public async Task GetDataForSelectedProject(bool ProjectChanged = false)
        {
            m_NeedToReloadCurrentProject = false;  //We don't need the new data transfer in this case (download from server) since we're already doing it here

            // Sets both the bound flag and CollectManager's flag and announces loading. The
            // project stays marked not loaded until the read handler marks it loaded.
            IsLoadingProjectData = collectManager.IsLoadingProject = true;
            MessagingCenter.Send<ProjectViewModel>(this, "IsLoadingProjectData");
            ProjectDataLoaded = false;
            try
            {
                if (ProjectChanged)
                {
                    collectManager.MySelectedProject.CloseSession(); //Finish the session of the current project
                }
                // A failed read removes the entry from MyProjectsList; the shown list only catches
                // up the next time UpdateListOfProjectsShown runs.
                if (!await collectManager.MySelectedProject.ReadProjectData(SelectedProjectInfo, projectChanged: ProjectChanged))
                {
                    //The project cannot be selected, so it is taken out of the list
                    if (SelectedProjectInfo != null)
                    {
                        collectManager.MyProjectsList.Remove(SelectedProjectInfo);
                    }
                }
                else
                {
                    // Only a project change with a usable project moves to the Collect page and
                    // opens a new session. A reload after a sync stays on this page.
                    if (SelectedProjectInfo != null && SelectedProjectInfo.DataSentStatus != LocalDataTransferStatusEnum.LOCAL_ISSUES)
                    {
                        if (ProjectChanged)
                        {
                            await m_Navigator.NavigateTo("Collect");
                            collectManager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndNoLock);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally always clears both loading flags, waits one second, then signals
                // ProjectDataLoaded, whether the read succeeded, failed or threw.
                IsLoadingProjectData = collectManager.IsLoadingProject = false;

                //This delay gives Collect View Page a chance to finish up and show the new project
                await Task.Delay(1000);

                MessagingCenter.Send<ProjectViewModel>(this, "ProjectDataLoaded");
            }
        }

        //The most important function is here! Sync with the cloud. But can also call DisplayAlertMessage; gotta let the application not block
        public async Task DoManualSync()
        {
            // No sync while collecting: the user is alerted and sent back to the Collect page.
            if (IsInCollectMode)
            {
                await m_AlertMessage.DisplayAlertMessage(Language.Alert_UnsavedChanges_Title,
                    Language.Alert_Sync_IsCollecting, Language.Alert_GenericOK);
                await m_Navigator.NavigateTo("Collect");
                return;
            }

            //Can get the session is open warning for instance if we are using some other collection software
            if (AppSettings.GNSS.GNSSDriverConnectionTypeIsExternal && AppSettings.GNSS.DriverType >= Torvoza.Mobile.Library.GNSSDriver.GNSSDriverReceiverType.ceDalnofenPP &&
                collectManager.MySelectedProject.SessionIsOpen && collectManager.MySelectedProject.CurrentSession.HasData)
            {
                // Applies to external receivers of the listed driver types with an open session
                // that holds data. The session is closed when the alert returns false.
                if (!await m_AlertMessage.DisplayAlertMessage(Language.Alert_GenericTitle, Language.Alert_Collect_Finished,
                            Language.Alert_No, Language.Alert_Yes))
                {
                    collectManager.MySelectedProject.CloseSession(); //Finish the session of the current project
                }
            }

            // The result stays visible until DelayResetSynchroButton clears it three seconds
            // later.
            lastSyncLog = await DoSyncProcess(SyncModeEnum.HARD, showResult: true);

            DelayResetSynchroButton();

            // Builds a numbered report with one line per log entry, for example "1. STEP\tSuccess"
            // followed by "2. STEP\tFailure: No server response".
            string thisSyncResultText = "Sync result: " + Enum.GetName(typeof(SyncResultEnum), lastSyncLog.SyncResult) + "\n\n";
            string syncErrorString = "";
            // Any failed entry turns this false. syncErrorString keeps the message of the last
            // failure that set one, so TIMED_OUT and unlisted HTTP codes leave it at its previous
            // value, possibly empty.
            bool isSuccess = true;
            int counter = 1;
            foreach (SyncLogItem item in lastSyncLog.LogEntries)
            {
                thisSyncResultText += counter.ToString() + ". " + Enum.GetName(typeof(SyncStepEnum), item.Step) + "\t";
                if (item.IsSuccess())
                {
                    thisSyncResultText += "Success";
                }
                else
                {
                    isSuccess = false;
                    thisSyncResultText += "Failure: ";

                    //Problem: HTTP error 0 occurs when there is a pure server error (404 - file not found, 401 - access denied) OR when there is a local phone no-connection problem
                    if (item.HttpCode == 0)
                    {
                        // HTTP code 0 means there was no server status, so the local error code
                        // chooses the text.
                        switch (item.LocalErrorCode)
                        {
                            case (SyncErrorEnum.NO_RESPONSE):
                                thisSyncResultText += "No server response";
                                syncErrorString = Language.Project_Sync_NoConnection;
                                break;
                            case (SyncErrorEnum.CANCELLED):
                                thisSyncResultText += "User cancelled";
                                syncErrorString = Language.Project_Sync_UserCancelled;
                                break;
                            case (SyncErrorEnum.TIMED_OUT):
                                thisSyncResultText += "Timed out";
                                break;
                            case (SyncErrorEnum.LOCAL_EXCEPTION):
                                thisSyncResultText += "Local exception";
                                syncErrorString = Language.Project_Sync_LocalIssues;
                                break;
                            case (SyncErrorEnum.NOWIFI):
                                thisSyncResultText += "No WiFi";
                                syncErrorString = Language.Project_Sync_NoWiFi;
                                break;
                            case (SyncErrorEnum.SESSIONISOPEN):
                                thisSyncResultText += "Cannot send raw data because session is still open";
                                syncErrorString = Language.Project_Sync_SessionIsOpen;
                                break;
                            case (SyncErrorEnum.OUTOFSTORAGE):
                                thisSyncResultText += "Cannot save offline map. Check storage.";
                                syncErrorString = Language.Project_Sync_OutOfStorage;
                                break;
                            case (SyncErrorEnum.VERSION_ISSUE):
                                thisSyncResultText += "OnPOZ Collect version is too old. Cannot sync.";
                                syncErrorString = Language.Project_Sync_VersionUpgradeNeeded;
                                break;

                        }
                    }
                    else if (item.HttpCode == System.Net.HttpStatusCode.InternalServerError)  //This will happen for instance if the server AccessToken is no good anymore
                    {
                        syncErrorString = Language.Project_Sync_LoggedOutError;
                        thisSyncResultText += "Server http error code " + item.HttpCode.ToString();
                    }
                    else if (item.HttpCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // Unauthorized opens the login popup and ends the method here, so no error
                        // alert is shown even if other steps failed.
                        await m_Navigator.NavigateTo("LoginPopup", null);
                        return;  //Nothing else to do here
                    }
                    else if (item.HttpCode == System.Net.HttpStatusCode.NotFound)
                    {
                        syncErrorString = Language.Project_Sync_NoDataOnServer; //Could count on this data being erased by someone else manually.
                        thisSyncResultText += "Requested data not found on server";
                    }
                    else if (item.HttpCode == System.Net.HttpStatusCode.Conflict)
                    {
                        thisSyncResultText += "Server http error code " + item.HttpCode.ToString();
                        syncErrorString = Language.WebAPI_Error409_Conflict;
                    }
                    else if (item.HttpCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
                    {
                        thisSyncResultText += "Server http error code " + item.HttpCode.ToString();
                        syncErrorString = Language.WebAPI_Error413_RequestEntityTooLarge;
                    }
                    else if (item.HttpCode == (System.Net.HttpStatusCode)429 /*httpStatusCode.TooManyRequests*/)
                    {
                        thisSyncResultText += "Server http error code " + item.HttpCode.ToString();
                        syncErrorString = Language.WebAPI_Error429_TooManyRequests;
                    }
                    else
                    {
                        thisSyncResultText += "Server http error code " + item.HttpCode.ToString();
                    }
                }

                thisSyncResultText += "\n";
                counter++;
            }

            // One alert for the whole sync, shown only when at least one entry failed.
            if (!isSuccess)
            {
                await m_AlertMessage.DisplayAlertMessage(Language.Project_Sync_ErrorTitle, syncErrorString,
                    Language.Alert_GenericOK);
            }
        }

        //This function must not have side effects like displaying alert messages (bad threading, and endangers the app)
        public async Task<SyncLog> DoSyncProcess(SyncModeEnum syncMode, bool showResult)
        {
            //Create a throttling mechanism so that the whole sync process doesn't look like it's running too quickly to the user
            Stopwatch stopWatch = new Stopwatch();
            // The stopwatch runs until the finally block, where any time short of
            // minDelayMilliseconds is slept off. The early returns before the semaphore skip that
            // padding.
            stopWatch.Start();

            double minDelayMilliseconds = 1000; //1 second
            // The three early exits below return this log or the analysis log. Otherwise it is
            // replaced by PerformSync's log. Order: client and offline gate, version and hourly
            // maintenance checks, analysis, then the semaphore-guarded sync and UI refresh.
            SyncLog thisSyncLog = new SyncLog();

            //If the client is not in offline mode
            if (collectManager.ClientID == 0 || (collectManager.OfflineMode && syncMode == SyncModeEnum.SEND_ONLY))
            {
                //If we are coming back here, attempt another metadata check so that we may be out of offline mode when sending data
                await GetSyncStatus(SyncModeEnum.SEND_ONLY);

                // A status check still runs so the list colours stay current, but nothing is sent
                // and the result is NONE. With ClientID zero this applies to every mode; in
                // offline mode only to SEND_ONLY.
                thisSyncLog.SyncResult = SyncResultEnum.NONE;
                return thisSyncLog;
            }

            //Last software version check, and cloud maintenance check every hour
            await CheckLatestVersion();
            // For example, with the last check at 10:00, a sync at 10:45 skips this and one at
            // 11:01 runs it.
            if (DateTime.Now - m_LastMaintenanceCheck > TimeSpan.FromMinutes(60))
            {
                await CheckMaintenance();

                //Let's refresh some info here as well first
                await CheckUserInfo();
                m_LastMaintenanceCheck = DateTime.Now;
            }

            //Software version check
            EZVersion lastMinimalVersion = new EZVersion(AppSettings.LastMinimalVersion);
            EZVersion lastRunVersion = new EZVersion(AppSettings.LastRunVersion);
            // Compares against the minimal version that CheckLatestVersion just refreshed. An
            // older build returns INCOMPLETE with one VERSION_ISSUE entry, which DoManualSync maps
            // to the upgrade message.
            if (lastRunVersion < lastMinimalVersion)
            {
                SyncLogItem nextLog = new SyncLogItem(SyncStepEnum.LOCAL_SETUP, 0, SyncErrorEnum.VERSION_ISSUE, "Need to upgrade to new version", "");
                thisSyncLog.LogEntries.Add(nextLog);
                thisSyncLog.SyncResult = SyncResultEnum.INCOMPLETE;
                return thisSyncLog;
            }

            //Step two: check what needs to be synced, if anything
            SyncLog syncAnalysisResult = await GetSyncStatus(syncMode);
            // Access denied during analysis switches to offline mode and returns before the
            // semaphore, so PerformSync does not run.
            if (syncAnalysisResult.LogEntries.Any(x => x.IsAccessDenied())) //Nothing to do!
            {
                collectManager.OfflineMode = true;  //Need a new login to refresh the access token
                return syncAnalysisResult;
            }

            // Everything from here to the finally, including raising IsSyncing, runs while this
            // call holds the single slot.
            await m_SyncSemaphore.WaitAsync();

            SyncCancellationTokenSource = new CancellationTokenSource();
            IsSyncing = true;
            LastSyncResult = SyncResultEnum.SYNCING;

            //To avoid the sometimes freezing intermediary screens; should be an option really
            if (Device.RuntimePlatform == "iOS")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceDisplay.KeepScreenOn = true;
                });
            }

            try
            {
                //Step three: Now let's see what we need to do, if anything
                if (syncMode != SyncModeEnum.SEND_ONLY)
                {
                    // A reload is needed when the server sends a new project file for the selected
                    // project, a new form file for one of its feature classes, or the list entry
                    // shows a newer server database date than the local one.
                    bool NeedToRedownloadSelectedProject = m_SyncManager.XmlFilesToRequest.Any(x => x.FileType == UpdateItemType.Project && x.Id == collectManager.MySelectedProject.ID);
                    bool NeedToRedownloadSelectedFormInTheProject = m_SyncManager.XmlFilesToRequest.Any(x => x.FileType == UpdateItemType.Form &&
                        collectManager.MySelectedProject.ProjectParameters.FeatureClasses.Any(y => y.Id == x.Id));
                    bool NeedToRedownloadSelectedProjectInProjectsList = collectManager.MyProjectsList.Any(x => x.ID == collectManager.MySelectedProject.ID && x.LastServerDataBaseUpdate > x.LastDataBaseUpdate);

                    // Any one of these is enough; for example, a form update for a single feature
                    // class of the project sets the flag on its own.
                    m_NeedToReloadCurrentProject = m_NeedToReloadCurrentProject || NeedToRedownloadSelectedProject || NeedToRedownloadSelectedFormInTheProject || NeedToRedownloadSelectedProjectInProjectsList;

                    //If we are deleting the current project, we will not redownload it
                    if (m_SyncManager.XmlFilesToRemove.Any(x => x.FileType == UpdateItemType.Project && x.Id == collectManager.MySelectedProject.ID))
                        m_NeedToReloadCurrentProject = false;
                }

                // Values are copied field by field into the existing SyncingProgress object, so
                // the view keeps the same instance it bound to.
                var progress = new Progress<SyncProgress>();
                progress.ProgressChanged += (s, args) =>
                {
                    SyncingProgress.TotalSyncSteps = args.TotalSyncSteps;
                    SyncingProgress.CurrentSyncStep = args.CurrentSyncStep;
                    SyncingProgress.TotalBytesForCurrentStep = args.TotalBytesForCurrentStep;
                    SyncingProgress.ReceivedBytesForCurrentStep = args.ReceivedBytesForCurrentStep;
                    SyncingProgress.IsFinished = args.IsFinished;
                };

                //Here, the code upon return must wait
                thisSyncLog = await m_SyncManager.PerformSync(collectManager.MyProjectsList, ProgressReporter: progress, cancelToken: SyncCancellationTokenSource?.Token ?? default,
                    SelectedProject: collectManager.MySelectedProject);

                //If the sync was OK but the analyzer failed, make sure to upgrade the file
                if (syncAnalysisResult.SyncResult == SyncResultEnum.INCOMPLETE)
                {
                    // Analysis problems turn even a clean sync INCOMPLETE, and their entries go
                    // first: analysis [a1, a2] and sync [s1] give [a1, a2, s1].
                    thisSyncLog.SyncResult = SyncResultEnum.INCOMPLETE;  //Also upgrade the result

                    //Insert all the failed analyze steps at the beginning of the log result
                    int index = 0;
                    foreach (SyncLogItem item in syncAnalysisResult.LogEntries)
                    {
                        thisSyncLog.LogEntries.Insert(index, item);
                        index++;
                    }
                }

                // Access denied during the sync itself returns without reloading anything. Unlike
                // the analysis case, offline mode is not set here.
                if (thisSyncLog.LogEntries.Any(x => x.IsAccessDenied()))
                {
                    return thisSyncLog; //Nothing else to do
                }

                if (thisSyncLog.SyncResult == SyncResultEnum.NO_SYNC_NECESSARY)
                {
                    return thisSyncLog; //Stop now, do not reload the UI
                }

                // Full syncs reread all projects and refresh the shown list. Send-only syncs
                // refresh only the selected list entry from the database.
                if (syncMode != SyncModeEnum.SEND_ONLY)
                {
                    await collectManager.ReadMyProjects(initialRead: false);
                    UpdateListOfProjectsShown();
                }
                else if (SelectedProjectInfo != null)
                {
                    await SelectedProjectInfo.GetBasicInfoFromDatabase(); //Refresh the project list item from the database - auto-sync does not reload the full DB
                }

                //Refresh the ProjectInfo
                if (SelectedProjectInfo != null)
                {
                    // After ReadMyProjects the list can hold new ProjectInfo objects, so the
                    // selection is rebound by ID. It becomes null if the project is gone.
                    SelectedProjectInfo = collectManager.MyProjectsList.FirstOrDefault(x => x.ID == SelectedProjectInfo.ID);
                }

                await GetSyncStatus(syncMode);  //Analyze results to show the send button colour; this might not be the best syncMode to use

                // Sent before any project reload below, so subscribers see the end of the sync
                // before the selected project is reread.
                MessagingCenter.Send<ProjectViewModel>(this, "SyncFinished");

                //Now, if everything went OK (well - partially OK), 
                if (syncMode != SyncModeEnum.SEND_ONLY && !IsInCollectMode)
                {
                    // A reload happens only after non-send-only syncs and outside collect mode.
                    // GetDataForSelectedProject then clears the flag.
                    if (m_NeedToReloadCurrentProject)
                    {
                        await GetDataForSelectedProject();
                    }
                }
                return thisSyncLog;
            }
            catch (Exception)
            {
                // On an exception the returned log is whatever was last assigned: the empty
                // initial one if PerformSync did not return. It is marked INCOMPLETE when the
                // analysis was incomplete.
                if (syncAnalysisResult == null || syncAnalysisResult.SyncResult == SyncResultEnum.INCOMPLETE)
                {
                    thisSyncLog.SyncResult = SyncResultEnum.INCOMPLETE;
                }

                return thisSyncLog;
            }
            finally
            {
                // Disposing and nulling the source closes the window in which CancelSyncCommand
                // can cancel.
                SyncCancellationTokenSource?.Dispose();
                SyncCancellationTokenSource = null;

                stopWatch.Stop();
                double dt = minDelayMilliseconds - stopWatch.ElapsedMilliseconds;
                // For example, a sync that took 300 ms sleeps 700 ms more. This blocks whichever
                // thread runs the finally rather than awaiting.
                if (dt > 0) System.Threading.Thread.Sleep((int)dt);  //Let everything cool down a bit

                IsSyncing = false;

                // Background callers pass showResult false, so the indicator drops straight to
                // NONE. Visible callers clear it later through DelayResetSynchroButton.
                LastSyncResult = showResult ? thisSyncLog.SyncResult : SyncResultEnum.NONE;
                
                // Reached on every path that passed WaitAsync, because all of them run through
                // this finally.
                m_SyncSemaphore.Release();

                if (Device.RuntimePlatform == "iOS")
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DeviceDisplay.KeepScreenOn = false;
                    });
                }
            }
        }

        /// <summary>
        /// Wraps the analysis with the IsGettingSyncStatus flag and refreshes the shown list so its
        /// send indicators follow the result. Any exception yields an empty SyncLog instead of
        /// propagating.
        /// </summary>
        public async Task<SyncLog> GetSyncStatus(SyncModeEnum syncMode, CancellationToken cancelToken = default)
        {
            IsGettingSyncStatus = true;
            try
            {
                SyncLog syncAnalysis = await m_SyncManager.AnalyzeSyncStatus(collectManager, syncMode, cancelToken);
                UpdateListOfProjectsShown();  //To show red or green arrows on demand
                return syncAnalysis;
            }
            catch (Exception)
            {
                return new SyncLog();
            }
            finally
            {
                IsGettingSyncStatus = false;
            }
        }

        //Test the current version against the cloud latest version OR the latest version that the user has been able to run
        private async Task CheckLatestVersion()
        {
            //Save the current version
            VersionAndBuildInfo versionAndBuildInfo = DependencyService.Get<VersionAndBuildInfo>();
            // The version string is the version number plus "." plus the build number. It is
            // compared with the last version this device ran.
            EZVersion currentVersion = new EZVersion(versionAndBuildInfo.GetVersionNumber() + "." + versionAndBuildInfo.GetBuildNumber());
            EZVersion lastRunVersion = new EZVersion(AppSettings.LastRunVersion);

            // A major or minor rise deletes the user feature class XML files, and failures there
            // are ignored. For example, 2.3 to 2.4 deletes them, while 2.3 build 5 to 2.3 build 9
            // does not.
            if (currentVersion.Major > lastRunVersion.Major || (currentVersion.Major == lastRunVersion.Major && currentVersion.Minor > lastRunVersion.Minor))
            {
                try
                {
                    await collectManager.FileMngr.DeleteUserFeatureClassXmlFiles();
                }
                catch (Exception)
                {
                }
            }

            // Stored before the network call, so the gate in DoSyncProcess compares the running
            // build even when the server is unreachable.
            AppSettings.LastRunVersion = currentVersion.ToString();

            //Save the minimal version
            WebServiceResponse response = await WebManager.GetLatestVersionInfo();

            // Cleared before each check, so the banner disappears once the server reports nothing
            // newer. It is set again only on the main thread below.
            SoftwareUpdateAvailable = false; //Must always have one, especially after downloading a new latest version
            if (response.IsSuccess())
            {
                try
                {
                    JObject responseContent = (JObject)response.Data;
                    // The JSON holds one object per platform keyed by this name, each with Latest
                    // and Minimal version strings.
                    string platformString = Device.RuntimePlatform switch
                    {
                        Device.iOS => "Ios",
                        Device.Android => "Android",
                        Device.UWP => "UWP",
                        _ => "None",
                    };

                    if (responseContent.TryGetValue(platformString, out JToken platformLatest) &&
                        ((JObject)platformLatest).TryGetValue("Latest", out JToken latest) &&
                        ((JObject)platformLatest).TryGetValue("Minimal", out JToken minimal))
                    {
                        var latestVersion = new EZVersion((string)latest);
                        var minimalVersion = new EZVersion((string)minimal);
                        // The minimal version is stored whatever the comparison gives. A build
                        // below minimal shows the required-upgrade message; otherwise a build
                        // below latest shows the optional one.
                        AppSettings.LastMinimalVersion = minimalVersion.ToString();
                        if (currentVersion < minimalVersion)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SoftwareUpdateMessage = Language.Project_NewSoftwareVersion2;
                                SoftwareUpdateAvailable = true;
                            });
                        }
                        else if (currentVersion < latestVersion)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SoftwareUpdateMessage = Language.Project_NewSoftwareVersion;
                                SoftwareUpdateAvailable = true;
                            });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        //Test maintenance window for cloud
        private async Task CheckMaintenance()
        {
            // The banner is cleared first. Each server date overwrites the stored one only when it
            // parses; otherwise the previously stored date is used.
            HasCloudMaintenance = false;
            WebServiceResponse response = await WebManager.GetMaintenanceInfo();
            if (response.IsSuccess())
            {
                try
                {
                    JObject responseContent = (JObject)response.Data;

                    JToken start;
                    JToken end;
                    JToken displayFrom;
                    if (responseContent.TryGetValue("Start", out start) &&
                        responseContent.TryGetValue("End", out end) &&
                        responseContent.TryGetValue("DisplayFrom", out displayFrom))
                    {
                        // AssumeUniversal without AdjustToUniversal yields a local-time value,
                        // which matches the DateTime.Now comparisons below.
                        if (DateTime.TryParse((string)start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime dt))
                        {
                            AppSettings.ServerMaintenanceStart = dt;
                        }
                        if (DateTime.TryParse((string)end, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt))
                        {
                            AppSettings.ServerMaintenanceEnd = dt;
                        }
                        if (DateTime.TryParse((string)displayFrom, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt))
                        {
                            AppSettings.ServerMaintenanceDisplay = dt;
                        }
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            // Between the display date and the start, a future-maintenance message is shown.
            // Between the display date and the end, the current-maintenance message. Before the
            // display date, nothing.
            if (DateTime.Now > AppSettings.ServerMaintenanceDisplay && DateTime.Now < AppSettings.ServerMaintenanceStart)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CloudMaintenanceMessage = String.Format(Language.Login_MaintenanceFuture, AppSettings.ServerMaintenanceStart.ToString("yyyy-MM-dd HH:mm"),
                        AppSettings.ServerMaintenanceEnd.ToString("yyyy-MM-dd HH:mm"));
                    HasCloudMaintenance = true;
                });
            }
            else if (DateTime.Now > AppSettings.ServerMaintenanceDisplay && DateTime.Now < AppSettings.ServerMaintenanceEnd)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CloudMaintenanceMessage = String.Format(Language.Login_MaintenanceNow, AppSettings.ServerMaintenanceEnd.ToString("yyyy-MM-dd HH:mm"));
                    HasCloudMaintenance = true;
                });
            }
        }

        //Refresh the current user info from the cloud
        private async Task CheckUserInfo()
        {
            // Runs only from the hourly check in DoSyncProcess. A successful reply updates the
            // bound name, CollectManager's name and the role.
            WebServiceResponse response = await WebManager.GetCurrentUserInfo();
            if (response.IsSuccess())
            {
                try
                {
                    JToken user;
                    if (((JObject)response.Data).TryGetValue("User", out user))
                    {
                        if (((JObject)user).TryGetValue("FirstName", out JToken firstName) && ((JObject)user).TryGetValue("LastName", out JToken lastName))
                        {
                            // Both names must be present; for example, FirstName "A" and LastName
                            // "B" give "A B".
                            UserName = collectManager.UserName = (string)firstName + " " + (string)lastName;
                        }

                        if (((JObject)user).TryGetValue("RoleId", out JToken roleId))
                        {
                            // The role number is cast straight to UserRoleEnum, so any integer is
                            // accepted.
                            collectManager.UserRole = (UserRoleEnum)roleId.ToObject<int>();
                        }
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
            }
        }

        //Make sure we are not blocking this function too long!
        private void UpdateListOfProjectsShown()
        {
            // Runs on the main thread because ProjectsListShownToUser is bound to the view. The
            // list is patched through Contains rather than rebuilt, so existing rows stay.
            Device.BeginInvokeOnMainThread(() =>
            {
                for (int i = 0; i < collectManager.MyProjectsList.Count; i++)
                {
                    if (!ProjectsListShownToUser.Contains(collectManager.MyProjectsList[i]))
                    {
                        // A missing item is inserted at its source index when that index is within
                        // the shown list, and appended otherwise. For example, source [A,B,C] and
                        // shown [A,C]: B is missing at i=1, 1 > 2 is false, so Insert(1,B) gives
                        // [A,B,C].
                        if (i > ProjectsListShownToUser.Count)
                            ProjectsListShownToUser.Add(collectManager.MyProjectsList[i]);
                        else
                            ProjectsListShownToUser.Insert(i, collectManager.MyProjectsList[i]);
                    }
                }

                //Delete some
                for (int i = ProjectsListShownToUser.Count - 1; i >= 0; i--)
                {
                    // Walking backwards keeps the indices valid while removing entries no longer
                    // in MyProjectsList.
                    if (!collectManager.MyProjectsList.Contains(ProjectsListShownToUser[i]))
                    {
                        ProjectsListShownToUser.RemoveAt(i);
                    }
                }
            });
        }


    }
}
