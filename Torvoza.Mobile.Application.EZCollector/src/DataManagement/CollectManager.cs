/*
 * Singleton session state for one collection session: the account identity, the selected project,
 * the list of local projects, the deduplicated form definitions and the base map choices.
 * SetClientAndUser resets project state and passes the client and user ids to FileManager. It then
 * calls ReadMyProjects to rebuild everything from the files on disk. ReadMyProjects is serialized
 * by a semaphore and merges project definitions into a name-sorted list. It drops projects no
 * longer on disk, deletes offline layer files that no project references, and loads datum shifts
 * once. ProjectsHaveBeenRead is false while a read is pending and true once it ends, whether it
 * succeeded or failed.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Library.FileAccess;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    /// <summary>
    /// This class holds all needed information about the active collection.
    /// </summary>
    internal sealed class CollectManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Runs once, from the static field initializer. It builds an empty selected project mapped
        /// in WGS84 and one BaseMapItem per BaseMapProvider value.
        /// </summary>
        private CollectManager() 
        {
            MySelectedProject = new ProjectItem();

            MySelectedProject.ProjectParameters.Presentation.Mapping = ReferenceSystemDefinition.WGS84;

            // A read-only wrapper over myFormsList, so the Clear and Add calls in ReadMyProjects
            // show through without reassigning this property.
            MyFormsList = myFormsList.AsReadOnly();

            BaseMapsList = new ObservableCollection<BaseMapItem>();
            Settings.Application mySettings = Settings.Application.Singleton();

            foreach (BaseMapProvider provider in Enum.GetValues(typeof(BaseMapProvider)))
            {
                // Compares the enum's integer value with the stored setting: if BaseMap is 2, only
                // the provider whose value is 2 is selected; if nothing matches, no item is
                // selected.
                bool selected = (int)provider == mySettings.BaseMap;

                BaseMapsList.Add(new BaseMapItem(provider, selected));
            }
        }

        internal static CollectManager Instance() => _instance;

        /// <summary>
        /// Created eagerly on first use of the type; Instance() always returns this same object.
        /// </summary>
        private static readonly CollectManager _instance = new CollectManager();

        // A public event to notify that the selected form changed so that the unsent count needs to be recalculated.
        public event EventHandler OnFormChanged;

        /// <summary>
        /// The event is declared as a plain EventHandler, so handlers must cast the args to
        /// SymbologyChangedEventArgs to read FormId. Nothing happens if nobody subscribed.
        /// </summary>
        public void NotifyFormChanged(int formId)
        {
            SymbologyChangedEventArgs args = new SymbologyChangedEventArgs
            {
                FormId = formId
            };

            OnFormChanged?.Invoke(this, args);
        }

        // A public event to determine the selected user has changed so that the user collections have the right unsent number.
        public event EventHandler OnUserChanged;

        public ReadOnlyCollection<FeatureDefinition> MyFormsList { get; private set; }

        /// <summary>
        /// Holds one FeatureDefinition per FeatureClassID across all local projects; only
        /// ReadMyProjects changes it.
        /// </summary>
        private List<FeatureDefinition> myFormsList = new List<FeatureDefinition>();

        public List<ProjectInfo> MyProjectsList { get; set; } = new List<ProjectInfo>();

        /// <summary>
        /// The sentinel ids mean that no account has been set yet.
        /// </summary>
        public const int NO_CLIENT = -1;
        public int ClientID { get; private set; } = NO_CLIENT;
        public string ClientGUID { get; set; } = "";

        public const int NO_USER = -1;
        public int UserID { get; private set; } = NO_USER;
        public string UserName { get; set; } = "";
        public UserRoleEnum UserRole { get; set; } = UserRoleEnum.None;

        public ProjectItem MySelectedProject { get; set; }
        public FeatureDefinition SelectedFeatureClass { get; set; } // The form chosen when creating a new feature.
        public FeatureDefinition NestedFeatureClass { get; set; } // The form to use to create the parent when creating a child based on a relationship.

        public TimeSpan UtcTimeOffsetGPSAndDevice { get; set; } = TimeSpan.Zero;

        private bool m_OfflineMode = false;
        public bool OfflineMode
        {
            get => m_OfflineMode;
            set
            {
                if (m_OfflineMode != value)
                {
                    m_OfflineMode = value;
                }
            }
        }

        private bool m_IsInCollectMode;
        public bool IsInCollectMode
        {
            get => m_IsInCollectMode;
            set
            {
                // The change is computed before assigning, so OnCollectModeChanged fires only on a
                // real transition, not on repeated sets of the same value.
                bool changed = (m_IsInCollectMode != value);

                m_IsInCollectMode = value;

                if (changed)
                {
                    OnCollectModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler OnCollectModeChanged;

        public DatumShiftInfo DatumShiftList { get; set; } = null;

        public ClientStatus ClientAccountStatus { get; set; } = ClientStatus.None;

        public FileManager FileMngr { get; } = FileManager.Instance();

        public bool IsLoadingProject { get; set; }
        public bool ProjectsHaveBeenRead { get; set; }

        public LatLonHItem LastPosition { get; set; }

        public ObservableCollection<BaseMapItem> BaseMapsList { get; set; }

        /// <summary>
        /// Its count of 1 lets only one ReadMyProjects run at a time; a concurrent caller waits
        /// asynchronously.
        /// </summary>
        private readonly SemaphoreSlim m_ProjSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// The previous account's project state is cleared first, so no stale projects survive a
        /// switch. The result is only FileManager's answer: a false from ReadMyProjects is ignored,
        /// and any exception returns false.
        /// </summary>
        public async Task<bool> SetClientAndUser(OnPOZAccount onPOZAccount)
        {
            try
            {
                MySelectedProject.Clear();
                MyProjectsList.Clear();

                ProjectsHaveBeenRead = false;

                ClientID = onPOZAccount.ClientId;
                // The event is raised on the first login or on a different user. A re-login of
                // user 5 as user 5 raises nothing; switching to user 7 does.
                if (UserID == NO_USER || UserID != onPOZAccount.UserId)
                {
                    UserID = onPOZAccount.UserId;
                    OnUserChanged?.Invoke(this, EventArgs.Empty);
                }
                // Role and account status go back to None here on every call.
                ClientAccountStatus = ClientStatus.None;
                UserRole = UserRoleEnum.None;
                UserName = onPOZAccount.FullName;
                ClientGUID = onPOZAccount.ClientGuid;

                // Must run before ReadMyProjects, which reads project files through the
                // FileManager scoped by these ids.
                bool fileMngrOK = await FileMngr.SetClientAndUser(ClientID, UserID);

                await ReadMyProjects(true);

                return fileMngrOK;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the manager in the logged-in state when the app starts with the stored account instead of the login screen
        /// (App, after SetClientAndUser and the stored token): as after a login answered by the server, the manager is online.
        /// The date of the last login is not renewed, so the login screen comes back once it is too old.
        /// </summary>
        public void LoginImmediate()
        {
            OfflineMode = false;
        }

        public async Task<bool> ReadMyProjects(bool initialRead = false)
        {
            // Cleared before waiting on the semaphore, so callers that poll see "not read" while
            // this call is still queued.
            ProjectsHaveBeenRead = false;

            await m_ProjSemaphore.WaitAsync();
            try
            {
                // First, I get the list of projectsIds on the disk
                List<int> myProjectsIds = await FileMngr.GetProjectsIds();

                // Now I add the projects if not existing
                List<int> usedOfflineMapsInAllProjects = new List<int>();

                // Forms are rebuilt from scratch on every read, not merged.
                myFormsList.Clear();

                foreach (int projectID in myProjectsIds)
                {
                    ProjectDefinition projectParameters = await FileMngr.GetProjectDefinitionFromXmlFile(projectID);

                    if (projectParameters != null)
                    {
                        List<int> currentProjectMaps = projectParameters.Maps.Where(x => x.AvailableOffline)
                                                                             .Select(y => y.Id)
                                                                             .ToList();

                        // Except keeps the running list free of duplicates: used {1,2} and current
                        // {2,3} adds only 3.
                        usedOfflineMapsInAllProjects.AddRange(currentProjectMaps.Except(usedOfflineMapsInAllProjects));

                        // One serializer per project, reused for each of its forms.
                        XmlSerializer serializer = new XmlSerializer(typeof(FeatureDefinition));
                        foreach (FeatureClassDefinition currentForm in projectParameters.FeatureClasses)
                        {
                            // A form shared by several projects is loaded once, from the first
                            // project that lists it.
                            if (!myFormsList.Any(x => x.FeatureClassID == currentForm.Id))
                            {
                                IFile fdFile = await FileMngr.GetFeatureClassXmlFile(currentForm.Id, false);

                                if (fdFile != null)
                                {
                                    // An unreadable or invalid form file is skipped silently, so
                                    // that form is simply missing from MyFormsList.
                                    try
                                    {
                                        using (Stream stream = await fdFile.OpenAsync(OpenFileAccess.Read))
                                        {
                                            using (StreamReader sr = new StreamReader(stream))
                                            {
                                                FeatureDefinition featureDefinition = (FeatureDefinition)serializer.Deserialize(sr);

                                                myFormsList.Add(featureDefinition);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }

                        ProjectInfo found = MyProjectsList.FirstOrDefault(y => y.ID == projectID);
                        if (found != null)
                        {
                            // The existing ProjectInfo object is kept and only its definition is
                            // replaced, so references to it elsewhere stay valid.
                            found.Definition = projectParameters;

                            // A REMOTE_ONLY status becomes ALL_SENT provisionally once local data
                            // is confirmed, until the unsent count is known.
                            if (await found.GetBasicInfoFromDatabase(initialRead))
                            {
                                // The project status has been read properly, so I know it has some data in the local database.
                                if (found.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY)
                                {
                                    // This will be updated later when I'll know how many entities are remaining to be sent.
                                    found.DataSentStatus = LocalDataTransferStatusEnum.ALL_SENT;
                                }
                            }
                        }
                        else
                        {
                            ProjectInfo projectStatus = new ProjectInfo(projectID, projectParameters.Name)
                            {
                                Definition = projectParameters
                            };

                            await projectStatus.GetBasicInfoFromDatabase(initialRead);

                            // A linear insertion that keeps MyProjectsList sorted by name,
                            // ignoring case, in the current culture. With [Alpha, Delta] and a new
                            // "charlie", i stops at 1, giving [Alpha, charlie, Delta]. An equal
                            // name is inserted before the existing one.
                            int i = 0;
                            for (; i < MyProjectsList.Count && string.Compare(MyProjectsList[i].Name, projectStatus.Name, StringComparison.CurrentCultureIgnoreCase) < 0; i++)
                            {
                                continue;
                            }

                            MyProjectsList.Insert(i, projectStatus);
                        }
                    }
                }

                // Now I look for deleted projects and remove them.
                for (int i = MyProjectsList.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards, so RemoveAt never shifts an index that has not
                    // been visited yet.
                    if (!myProjectsIds.Any(y => y == MyProjectsList[i].ID))
                    {
                        // Removing the selected project clears it and broadcasts
                        // "SelectedProjectRemoved" through MessagingCenter with this manager as
                        // sender.
                        if (MySelectedProject.ID == MyProjectsList[i].ID)
                        {
                            MySelectedProject.Clear();

                            MessagingCenter.Send(this, "SelectedProjectRemoved");
                        }

                        MyProjectsList.RemoveAt(i);
                    }
                }

                // Now, I need to loop in the existing maps layer on disk and delete the ones that have no map definitions anywhere.
                List<int> existingOfflineMapsOnDisk = await FileMngr.GetCurrentLayerIds();
                // A layer counts as used only if some project loaded in this pass marks it
                // available offline. A project whose definition came back null adds no ids here.
                foreach (int layerId in existingOfflineMapsOnDisk)
                {
                    if (!usedOfflineMapsInAllProjects.Any(x => x == layerId))
                    {
                        // Delete all the stuff related to this layer.
                        IFile layerFile = await FileMngr.GetLayerBinaryFile(layerId, false);
                        if (layerFile != null)
                        {
                            await layerFile.DeleteAsync();
                        }
                    }
                }

                // Loaded only once per app session. Null content or a parse error leaves the list
                // null, so the next read tries again.
                if (DatumShiftList == null)
                {
                    // Load datum shifts from file;
                    try
                    {
                        String datumFile = await FileMngr.GetDatumShiftFileContents();
                        if (datumFile != null)
                        {
                            this.DatumShiftList = JsonConvert.DeserializeObject<DatumShiftInfo>(datumFile);
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
                // Reached only after a full pass. Any exception above aborts the remaining steps
                // and returns false.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on both success and failure, so the lock is always released and the flag
                // always set.
                m_ProjSemaphore.Release();

                ProjectsHaveBeenRead = true;
            }

        }

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// Starts with an empty handler, so invoking PropertyChanged needs no null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
