/*
 * Works out what a mobile sync has to do and then carries it out. AnalyzeSyncStatus compares local
 * projects, forms, attachment files and raw GNSS files with the version list and update dates from
 * the web service, and fills the public request and send lists. PerformSync then uses those lists
 * in a fixed order: it uploads edits and files, deletes projects that are gone from the server,
 * downloads changed XML definitions, databases, geoids and offline maps, and applies datum shift
 * geometry updates. Both calls share this singleton's lists and the project and form references
 * taken from CollectManager, so PerformSync only has meaningful lists after an analysis. A
 * one-slot semaphore keeps the two calls from running at the same time. Every step records
 * SyncLogItem entries, and the final result is derived from those entries and an error flag.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Library.FileAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Essentials;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    /// <summary>
    /// Process-wide singleton. Its lists carry the analysis result from AnalyzeSyncStatus over to
    /// PerformSync, so both calls must go through the same instance.
    /// </summary>
    sealed class SyncDataManager
    {
        /// <summary>
        /// File manager singleton. It supplies database paths, attribute, raw GNSS and layer
        /// folders, and the name parsing used to tell raw GNSS files from media files.
        /// </summary>
        public FileManager FileMngr { get; } = FileManager.Instance();
        private readonly WebServicesManager m_WebManager = WebServicesManager.Instance();
        private readonly Settings.Application AppSettings = Settings.Application.Singleton();

        /// <summary>
        /// Items reported by the server. Cleared and refilled on each call to
        /// GetServerFilesVersionList, and read only by CheckForUpdatesFromServer.
        /// </summary>
        private readonly List<UpdateFileInfo> m_ServerFilesVersionList;
        /// <summary>
        /// Project and form versions found on the device. Refilled by GetLocalFilesVersions before
        /// each comparison with the server list. It never holds offline map entries.
        /// </summary>
        private readonly List<UpdateFileInfo> m_LocalFilesVersionList;

        /// <summary>
        /// Projects and forms to download as XML. These are items whose server version string
        /// differs from the local one, forms missing locally, and projects missing locally when the
        /// sync is hard. PerformSync reads only Id and FileType from each entry, and each entry is
        /// one progress step.
        /// </summary>
        public List<UpdateFileInfo> XmlFilesToRequest { get; private set; }
        /// <summary>
        /// Local projects whose Id no longer appears on the server. PerformSync deletes their XML
        /// and data only when no database upload entry failed.
        /// </summary>
        public List<UpdateFileInfo> XmlFilesToRemove { get; private set; }
        /// <summary>
        /// Offline map ids to download. Entries are unique because the analysis checks Contains
        /// before adding.
        /// </summary>
        public List<int> OfflineMapIdsToRequest { get; private set; }
        /// <summary>
        /// Attachment files and raw GNSS files that have no ".sent" marker next to them. Filled by
        /// CheckLocalUpdatesToSend and uploaded one by one in PerformSync, one progress step each.
        /// </summary>
        public List<IFile> BinaryFilesToSend { get; private set; }
        /// <summary>
        /// Geoid ids needed by forms but not yet present on the device. PerformSync can add more
        /// while it downloads new form definitions.
        /// </summary>
        public List<int> GeoidIdsToRequest { get; private set; }


        /// <summary>
        /// Distinct ids of offline maps that local projects mark as available offline. Outside a
        /// hard sync, only these maps are downloaded.
        /// </summary>
        private readonly List<int> m_OfflineMapIdsInLocalProjects;
        /// <summary>
        /// The lists are created once here and afterwards only cleared and refilled. The public
        /// properties therefore keep pointing at the same list objects for the life of the process.
        /// </summary>
        private SyncDataManager()
        {
            m_ServerFilesVersionList = new List<UpdateFileInfo>();
            m_LocalFilesVersionList = new List<UpdateFileInfo>();
            XmlFilesToRequest = new List<UpdateFileInfo>();
            XmlFilesToRemove = new List<UpdateFileInfo>();
            OfflineMapIdsToRequest = new List<int>();
            BinaryFilesToSend = new List<IFile>();
            GeoidIdsToRequest = new List<int>();
            m_OfflineMapIdsInLocalProjects = new List<int>();
            // Count of one: whichever of AnalyzeSyncStatus or PerformSync holds it blocks the
            // other until it releases.
            syncSemaphore = new SemaphoreSlim(1);
        }

        /// <summary>
        /// Created eagerly when the type is first used. Instance always returns this same object.
        /// </summary>
        private static readonly SyncDataManager _instance = new SyncDataManager();

        internal static SyncDataManager Instance()
        {
            return _instance;
        }


        /// <summary>
        /// Empties the five public work lists but not the private version lists, which their own
        /// builders clear. AnalyzeSyncStatus calls this first so that results from an earlier
        /// analysis do not pile up.
        /// </summary>
        public void ClearAll()
        {
            XmlFilesToRequest.Clear();
            XmlFilesToRemove.Clear();
            OfflineMapIdsToRequest.Clear();
            BinaryFilesToSend.Clear();
            GeoidIdsToRequest.Clear();
        }

        /// <summary>
        /// Asks the web service for the list of projects, forms and maps with their versions and
        /// turns each JSON object into an UpdateFileInfo. A missing key falls back to Id 0, type
        /// Project, and an empty name or version. For example, an object holding only Id 12 becomes
        /// Project 12 with an empty version, which differs from any non-empty local version.
        /// Returns whether the response was a success; the caller stops the comparison on false.
        /// </summary>
        private async Task<bool> GetServerFilesVersionList(SyncLog syncAnalysisLog = null, CancellationToken cancelToken = new CancellationToken())
        {
            //analyse the local files i.e local xml (project / forms) , sqlite (projects) and shapes (offline map)
            //with the Items on the server i.e Projects Forms and Maps

            m_ServerFilesVersionList.Clear();
            //Get the List of all the information from the server
            WebServiceResponse response = await m_WebManager.GetProjectsUpdates(cancelToken) ;

            if (response.IsSuccess())
            {
                try
                {
                    // If Data is not a JSON array, the cast gives null and the foreach throws. The
                    // catch below then turns this into a LOCAL_EXCEPTION entry and a false result.
                    var jsonReceived = response.Data as JArray;
                    foreach (JObject receivedItem in jsonReceived)
                    {
                        // The numeric ItemType is cast directly to UpdateItemType, so the server's
                        // numbering must match the enum values.
                        var Updatefile = new UpdateFileInfo()
                        {
                            Id = receivedItem.TryGetValue(@"Id", out JToken id) ? (int)id : 0,
                            FileType = receivedItem.TryGetValue(@"ItemType", out JToken itemType) ? (UpdateItemType)(int)itemType : UpdateItemType.Project,
                            Name = receivedItem.TryGetValue(@"Name", out JToken name) ? (string)name : @"",
                            Version = receivedItem.TryGetValue(@"Version", out JToken version) ? (string)version : ""
                        };
                        m_ServerFilesVersionList.Add(Updatefile);
                    }
                }
                catch (Exception)
                {
                    // A parse failure returns false at once, and the generic entry further down is
                    // not written for this call.
                    SyncLogItem syncLogAnalysisItem = new SyncLogItem(SyncStepEnum.ANALYSIS_FILESVERSIONS, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"GetProjectUpdatesFromServer - Exception");
                    syncAnalysisLog.LogEntries.Add(syncLogAnalysisItem);
                    return false;
                }
            }
            else
            {
                // A cancelled request writes its own CANCELLED entry. It then still falls through
                // to the generic entry below, so the log gets two entries for this request.
                if (response.LocalErrorCode == SyncErrorEnum.CANCELLED)
                {
                    SyncLogItem syncLogAnalysisItem = new SyncLogItem(SyncStepEnum.ANALYSIS_FILESVERSIONS, 0, SyncErrorEnum.CANCELLED, @"GetProjectUpdatesFromServer - cancelled");
                    syncAnalysisLog.LogEntries.Add(syncLogAnalysisItem);
                }
                else if (response.IsAccessDenied())
                {
                    SyncLogItem syncLogAnalysisItem = new SyncLogItem(SyncStepEnum.ANALYSIS_FILESVERSIONS, response.HttpCode, response.LocalErrorCode, @"GetProjectUpdatesFromServer - Acces Denied");

                }
            }

            // Written for success and failure alike with the HTTP and local codes.
            // AnalyzeSyncStatus later marks the analysis INCOMPLETE if any entry reports failure.
            if (syncAnalysisLog != null)
            {
                SyncLogItem syncLogAnalysisItem = new SyncLogItem(SyncStepEnum.ANALYSIS_FILESVERSIONS, response.HttpCode, response.LocalErrorCode, @"GetProjectUpdatesFromServer");
                syncAnalysisLog.LogEntries.Add(syncLogAnalysisItem);
            }
            return response.IsSuccess();
        }


        /// <summary>
        /// Asks the server, one project at a time, when each project's data was last saved there,
        /// and stores the answer in LastServerDataBaseUpdate. PerformSync compares that value with
        /// LastDataBaseUpdate to decide which projects to download. A failed request, an empty
        /// string or an unparsable value leaves the previous value as it was. This call passes no
        /// cancellation token.
        /// </summary>
        private async Task GetServerLastDatabaseUpdate(IEnumerable<ProjectInfo> myProjectsList, SyncLog syncAnalysisLog = null)
        {
            foreach (var currentProject in myProjectsList)
            {
                WebServiceResponse response = await m_WebManager.GetLastHistoryUpdateDate(currentProject.ID);
                if (response.IsSuccess())
                {
                    if (response.Data is JObject dataContent)
                    {

                        if (dataContent.TryGetValue(@"UtcDateTimeSavedOnServer", out JToken UtcDateTimeSavedOnServer))
                        {

                            var dateStr = (string)UtcDateTimeSavedOnServer;
                            // An empty string means the server has no saved date, and the stored
                            // value is left unchanged.
                            if (dateStr != "")
                            {
                                // With AssumeUniversal alone, a timestamp that carries no offset
                                // is read as UTC, but TryParse returns it converted to local time.
                                // ToUniversalTime turns it back into UTC for the comparison in
                                // PerformSync.
                                if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime lastUpdateDate))
                                {
                                    currentProject.LastServerDataBaseUpdate = lastUpdateDate.ToUniversalTime();
                                }
                            }



                        }
                    }
                }

                // One entry per project, whatever the outcome, so a failed date request makes the
                // analysis INCOMPLETE.
                if (syncAnalysisLog != null)
                {
                    SyncLogItem syncLogAnalysisItem = new SyncLogItem(SyncStepEnum.ANALYSIS_LASTUPDATE, response.HttpCode, response.LocalErrorCode, @"GetLastHistoryUpdate for project " + currentProject.ID.ToString());
                    syncAnalysisLog.LogEntries.Add(syncLogAnalysisItem);
                }
            }
        }

        /// <summary>
        /// Builds the local version list and the set of offline map ids from myProjectsList and
        /// myFormsList. Both fields must already be set by AnalyzeSyncStatus. Projects take their
        /// version from Definition.Version, and forms are keyed by FeatureClassID with type Form.
        /// </summary>
        private void GetLocalFilesVersions()
        {
            m_LocalFilesVersionList.Clear();
            m_OfflineMapIdsInLocalProjects.Clear();
            try
            {

                foreach (var project in myProjectsList)
                {
                    // REMOTE_ONLY projects are the placeholders that CheckForUpdatesFromServer
                    // inserts with only an ID and a name. Leaving them out means the server list
                    // still sees them as missing locally, and they bring no map ids.
                    if (project.DataSentStatus != LocalDataTransferStatusEnum.REMOTE_ONLY)
                    {
                        var localFileinfo = new UpdateFileInfo()
                        {
                            Id = project.ID,
                            FileType = UpdateItemType.Project,
                            Name = project.Name,
                            Version = project.Definition.Version
                        };
                        m_LocalFilesVersionList.Add(localFileinfo);
                        foreach (var Map in project.Definition.Maps)
                        {
                            if (Map.AvailableOffline)
                            {
                                // Deduplicates map ids that several projects reference.
                                if (!m_OfflineMapIdsInLocalProjects.Any(x => x == Map.Id))
                                {
                                    m_OfflineMapIdsInLocalProjects.Add(Map.Id);
                                }
                            }
                        }
                    }
                }
                foreach (var form in myFormsList)
                {
                    var localFormInfo = new UpdateFileInfo()
                    {
                        Id = form.FeatureClassID,
                        FileType = UpdateItemType.Form,
                        Name = form.Name,
                        Version = form.Version
                    };
                    m_LocalFilesVersionList.Add(localFormInfo);
                }
            }

            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// For every project that has a local database, works out whether anything must be
        /// uploaded. It sets NeedToSendUpdates and DataSentStatus and appends pending attachment
        /// and raw GNSS files to BinaryFilesToSend. The database is only read, but attachment files
        /// with a marker, their markers, and raw GNSS files of closed, empty sessions can be
        /// deleted here.
        /// </summary>
        private async Task CheckLocalUpdatesToSend()
        {
            try
            {


                // Iterates a snapshot taken at this point, so projects inserted into
                // myProjectsList later in the analysis are not scanned.
                var projectListCopy = myProjectsList.ToList();

                foreach (var currentProject in projectListCopy)
                {
                    // REMOTE_ONLY projects have no local database yet. Projects in LOCAL_ISSUES
                    // are also left with their status untouched.
                    if (currentProject.DataSentStatus != LocalDataTransferStatusEnum.REMOTE_ONLY && currentProject.DataSentStatus != LocalDataTransferStatusEnum.LOCAL_ISSUES)
                    {
                        var databasePath = await FileMngr.GetDatabasePath(currentProject.ID, false);
                        if (databasePath != null)
                        {
                            using (var conn = new SQLiteConnection(databasePath,
                                SQLiteOpenFlags.ReadOnly |
                                SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true))
                            {

                                // Only the FeatureGUID column is selected, so each row holds one
                                // distinct feature with unsent history.
                                var unsentHistoryEntries = conn.Query<HistoryItem>("SELECT DISTINCT FeatureGUID FROM History WHERE Sent = 0");

                                // The FeatureGUIDs from these unsent ActionID 3 rows are
                                // subtracted from the unsent set when the remaining count is
                                // worked out.
                                var deletedHistoryEntries = conn.Query<HistoryItem>("SELECT * FROM History WHERE ActionID = 3 AND Sent = 0");
                                // Closed sessions with data. A closed session that lacks
                                // FLAG_IS_SENT still needs its session record uploaded.
                                var sessionToSend = conn.Query<SessionItem>("SELECT * FROM Sessions WHERE Closed = 1 AND HasData = 1");
                                var allSessions = conn.Query<SessionItem>("SELECT * FROM Sessions");

                                //traces should be checked by session instead of only db
                                bool sessionsExistsInProject = false;
                                // Stops at the first session that has data and at least one stored
                                // position. Until then it runs one positions query per session.
                                foreach (var session in allSessions)
                                {
                                    var positionsInProject = conn.Query<TraceItem>("SELECT * FROM Positions WHERE SessionGUID = ? ORDER BY UtcDateTime", session.SessionGUID);

                                    if (session.HasData && positionsInProject.Count > 0)
                                    {
                                        sessionsExistsInProject = true;
                                        break;
                                    }
                                }
                                //if no remaining features to send update the project status for datatranferred
                                var remainingGUIDs = unsentHistoryEntries.Select(x => x.FeatureGUID).Except(deletedHistoryEntries.Select(x => x.FeatureGUID));

                                // The operator is the non-short-circuit '|', so all three terms
                                // are evaluated. The flag is true when there is any unsent history
                                // row, any session with data and positions, or any closed session
                                // with data that has not been flagged as sent.
                                currentProject.NeedToSendUpdates = unsentHistoryEntries.Count > 0 | sessionsExistsInProject | sessionToSend.Any(x => (x.Flags & SessionItem.FLAG_IS_SENT) == (0));

                                //check media files to send

                                bool mediaFilePending = false;
                                // Each attribute file type has its own folder per project, so
                                // every enum value is visited and a missing folder is skipped.
                                foreach (var attributeFileType in (AttributeFileTypeEnum[])Enum.GetValues(typeof(AttributeFileTypeEnum)))
                                {
                                    var mediaFilesIFolder = await FileMngr.GetAttributesFolder(currentProject.ID, attributeFileType);
                                    if (mediaFilesIFolder != null)
                                    {
                                        var mediaFilesInDir = await mediaFilesIFolder.GetFilesAsync();

                                        foreach (var mediaFile in mediaFilesInDir)
                                        {
                                            //if the file doesn't have a sent file its added to the to be sent list
                                            if (!mediaFile.Name.ToLower().EndsWith(@".sent"))
                                            {
                                                var sentFileName = Path.GetFileNameWithoutExtension(mediaFile.Name) + @".sent";
                                                var sentIFile = await mediaFilesIFolder.GetFileAsync(sentFileName, false);
                                                // No marker: the file is queued for upload and the
                                                // project is forced to send updates.
                                                if (sentIFile == null)
                                                {
                                                    mediaFilePending = true;

                                                    BinaryFilesToSend.Add(mediaFile);
                                                }
                                                else if (AppSettings.DeleteMediaAfterSync) //if sentFile exist and atttachement should be deleted
                                                {
                                                    await mediaFile.DeleteAsync();
                                                    await sentIFile.DeleteAsync();
                                                }

                                            }
                                        }
                                    }
                                }

                                //add the Raw gnss files
                                var rawGNSSFileFolder = await FileMngr.GetRawGNSSFolder();
                                // The raw GNSS folder is shared by all projects.
                                // GetInfoFromGNSSFileName reads the project id and session GUID
                                // out of each name, and only files of the current project are
                                // looked at.
                                bool rawDataFilePending = false;
                                bool rawDataFileToSend = false;
                                if (rawGNSSFileFolder != null)
                                {
                                    var rawDataFiles = await rawGNSSFileFolder.GetFilesAsync();
                                    foreach (var rawFile in rawDataFiles)
                                    {

                                        if (FileMngr.GetInfoFromGNSSFileName(rawFile.Name, out int rawProjectId, out string rawFileSessionGUID)
                                            && currentProject.ID == rawProjectId)
                                        {

                                            // Matched against every session in the database, open
                                            // or closed. A file whose session is not found is
                                            // neither queued nor deleted.
                                            var matchingSession = allSessions.FirstOrDefault(x => x.SessionGUID == rawFileSessionGUID);

                                            var sentFileName = Path.GetFileNameWithoutExtension(rawFile.Name) + ".sent";
                                            // Files that already have a ".sent" marker are ignored
                                            // entirely.
                                            if (!await rawGNSSFileFolder.FileExistAsync(sentFileName))
                                            {
                                                if (matchingSession != null)
                                                {
                                                    // A session with data marks the project as pending
                                                    // even while the session is open, but the file is
                                                    // only queued once the session is closed. A closed
                                                    // session without data no longer needs the file, so
                                                    // it is deleted. An open session without data leaves
                                                    // the file in place.
                                                    if (matchingSession.HasData)
                                                    {
                                                        //Raw gnss files should be send even if the session is open (stream raw gnss if available regarless of session status)

                                                        rawDataFilePending = true;
                                                        if (matchingSession.Closed) //raw gnss file will be sent only for closed session
                                                        {
                                                            BinaryFilesToSend.Add(rawFile);
                                                            rawDataFileToSend = true;

                                                        }

                                                    }
                                                    else if (matchingSession.Closed)
                                                    {
                                                        //no more reference to this file
                                                        await FileMngr.DeleteRawGNSSFile(rawFile.Name);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                // Pending media or a queued raw file forces an upload even when no
                                // history or session data is waiting.
                                if (mediaFilePending | rawDataFileToSend)
                                {
                                    //we need to do an update for files anyway to update the attribute files list
                                    currentProject.NeedToSendUpdates = true;
                                }
                                // The number of unsent features is added onto the SOME_UNSENT enum
                                // value, so the status itself carries the count. For example, 2
                                // remaining GUIDs gives SOME_UNSENT + 2. The continue skips the
                                // file-based status below.
                                if (remainingGUIDs.Count() > 0)
                                {
                                    currentProject.DataSentStatus = LocalDataTransferStatusEnum.SOME_UNSENT + remainingGUIDs.Count();
                                    continue;
                                }

                                // rawDataFilePending also counts files of still-open sessions, so
                                // the project stays SOME_UNSENT even though those files were not
                                // queued.
                                if (mediaFilePending | rawDataFilePending)
                                {
                                    currentProject.DataSentStatus = LocalDataTransferStatusEnum.SOME_UNSENT;
                                }
                                else
                                {
                                    currentProject.DataSentStatus = LocalDataTransferStatusEnum.ALL_SENT;
                                }



                            }
                        }

                    }
                }
                return;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Compares local and server versions and fills XmlFilesToRequest, XmlFilesToRemove and
        /// OfflineMapIdsToRequest. It may insert REMOTE_ONLY placeholders into myProjectsList, then
        /// fetches server update dates for the whole list, placeholders included. Local versions
        /// must be gathered first because the map filter and the missing-item checks rely on them.
        /// If the server list cannot be fetched, nothing else runs, not even the date requests.
        /// </summary>
        private async Task CheckForUpdatesFromServer(bool IsHardSync, SyncLog syncAnalysisLog = null, CancellationToken cancelToken = new CancellationToken())
        {
            //Get The local Versions
            GetLocalFilesVersions();

            //Get The Server Versions
            if (!await GetServerFilesVersionList(syncAnalysisLog, cancelToken))
                return;

            //analyse the items that are to be updated (server version is different than local)
            foreach (var FileInfo in m_LocalFilesVersionList)
            {
                // Items are matched on Id and FileType, and versions are compared as plain
                // strings. Example: local form 7 at "3" against server form 7 at "4" is requested.
                // When no server item has that Id and type, only projects go to XmlFilesToRemove;
                // missing forms are kept.
                if (m_ServerFilesVersionList.Any(p => p.Id == FileInfo.Id && p.FileType == FileInfo.FileType && p.Version != FileInfo.Version))
                {
                    // The local entry is queued, not the server one, but PerformSync only uses its
                    // Id and FileType.
                    XmlFilesToRequest.Add(FileInfo);
                }
                else if (!m_ServerFilesVersionList.Any(p => p.Id == FileInfo.Id && p.FileType == FileInfo.FileType) && FileInfo.FileType == UpdateItemType.Project)
                {
                    //local fileInfo is not found on server but the Id and type of file still exists: set for original deletion
                    XmlFilesToRemove.Add(FileInfo);
                }
            }




            //add only ids of the items to request to the list of things to request (missing items on the phone)
            foreach (var FileInfo in m_ServerFilesVersionList)
            {
                // Check iof the items from server already exist for offline map
                if (FileInfo.FileType == UpdateItemType.OfflineMap && !await FileMngr.LayerBinaryFileExists(FileInfo.Id))
                {
                    // A map goes to the request list only if its layer file is absent and either
                    // the sync is hard or some local project references it offline.
                    if (IsHardSync || m_OfflineMapIdsInLocalProjects.Any(x => x == FileInfo.Id))
                    {
                        if (!OfflineMapIdsToRequest.Contains(FileInfo.Id))
                            OfflineMapIdsToRequest.Add(FileInfo.Id);
                    }
                }

                // Check iof the items from server already exist for forms and attachments
                if (!m_LocalFilesVersionList.Any(p => p.Id == FileInfo.Id && p.FileType == FileInfo.FileType))
                {
                    // Every OfflineMap server entry reaches this point, because the local list
                    // never holds maps, but none of them matches these type checks. A missing
                    // project's XML is fetched only on a hard sync. Otherwise only a placeholder
                    // is added below, and its data comes later through the database download.
                    if (FileInfo.FileType == UpdateItemType.Form || (FileInfo.FileType == UpdateItemType.Project && IsHardSync)) // Project xml will be dowloadec only if hard sync
                    {
                        XmlFilesToRequest.Add(FileInfo);
                    }
                    // A project absent from the local list may already be a REMOTE_ONLY
                    // placeholder from an earlier analysis. The lookup in myProjectsList stops a
                    // second placeholder from being added.
                    if (FileInfo.FileType == UpdateItemType.Project)
                    {
                        if (myProjectsList.FirstOrDefault(proj => proj.ID == FileInfo.Id) == null)
                        {
                            //add project if not existing which will downloads the sqlite database
                            ProjectInfo projectInfo = new ProjectInfo(FileInfo.Id, FileInfo.Name)
                            {
                                DataSentStatus = LocalDataTransferStatusEnum.REMOTE_ONLY
                            };//not in database or need update

                            // Finds the first project whose name does not sort before the new one,
                            // ignoring case under the current culture. Example: existing "Alpha",
                            // "Delta" and new "beta" insert at index 1. The list stays ordered
                            // only if it was ordered before.
                            int index = 0;
                            while (index < myProjectsList.Count && string.Compare(myProjectsList[index].Name, projectInfo.Name, StringComparison.CurrentCultureIgnoreCase) < 0)
                                index++;
                            myProjectsList.Insert(index, projectInfo); //add new projects to list
                        }
                    }
                }
            }
            //Check if project has a newer server version than local (via server update date)

            await GetServerLastDatabaseUpdate(myProjectsList, syncAnalysisLog);

        }

        /// <summary>
        /// Collects the distinct geoid ids of current forms that are not yet stored on the device.
        /// An Id of 0 or a null Geoid means the form needs none. Forms downloaded later in
        /// PerformSync can add more ids.
        /// </summary>
        private async Task CheckForMissingGeoids()
        {
            GeoidIdsToRequest.Clear();
            var currentGeoidIds = await FileMngr.GetCurrentGeoidIds();
            foreach (var formInList in myFormsList)
            {
                if (formInList.Geoid != null && formInList.Geoid.Id != 0
                    && !currentGeoidIds.Any(x => x == formInList.Geoid.Id)
                    && !GeoidIdsToRequest.Any(x => x == formInList.Geoid.Id))
                {
                    GeoidIdsToRequest.Add(formInList.Geoid.Id);
                }
            }
        }

        /// <summary>
        /// Downloads the datum shift list only when the server version number is greater than the
        /// local one. With no local info, -1 is used, so any version of 0 or more triggers a
        /// download. Example: local 4 and server 5 downloads; server 4 does nothing. Any exception
        /// leaves the current info as it is.
        /// </summary>
        private async Task CheckDatumShift()
        {
            try
            {
                var datumShiftVersionResponse = await m_WebManager.GetDatumShiftsListVersion();
                if (datumShiftVersionResponse.IsSuccess())
                {
                    if (datumShiftVersionResponse.Data.ToObject<int>() > (localDatumShiftInfo?.Version ?? -1))
                    {
                        var datumShiftsResponse = await m_WebManager.GetDatumShiftsList();
                        if (datumShiftsResponse.IsSuccess())
                        {
                            localDatumShiftInfo = datumShiftsResponse.Data.ToObject<DatumShiftInfo>();
                            // localDatumShiftInfo is updated in memory first, then the received
                            // JSON is written to disk in indented form.
                            await FileMngr.SaveDatumShiftFile(datumShiftsResponse.Data.ToString(Formatting.Indented));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Set by AnalyzeSyncStatus from CollectManager. It is the same list object, so
        /// placeholders inserted during analysis appear in the manager's list too.
        /// </summary>
        private List<ProjectInfo> myProjectsList;
        /// <summary>
        /// Forms read during analysis. PerformSync also uses them as the on-disk reference when it
        /// compares datum shift settings.
        /// </summary>
        private ReadOnlyCollection<FeatureDefinition> myFormsList;
        private DatumShiftInfo localDatumShiftInfo;

        /// <summary>
        /// Holds the semaphore while it resets the work lists and runs the analysis in order: the
        /// local send scan, then, unless the mode is SEND_ONLY, the missing geoids, the server
        /// version comparison (hard only for HARD mode), and the datum shift check. SEND_ONLY
        /// returns SUCCESS right after the local scan. An exception returns the log with the
        /// entries gathered so far and its SyncResult untouched. The wait on the semaphore ignores
        /// the cancellation token.
        /// </summary>
        public async Task<SyncLog> AnalyzeSyncStatus(CollectManager collectManager, SyncModeEnum SyncMode, CancellationToken cancelToken = new CancellationToken())
        {
            await syncSemaphore.WaitAsync();
            ClearAll();

            var syncAnalysisLog = new SyncLog();
            myProjectsList = collectManager.MyProjectsList;
            myFormsList = collectManager.MyFormsList;
            localDatumShiftInfo = collectManager.DatumShiftList;
            try
            {
                // Runs first so that NeedToSendUpdates and DataSentStatus are current before any
                // server data is looked at.
                await CheckLocalUpdatesToSend();

                if (SyncMode == SyncModeEnum.SEND_ONLY)
                {
                    syncAnalysisLog.SyncResult = SyncResultEnum.SUCCESS;
                    return syncAnalysisLog;
                }

                // Geoids are checked before the server comparison, using only the forms already on
                // the device.
                await CheckForMissingGeoids();

                await CheckForUpdatesFromServer(SyncMode == SyncModeEnum.HARD, syncAnalysisLog, cancelToken);

                await CheckDatumShift();
                
                // Any failed entry from the server steps makes the analysis INCOMPLETE, even when
                // the work lists were filled.
                if (syncAnalysisLog.LogEntries.Any(x => x.IsSuccess() == false))
                {
                    syncAnalysisLog.SyncResult = SyncResultEnum.INCOMPLETE;
                }
                else
                {
                    syncAnalysisLog.SyncResult = SyncResultEnum.SUCCESS;
                }
                return syncAnalysisLog;

            }
            catch (Exception)
            {
                return syncAnalysisLog;
            }
            finally
            {
                syncSemaphore.Release();
            }
        }

        private readonly SemaphoreSlim syncSemaphore;

        /// <summary>
        /// Consumes the lists built by the last AnalyzeSyncStatus and runs the sync in fixed
        /// stages: project upload, file upload, project removal, XML download, database download,
        /// geoids, offline maps, and datum shift geometries. Cancellation at any network call
        /// returns the log at once. Other failures set syncErrorsOccured, and the run then ends
        /// without SUCCESS. SelectedProject supplies the in-memory state of the open project, such
        /// as its current and previous sessions and its history list.
        /// </summary>
        public async Task<SyncLog> PerformSync(IEnumerable<ProjectInfo> projectsList, IProgress<SyncProgress> ProgressReporter = null, CancellationToken cancelToken = new CancellationToken(), ProjectItem SelectedProject = null)
        {
            var syncMutexAcquired = false;
            var NumberOfUpdatesToSend = 0;
            bool syncErrorsOccured = false;
            var SyncProgressReport = new SyncProgress();
            var syncLog = new SyncLog();

            try
            {
                // Counts and iterations use this copy, so the caller's sequence is enumerated only
                // once.
                var projectsListCopy = new List<ProjectInfo>(projectsList);
                // A project needs a download when the server saved data after the last local
                // update, or when it exists only as a REMOTE_ONLY placeholder.
                var projectsToDownloadCount = projectsListCopy.Where(x => x.LastServerDataBaseUpdate > x.LastDataBaseUpdate || x.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY).Count(); //les project a updates
                var projectsToSendCount = projectsListCopy.Where(x => x.NeedToSendUpdates).Count(); //les project a envoyer (update ou files ...)
                var datumShiftProjectsCount = 0;
                // Grouped stages count as one step, per-item lists as one step per item. Example:
                // 3 projects to send (1), 2 binary files (2), 1 project to remove (1), 2 XML files
                // (2), 1 geoid (1), no maps (0), and 1 project to download (1) give 8 steps.
                NumberOfUpdatesToSend =
                    (projectsToSendCount > 0 ? 1 : 0)
                    + BinaryFilesToSend.Count
                    + (XmlFilesToRemove.Count() > 0 ? 1 : 0)
                    + XmlFilesToRequest.Count
                    + GeoidIdsToRequest.Count
                    + OfflineMapIdsToRequest.Count
                    + (projectsToDownloadCount > 0 ? 1 : 0);

                SyncProgressReport.SetNumberOfSteps(NumberOfUpdatesToSend);
                ProgressReporter?.Report(SyncProgressReport);

                // Returns before the semaphore is taken, so an empty plan never waits for an
                // analysis that is still running.
                if (NumberOfUpdatesToSend == 0)
                {
                    syncLog.SyncResult = SyncResultEnum.NO_SYNC_NECESSARY;
                    return syncLog;
                }

                // A single byte-progress sink shared by every upload and download. Each callback
                // copies the byte counts into the shared report and republishes it.
                Progress<DownloadBytesProgress> dowProgress = new Progress<DownloadBytesProgress>();
                dowProgress.ProgressChanged += (s, args) =>
                {
                    SyncProgressReport.SetReceivedBytes(args.BytesReceived, args.TotalBytes);
                    ProgressReporter?.Report(SyncProgressReport);
                };
                bool skipMapsAndGeoidsOnCellular = false;
                bool skipMediaOnCellular = false;
                var current = Connectivity.ConnectionProfiles;
                // Counts as cellular-only when the device has internet access through a cellular
                // profile and no WiFi, Bluetooth or Ethernet profile is present.
                var isPocketOnCellularOnly = (Connectivity.NetworkAccess == NetworkAccess.Internet
                        && current.Contains(ConnectionProfile.Cellular)
                        && !current.Contains(ConnectionProfile.WiFi)
                        && !current.Contains(ConnectionProfile.Bluetooth)
                        && !current.Contains(ConnectionProfile.Ethernet));

                // The skip flags only apply when cellular is the only connection and the matching
                // setting does not allow cellular use.
                skipMapsAndGeoidsOnCellular = !(AppSettings.UseCellularForOfflineMapsAndGeoids) && isPocketOnCellularOnly;
                skipMediaOnCellular = !(AppSettings.UseCellularForMedia) && isPocketOnCellularOnly;

                try
                {

                    // Taken here, after the early return, and released in the finally below only
                    // if it was acquired. This wait is not cancellable.
                    await syncSemaphore.WaitAsync();
                    syncMutexAcquired = true;

                    #region Upload Projects
                    // Gathers histories, positions and sessions from every project that needs it
                    // into one UploadDataFormat and sends it in a single request. Local rows are
                    // marked or removed only after that request succeeds.
                    if (projectsToSendCount > 0)
                    {
                        try
                        {
                            var sendDataFormat = new UploadDataFormat();
                            var sessionGUIDToSendPositions = new List<string>();
                            var historiesToMarkSent = new Dictionary<int, List<HistoryItem>>(); //dictonary of <projectId, <listOfHistories>>
                            var dupProjCheck = new List<int>();

                            foreach (var currentProject in projectsListCopy)
                            {
                                // A project can appear in the input more than once. Only its first
                                // occurrence is collected, so no history row is uploaded twice.
                                if (dupProjCheck.Any(x => x == currentProject.ID)) //make sure we dont add the same project twice: could happen with selected project added twice
                                    continue;
                                dupProjCheck.Add(currentProject.ID);
                                if (currentProject.NeedToSendUpdates)
                                {
                                    //Create Json content containing deleted,created and updated fields
                                    var databasePath = await FileMngr.GetDatabasePath(currentProject.ID, false);
                                    if (databasePath != null)
                                    {
                                        using (var conn = new SQLiteConnection(databasePath,
                                                SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex))
                                        {
                                            var allSessions = conn.Query<SessionItem>("SELECT * FROM Sessions");

                                            // The selected project's current session may not be in
                                            // the Sessions table yet. It is added to this
                                            // in-memory list so that its data is collected as
                                            // well.
                                            if (SelectedProject != null && currentProject.ID == SelectedProject.ID
                                                && !allSessions.Any(x => x.SessionGUID == SelectedProject.CurrentSession?.SessionGUID))
                                            {
                                                allSessions.Add(SelectedProject.CurrentSession);
                                            }

                                            foreach (var session in allSessions)
                                            {
                                                // Device metadata is filled in on the in-memory
                                                // session object that is about to be uploaded.
                                                if (session.MetadataObject == null || session.MetadataObject.Empty || !session.MetadataObject.DataAvailable || session.Metadata == "")
                                                    session.GetDeviceInfo();  //if session is empty or doesn't have valid meta update it

                                                //send only new histories
                                                var historiesInSession = conn.Query<HistoryItem>("SELECT * FROM History WHERE SessionGuid = ? AND Sent = 0 ORDER BY UtcDateTime", session.SessionGUID);
                                                // Only unsent history rows, in time order, are
                                                // uploaded. The same objects are kept per project so
                                                // that their Sent flag can be written once the
                                                // upload succeeds.
                                                if (historiesInSession.Count > 0)
                                                {
                                                    sendDataFormat.History.AddRange(historiesInSession);
                                                    //copy will be used to update sent flag later in case the update is successful
                                                    if (!historiesToMarkSent.ContainsKey(currentProject.ID))
                                                    {
                                                        historiesToMarkSent[currentProject.ID] = new List<HistoryItem>();
                                                    }
                                                    historiesToMarkSent[currentProject.ID].AddRange(historiesInSession);
                                                }

                                                // Positions have no sent flag. Every stored position
                                                // of the session is read, but it is only uploaded
                                                // when the session has data.
                                                var tracesInSession = conn.Query<TraceItem>("SELECT * FROM Positions WHERE SessionGuid = ? ORDER BY UtcDateTime", session.SessionGUID);

                                                if (tracesInSession.Count > 0 && session.HasData)
                                                {
                                                    sendDataFormat.Positions.AddRange(tracesInSession);
                                                    sessionGUIDToSendPositions.Add(session.SessionGUID);
                                                }

                                                //send only session to send if positions or history items were added
                                                if (historiesInSession.Count > 0
                                                    || (tracesInSession.Count > 0 && session.HasData) 
                                                    || (session.Closed && session.HasData && (session.Flags & SessionItem.FLAG_IS_SENT) == 0))//once its sent no need to resend
                                                {
                                                    // A session record goes out when it contributed
                                                    // histories or positions, or when it is closed with
                                                    // data and not yet flagged as sent. Once
                                                    // FLAG_IS_SENT is set, a closed session no longer
                                                    // qualifies on its own.
                                                    sendDataFormat.Sessions.Add(session);
                                                }

                                            }
                                        }
                                    }
                                }
                            }

                            // When nothing was collected, no request is made and no log entry is
                            // written, but the progress step still advances below.
                            if (sendDataFormat.History.Count > 0 || sendDataFormat.Sessions.Count > 0 || sendDataFormat.Positions.Count > 0)
                            {

                                var uploadResponse = await m_WebManager.UploadData(JsonConvert.SerializeObject(sendDataFormat), cancelToken);
                                if (uploadResponse.IsSuccess())
                                {
                                    // After a successful upload, every project in the copy is
                                    // cleaned up, including ones that contributed nothing.
                                    foreach (var currentProject in projectsListCopy)
                                    {
                                        var databasePath = await FileMngr.GetDatabasePath(currentProject.ID, false);
                                        if (databasePath != null)
                                        {
                                            using (var conn = new SQLiteConnection(databasePath,
                                                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex))
                                            {
                                                // Positions of closed sessions, and of any session
                                                // whose positions were just uploaded, are deleted.
                                                // An open session therefore only sends positions
                                                // recorded after this point next time.
                                                foreach(var sessionEntry in conn.Query<SessionItem>("SELECT * FROM Sessions"))
                                                {
                                                    if (sessionEntry.Closed || sessionGUIDToSendPositions.Any(x => x == sessionEntry.SessionGUID)) 
                                                        conn.Execute("DELETE FROM Positions WHERE SessionGUID = ?", sessionEntry.SessionGUID);
                                                }
                                                //set date time sent on filtred values only
                                                var sessionsWithHistory = sendDataFormat.Sessions.Where(x => x.ProjectID == currentProject.ID);
                                                // Closed sessions that were uploaded get
                                                // FLAG_IS_SENT. If any did, all uploaded sessions of
                                                // this project are written back. Closed sessions
                                                // without data are then removed from the table.
                                                bool sessionsMarkedAsSent = false;
                                                foreach (var session in sessionsWithHistory)
                                                {
                                                    if (session.Closed)
                                                    {
                                                        session.Flags |= SessionItem.FLAG_IS_SENT;
                                                        sessionsMarkedAsSent = true;
                                                    }
                                                }
                                                if (sessionsMarkedAsSent)
                                                    conn.UpdateAll(sessionsWithHistory);
                                                //find all session which were closed and were empty => delete
                                                conn.Execute("DELETE FROM Sessions WHERE Closed = 1 AND HasData = 0");

                                                //when successful mark all Local updates in the project's database as "Sent"
                                                if (historiesToMarkSent.ContainsKey(currentProject.ID) && historiesToMarkSent[currentProject.ID].Count > 0)
                                                {
                                                    // Writes the Sent flag for exactly the rows
                                                    // collected before the upload. Rows added to History
                                                    // since then stay unsent.
                                                    historiesToMarkSent[currentProject.ID].ForEach(x => x.Sent = true);
                                                    conn.UpdateAll(historiesToMarkSent[currentProject.ID]);
                                                }

                                            }


                                            //Do update for project

                                            if (SelectedProject != null && currentProject.ID == SelectedProject.ID)
                                            {
                                                // Keeps the open project's in-memory history list in
                                                // step with the database. Every item in it is marked
                                                // sent.
                                                SelectedProject.HistoryList.ForEach(x => x.Sent = true);
                                            }

                                        }
                                    }
                                    // One success entry for the whole combined upload.
                                    var uploadInfo = new SyncLogItem(SyncStepEnum.DATABASE_UPLOAD, uploadResponse.HttpCode, uploadResponse.LocalErrorCode, @"Project update to server");
                                    syncLog.LogEntries.Add(uploadInfo);
                                }
                                else
                                {
                                    // Cancellation and access denied both end the sync here, and
                                    // the outer finally releases the semaphore. Any other failure
                                    // sets syncErrorsOccured, which makes the file upload stage
                                    // below skip all files.
                                    if (uploadResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                    {
                                        var canceledInfo = new SyncLogItem(SyncStepEnum.DATABASE_UPLOAD, 0, SyncErrorEnum.CANCELLED, @"Project update to server");
                                        syncLog.LogEntries.Add(canceledInfo);
                                        return syncLog;
                                    }
                                    else if (uploadResponse.IsAccessDenied())
                                    {
                                        var canceledInfo = new SyncLogItem(SyncStepEnum.DATABASE_UPLOAD, uploadResponse.HttpCode, uploadResponse.LocalErrorCode, @"Project update to server");
                                        syncLog.LogEntries.Add(canceledInfo);
                                        return syncLog;
                                    }
                                    else
                                    {
                                        var errInfo = new SyncLogItem(SyncStepEnum.DATABASE_UPLOAD, uploadResponse.HttpCode, uploadResponse.LocalErrorCode, @"Project update to server");
                                        syncLog.LogEntries.Add(errInfo);
                                        syncErrorsOccured = true;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception while collecting or cleaning up counts as a failed
                            // database upload. Removal and database download later check for that.
                            syncErrorsOccured = true;
                            var errInfo = new SyncLogItem(SyncStepEnum.DATABASE_UPLOAD, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Project update to server");
                            syncLog.LogEntries.Add(errInfo);
                        }

                        // Step increments are guarded so the current step never passes the total
                        // that was set at the start.
                        if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                            SyncProgressReport.CurrentSyncStep++;
                    }

                    #endregion

                    #region Upload Media Files

                    // Files are uploaded only when no error has occurred yet. A file failure sets
                    // the flag, but the remaining files in this loop are still attempted.
                    if (BinaryFilesToSend.Count > 0 && !syncErrorsOccured)
                    {
                        foreach (var mediaFile in BinaryFilesToSend)
                        {
                            // File names are parsed first as raw GNSS names and then as media
                            // names. A name matching neither is skipped, but it still advances a
                            // step.
                            if (FileMngr.GetInfoFromGNSSFileName(mediaFile.Name, out int projectId, out string sessionGUID)) //RawGNSS data to send
                            {
                                // A raw file that belongs to the session still open in the
                                // selected project cannot be uploaded yet. It counts as an error,
                                // advances its step and stays on disk.
                                if (SelectedProject != null && SelectedProject.SessionIsOpen)
                                {//session is open: need to waitfor the session to end: remove from list

                                    if (sessionGUID == SelectedProject.CurrentSession?.SessionGUID)
                                    {
                                        syncErrorsOccured = true;
                                        var uploadInfo = new SyncLogItem(SyncStepEnum.FILE_UPLOAD, 0, SyncErrorEnum.SESSIONISOPEN, @"Cannot send raw gnns file with open session", mediaFile.Name);
                                        syncLog.LogEntries.Add(uploadInfo);
                                        if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                            SyncProgressReport.CurrentSyncStep++;
                                        continue;
                                    }
                                }

                                //Do not send not needed file; session with no data
                                if (SelectedProject != null &&
                                    ((SelectedProject.CurrentSession != null &&
                                    sessionGUID == SelectedProject.CurrentSession.SessionGUID
                                    && SelectedProject.CurrentSession.Closed
                                    && !SelectedProject.CurrentSession.HasData)
                                    || (SelectedProject.PreviousSession != null
                                    && sessionGUID == SelectedProject.PreviousSession.SessionGUID
                                    && SelectedProject.PreviousSession.Closed
                                    && !SelectedProject.PreviousSession.HasData)))
                                {
                                    // The raw file of a closed current or previous session that
                                    // ended without data is no longer needed and is deleted
                                    // without being uploaded. In this case no progress step is
                                    // taken.
                                    await FileMngr.DeleteRawGNSSFile(mediaFile.Name);
                                    continue;
                                }



                                // Raw GNSS files are uploaded with the session GUID parsed from
                                // their file name.
                                var uploadResponse = await m_WebManager.UploadGNSSBinaryFile(mediaFile, sessionGUID, dowProgress, cancelToken);

                                if (uploadResponse.IsSuccess())
                                {
                                    //mark the file as sent
                                    var parentIFolder = await mediaFile.GetParentAsync();
                                    // Opening the marker with create set to true writes the
                                    // ".sent" file that CheckLocalUpdatesToSend looks for, so this
                                    // file is not queued again.
                                    await parentIFolder.GetFileAsync(Path.GetFileNameWithoutExtension(mediaFile.Name) + ".sent", true);
                                }
                                else if (uploadResponse.HttpCode == HttpStatusCode.BadRequest)
                                {
                                    // A BadRequest reply does not set the error flag. The raw file
                                    // is deleted only if the project database has neither a
                                    // session nor a feature that refers to its session GUID.
                                    // Otherwise it stays for a later sync.
                                    var databasePath = await FileMngr.GetDatabasePath(projectId, false);
                                    if (databasePath != null)
                                    {
                                        using (var conn = new SQLiteConnection(databasePath,
                                                SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex))
                                        {

                                            if (!conn.Query<SessionItem>("SELECT * FROM Sessions").Any(x => x.SessionGUID == sessionGUID) //no session in db anymore
                                                && conn.Query<FeatureItem>("SELECT * FROM Features WHERE LastSessionGuid = ?", sessionGUID).Count == 0) //no features in db using the session GUID anymore
                                            {
                                                await FileMngr.DeleteRawGNSSFile(mediaFile.Name);
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    if (uploadResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                    {
                                        var errInfo = new SyncLogItem(SyncStepEnum.FILE_UPLOAD, 0, SyncErrorEnum.CANCELLED, @"Raw gnss file sending cancelled", mediaFile.Name);
                                        syncLog.LogEntries.Add(errInfo);
                                        return syncLog;
                                    }
                                    else
                                    {
                                        syncErrorsOccured = true;
                                    }
                                }

                                var infoResult = new SyncLogItem(SyncStepEnum.FILE_UPLOAD, uploadResponse.HttpCode, uploadResponse.LocalErrorCode, @"Raw gnss file sending", mediaFile.Name);
                                syncLog.LogEntries.Add(infoResult);
                            }
                            else if (FileMngr.GetInfoFromMediaFileName(mediaFile.Name, out int mediaFormId, out string extension, out int formFeatureClassId, out string fileType)) //Attribute data to send
                            {
                                // Media is held back on cellular by design. The NOWIFI entry and
                                // the error flag still keep the final result from being SUCCESS.
                                if (skipMediaOnCellular)
                                {
                                    syncErrorsOccured = true; //not an issue; this is the purpose of the option
                                    var errors = new SyncLogItem(SyncStepEnum.FILE_UPLOAD, 0, SyncErrorEnum.NOWIFI, @"Binary file to send", mediaFile.Name);
                                    syncLog.LogEntries.Add(errors);
                                }
                                else
                                {
                                    // Media uploads are keyed by the form id that
                                    // GetInfoFromMediaFileName parsed out of the file name.
                                    var uploadResponse = await m_WebManager.UploadMediaFile(mediaFile, mediaFormId, dowProgress, cancelToken);

                                    if (uploadResponse.IsSuccess())
                                    {
                                        //mark the file as send
                                        var parentIFolder = await mediaFile.GetParentAsync();
                                        await parentIFolder.GetFileAsync(Path.GetFileNameWithoutExtension(mediaFile.Name) + ".sent", true);
                                    }
                                    else
                                    {
                                        if (uploadResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                        {
                                            var errInfo = new SyncLogItem(SyncStepEnum.FILE_UPLOAD, 0, SyncErrorEnum.CANCELLED, @"Upload media file - cancelled", mediaFile.Name);
                                            syncLog.LogEntries.Add(errInfo);
                                            return syncLog;
                                        }
                                        else
                                        {
                                            syncErrorsOccured = true;
                                        }
                                    }

                                    // Written after each upload attempt, so the log shows the
                                    // outcome of every media file.
                                    var infoResult = new SyncLogItem(SyncStepEnum.FILE_UPLOAD, uploadResponse.HttpCode, uploadResponse.LocalErrorCode, $@"Upload media file for project {mediaFormId}", mediaFile.Name);
                                    syncLog.LogEntries.Add(infoResult);
                                }
                            }

                            // One step per file, whatever its outcome.
                            if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                SyncProgressReport.CurrentSyncStep++;
                        }
                    }

                    #endregion

                    #region Remove Old Xml and Sqlite Files
                    // True when any DATABASE_UPLOAD entry reports failure, including the exception
                    // entry. This blocks project removal and database downloads in this sync.
                    var databaseUploadFailed = syncLog.LogEntries.Any(x => x.Step == SyncStepEnum.DATABASE_UPLOAD && !x.IsSuccess());
                    if (XmlFilesToRemove.Count() > 0) //delete files not on server
                    {
                        // When the upload failed, projects missing from the server keep their
                        // files on the device. The step is counted either way.
                        if (!databaseUploadFailed)
                        {
                            foreach (var fileInfo in XmlFilesToRemove)
                            {
                                if (fileInfo.FileType == UpdateItemType.Project)
                                {
                                    try
                                    {
                                        // Removes the project's XML and then its data. An
                                        // exception for one project is ignored and the loop moves
                                        // on.
                                        await FileMngr.DeleteProjectXmlFile(fileInfo.Id);
                                        await FileMngr.DeleteProjectData(fileInfo.Id);
                                    }
                                    catch { }
                                }
                            }
                        }
                        if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                            SyncProgressReport.CurrentSyncStep++;
                    }
                    #endregion


                    #region Update Xml

                    if (XmlFilesToRequest.Count > 0)
                    {

                        // Ids of downloaded forms whose UseDatumShift setting changed, and pairs
                        // of old and new definitions for projects whose structure changed.
                        var formsWithDatumShiftChange = new List<int>();
                        var projectsUpdated = new List<(ProjectDefinition, ProjectDefinition)>(); //contains project for wich the structure changed
                        foreach (var fileInfo in XmlFilesToRequest)
                        {
                            ProjectDefinition PreviousProjectDef = null;
                            bool updated_featureVersion = false;
                            if (fileInfo.FileType == UpdateItemType.Project)
                            {
                                //save previous project definition for new project def comparaison
                                PreviousProjectDef = await FileMngr.GetProjectDefinitionFromXmlFile(fileInfo.Id);

                                // The old definition is read before the download overwrites it, so
                                // it can be compared with the new one.
                                var xmlResponse = await m_WebManager.GetProjectXml(fileInfo.Id, cancelToken);
                                if (xmlResponse.IsSuccess())
                                {
                                    if (xmlResponse.Data != null)
                                    {
                                        try
                                        {
                                            // The new XML is saved before it is parsed. A project
                                            // without an earlier definition is saved and not
                                            // compared.
                                            var projectXmlFileContent = (string)xmlResponse.Data[@"ProjectXml"];

                                            await FileMngr.SaveProjectXmlFile(fileInfo.Id, projectXmlFileContent);

                                            if (PreviousProjectDef != null)
                                            {
                                                using (var reader = new StringReader(projectXmlFileContent))
                                                {
                                                    var serializer = new XmlSerializer(typeof(ProjectDefinition));
                                                    var NewProjectDef = (ProjectDefinition)serializer.Deserialize(reader);

                                                    // Counts as a structural change when the synchro
                                                    // operation flipped, when a form was removed or
                                                    // added, or when a form's ReadOnly flag flipped.
                                                    // Example: old form ids {1, 2} and new {2, 3} match
                                                    // on both the removed and the added test.
                                                    if (   PreviousProjectDef.Synchro.Operation != NewProjectDef.Synchro.Operation //Import/export was switched
                                                        || PreviousProjectDef.FeatureClasses.Any(x => !NewProjectDef.FeatureClasses.Any(y => x.Id == y.Id)) //any old form is not in the new
                                                        || NewProjectDef.FeatureClasses.Any(x => !PreviousProjectDef.FeatureClasses.Any(y => x.Id == y.Id)) //any new form
                                                        || NewProjectDef.FeatureClasses.Any(x => PreviousProjectDef.FeatureClasses.Any(y => x.Id == y.Id && x.ReadOnly != y.ReadOnly))) //the read/write access were switched for any form
                                                    {
                                                        projectsUpdated.Add((PreviousProjectDef, NewProjectDef));
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // A parse or save failure skips both the log entry and
                                            // the progress step for this item.
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    if (xmlResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                    {
                                        var errInfo = new SyncLogItem(SyncStepEnum.XML_DOWNLOAD, 0, SyncErrorEnum.CANCELLED, @"Xml file download");
                                        syncLog.LogEntries.Add(errInfo);
                                        return syncLog;
                                    }
                                    else
                                    {
                                        syncErrorsOccured = true;
                                    }
                                }
                                var result = new SyncLogItem(SyncStepEnum.XML_DOWNLOAD, xmlResponse.HttpCode, xmlResponse.LocalErrorCode, @"Xml file download id " + fileInfo.Id);
                                syncLog.LogEntries.Add(result);
                            }
                            else if (fileInfo.FileType == UpdateItemType.Form)
                            {
                                // Forms go through the same download flow but are parsed in full,
                                // so that new geoid needs and datum shift changes can be spotted.
                                var xmlResponse = await m_WebManager.GetFeatureClassXml(fileInfo.Id, cancelToken);

                                if (xmlResponse.IsSuccess())
                                {
                                    if (xmlResponse.Data != null)
                                    {
                                        try
                                        {
                                            var formXmlFileContent = (string)xmlResponse.Data[@"FeatureClassXml"];

                                            var serializer = new XmlSerializer(typeof(FeatureDefinition));
                                            using (var reader = new StringReader(formXmlFileContent))
                                            {
                                                var newFormDefinition = (FeatureDefinition)serializer.Deserialize(reader);

                                                var geoidIdsList = await FileMngr.GetCurrentGeoidIds();
                                                // Adds a geoid that the new form needs and that is
                                                // neither queued nor stored. Because the geoid loop
                                                // then takes one more step, this form's own step is
                                                // not counted, which keeps the total unchanged.
                                                if (newFormDefinition.Geoid != null && newFormDefinition.Geoid.Id != 0
                                                    && !GeoidIdsToRequest.Any(x => x == newFormDefinition.Geoid.Id)
                                                    && !geoidIdsList.Any(x => x == newFormDefinition.Geoid.Id))
                                                {
                                                    GeoidIdsToRequest.Add(newFormDefinition.Geoid.Id);
                                                    updated_featureVersion = true;
                                                }

                                                // Compared with the form as it was loaded at
                                                // analysis time. A brand new form has nothing to
                                                // compare against and never counts as a datum
                                                // change.
                                                var formDefOnDisk = myFormsList.FirstOrDefault(x => x.FeatureClassID == newFormDefinition.FeatureClassID);
                                                if (formDefOnDisk != null
                                                    && newFormDefinition.ReferenceSystem.UseDatumShift != formDefOnDisk.ReferenceSystem.UseDatumShift)
                                                {
                                                    formsWithDatumShiftChange.Add(newFormDefinition.FeatureClassID);

                                                }
                                            }

                                            // Writes over the existing file and then cuts it to
                                            // the new length. Example: 10 000 old bytes and 8 000
                                            // new bytes leave no stale 2 000 bytes behind.
                                            var xmlContentBytes = Encoding.UTF8.GetBytes(formXmlFileContent);
                                            var formFile = await FileMngr.GetFeatureClassXmlFile(fileInfo.Id, true);
                                            using (var formFileStream = await formFile.OpenAsync(OpenFileAccess.ReadAndWrite))
                                            {
                                                await formFileStream.WriteAsync(xmlContentBytes, 0, xmlContentBytes.Length);
                                                formFileStream.SetLength(xmlContentBytes.Length);
                                            }

                                            // Any user copy of this form is deleted once the new
                                            // server definition has been written.
                                            var userFormFile = await FileMngr.GetUserFeatureClassXmlFile(fileInfo.Id, false);
                                            if (userFormFile != null)
                                                await userFormFile.DeleteAsync();
                                        }
                                        catch (Exception)
                                        {
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    if (xmlResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                    {
                                        var errInfo = new SyncLogItem(SyncStepEnum.XML_DOWNLOAD, 0, SyncErrorEnum.CANCELLED, @"Xml file download cancelled");
                                        syncLog.LogEntries.Add(errInfo);
                                        return syncLog;
                                    }
                                    else
                                    {
                                        syncErrorsOccured = true;
                                    }
                                }
                                var result = new SyncLogItem(SyncStepEnum.XML_DOWNLOAD, xmlResponse.HttpCode, xmlResponse.LocalErrorCode, @"Xml file download id " + fileInfo.Id);
                                syncLog.LogEntries.Add(result);
                            }

                            if (!updated_featureVersion) //Make progress bar impression of more activity
                            {
                                if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                    SyncProgressReport.CurrentSyncStep++;
                            }
                        }

                        // For each structurally changed project, LastDataBaseUpdate is reset to
                        // the minimum date so the download stage below counts it again. All local
                        // features are deleted, the saved-on-server time in Info is reset, and
                        // media of removed forms is deleted.
                        foreach (var (PreviousProjDef, newProjectDefinition) in projectsUpdated)
                        {
                            //remove obsolete forms from the database
                            var proj = projectsListCopy.FirstOrDefault(x => x.ID == newProjectDefinition.ProjectID);

                            if (proj != null)
                                proj.LastDataBaseUpdate = DateTime.MinValue;

                            var databasePath = await FileMngr.GetDatabasePath(newProjectDefinition.ProjectID, false);
                            if (databasePath != null)
                            {
                                using (var conn = new SQLiteConnection(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex))
                                {
                                    conn.Execute("DELETE FROM Features");
                                    // The value is built from a constant in invariant format, so
                                    // the statement has a fixed shape.
                                    conn.Execute($"UPDATE Info SET UtcDateTimeSavedOnServer = '{DateTime.MinValue.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}'");
                                }

                                // Forms present in the old definition but absent from the new one.
                                // Only their media folders are removed.
                                var listOfDeleted = PreviousProjDef.FeatureClasses.Where(x => !newProjectDefinition.FeatureClasses.Any(y => x.Id == y.Id));

                                if (listOfDeleted.Count() > 0)
                                {
                                    await FileMngr.DeleteMediaForForms(newProjectDefinition.ProjectID, listOfDeleted);
                                }
                            }
                        }

                        // Counted again because the reset above can move projects into the
                        // download set, for example a project whose server date used to equal its
                        // local date.
                        projectsToDownloadCount = projectsListCopy.Where(x => x.LastServerDataBaseUpdate > x.LastDataBaseUpdate || x.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY).Count();

                        //update datum shift status on projects that were changed
                        if (formsWithDatumShiftChange.Count > 0)
                        {
                            // Every project whose definition contains a form with a changed datum
                            // setting. The list is saved to disk, and each such project adds one
                            // step to the total.
                            var projectsWithDatumChange = new List<int>();
                            foreach (var project in projectsListCopy)
                            {
                                if (project.Definition.FeatureClasses
                                    .Any(x => formsWithDatumShiftChange.Any(y => y == x.Id)))
                                {
                                    projectsWithDatumChange.Add(project.ID);
                                }
                            }
                            await FileMngr.SaveProjectsWithDatumShiftChange(projectsWithDatumChange);
                            datumShiftProjectsCount = projectsWithDatumChange.Count;
                            SyncProgressReport.SetNumberOfSteps(NumberOfUpdatesToSend + datumShiftProjectsCount);
                        }
                    }

                    #endregion

                    #region Update Sqlite and Offline Maps

                    // Downloads project data, either the whole database or only history entries,
                    // for projects that are new or out of date. It is skipped completely after a
                    // failed database upload, though its step is still counted.
                    if (projectsToDownloadCount > 0)
                    {
                        if (!databaseUploadFailed)
                        {
                            int numberDownloaded = 0;
                            // The byte counter is reused as a project counter, starting at 0 of
                            // the projects to download.
                            SyncProgressReport.SetReceivedBytes(numberDownloaded, projectsToDownloadCount);

                            foreach (var currentProject in projectsListCopy)
                            {
                                bool downloadSqliteSuccessful = false;
                                bool sqliteDownloadFailed = false;
                                // Only the projects counted in projectsToDownloadCount move the progress
                                bool countedForDownload = currentProject.LastServerDataBaseUpdate > currentProject.LastDataBaseUpdate || currentProject.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY;
                                try
                                {
                                    var databasePath = await FileMngr.GetDatabasePath(currentProject.ID, false);
                                    // The full zipped database is fetched only when the project
                                    // has never been updated and has no local database file. Every
                                    // other project gets only history entries below.
                                    if (currentProject.LastDataBaseUpdate == DateTime.MinValue && databasePath == null)
                                    {
                                        var sqliteFolder = await FileMngr.GetCurrentProjectFolder(currentProject.ID);
                                        var Filename = $@"{currentProject.ID}";

                                        // The temporary zip is named after the project id. It is
                                        // removed by ClearTemporalFiles after the extraction
                                        // attempt.
                                        var sqliteFile = await FileMngr.CreateTemporalFile(Filename + @".zip");

                                        if (sqliteFolder != null && sqliteFile != null)
                                        {
                                            var sqliteResponse = await m_WebManager.GetSQLiteFromServer(currentProject.ID, sqliteFile, true, null, cancelToken);

                                            if (sqliteResponse.IsSuccess())
                                            {
                                                try
                                                {
                                                    using (var zipFile = ZipFile.OpenRead(sqliteFile.Path))
                                                    {
                                                        // Extraction goes to the project folder, normalised
                                                        // and ending in a separator. An entry whose resolved
                                                        // path falls outside it is skipped. Example: with
                                                        // root "/data/12/", the entry "../x.db" resolves to
                                                        // "/data/x.db" and is not extracted.
                                                        var extractRoot = Path.GetFullPath(string.IsNullOrEmpty(sqliteFolder.Path) ? @"." : sqliteFolder.Path);
                                                        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                                                            extractRoot += Path.DirectorySeparatorChar;
                                                        foreach (var entry in zipFile.Entries)
                                                        {
                                                            var destination = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                                                            if (!destination.StartsWith(extractRoot, StringComparison.Ordinal))
                                                                continue;
                                                            entry.ExtractToFile(destination, true);
                                                        }
                                                    }
                                                    // A database that was just downloaded already holds
                                                    // the server state, so a placeholder project moves
                                                    // straight to ALL_SENT.
                                                    downloadSqliteSuccessful = true;
                                                    if (currentProject.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY)
                                                    {
                                                        currentProject.DataSentStatus = LocalDataTransferStatusEnum.ALL_SENT;   //initial creation of the db so no need to update history
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // Extraction failed. The history path below still
                                                    // runs, with sqliteDownloadFailed passed on to it.
                                                    downloadSqliteSuccessful = false;
                                                    sqliteDownloadFailed = true;
                                                }
                                                // Runs after every successful response, whether the
                                                // extraction worked or not.
                                                await FileMngr.ClearTemporalFiles();
                                            }
                                            else
                                            {
                                                if (sqliteResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                                {
                                                    var errInfo = new SyncLogItem(SyncStepEnum.DATABASE_DOWNLOAD, 0, SyncErrorEnum.CANCELLED, @"Database download cancelled");
                                                    syncLog.LogEntries.Add(errInfo);
                                                    return syncLog;
                                                }
                                                else
                                                {
                                                    syncErrorsOccured = true;
                                                    sqliteDownloadFailed = true;
                                                }
                                            }

                                            var resultInfo = new SyncLogItem(SyncStepEnum.DATABASE_DOWNLOAD, sqliteResponse.HttpCode, sqliteResponse.LocalErrorCode, @"Sqlite project downloaded from server, projectid: " + currentProject.ID);
                                            syncLog.LogEntries.Add(resultInfo);
                                        }
                                        else
                                        {
                                            syncErrorsOccured = true;
                                            var resultInfo = new SyncLogItem(SyncStepEnum.DATABASE_DOWNLOAD, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Project updates downloaded from server, projectid: " + currentProject.ID);
                                            syncLog.LogEntries.Add(resultInfo);
                                        }
                                    }

                                    // Used when no full database was installed in this pass and
                                    // the project is out of date or still a placeholder. The local
                                    // last-update time is sent in invariant format as the lower
                                    // bound.
                                    if (!downloadSqliteSuccessful && (currentProject.LastServerDataBaseUpdate > currentProject.LastDataBaseUpdate || currentProject.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY))
                                    {
                                        var projectModificationsResponse = await m_WebManager.GetHistoryEntries(currentProject.ID, currentProject.LastDataBaseUpdate.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), cancelToken);
                                        if (projectModificationsResponse.IsSuccess())
                                        {
                                            // Entries are applied to the existing database.
                                            // sqliteDownloadFailed is passed through unchanged.
                                            var jsonHistoryEntries = (JArray)projectModificationsResponse.Data;

                                            //Add all edits entries to the already existing sqlite
                                            await currentProject.UpdateDatabaseWithHistoryEntries(jsonHistoryEntries, sqliteDownloadFailed);
                                            if (currentProject.DataSentStatus == LocalDataTransferStatusEnum.REMOTE_ONLY)
                                            {
                                                currentProject.DataSentStatus = LocalDataTransferStatusEnum.ALL_SENT;
                                            }
                                        }
                                        else
                                        {
                                            // Cancellation returns at once. Any other failure only
                                            // sets the flag, and the loop goes on to the next
                                            // project.
                                            if (projectModificationsResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                            {
                                                var errInfo = new SyncLogItem(SyncStepEnum.DATABASE_DOWNLOAD, 0, SyncErrorEnum.CANCELLED, @"Database download cancelled");
                                                syncLog.LogEntries.Add(errInfo);
                                                return syncLog;
                                            }

                                            syncErrorsOccured = true;
                                        }

                                        var historyResult = new SyncLogItem(SyncStepEnum.DATABASE_DOWNLOAD, projectModificationsResponse.HttpCode, projectModificationsResponse.LocalErrorCode, @"Project updates downloaded from server, projectid: " + currentProject.ID);
                                        syncLog.LogEntries.Add(historyResult);
                                    }

                                }
                                catch (System.Exception)
                                {

                                    syncErrorsOccured = true;
                                    var result = new SyncLogItem(SyncStepEnum.DATABASE_DOWNLOAD, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Project updates downloaded from server, projectid: " + currentProject.ID);
                                    syncLog.LogEntries.Add(result);
                                }
                                finally
                                {
                                    // Advances only for projects counted in
                                    // projectsToDownloadCount, even if they failed. It also runs
                                    // when a cancellation returns from inside the try.
                                    if (countedForDownload)
                                    {
                                        numberDownloaded++;
                                        SyncProgressReport.SetReceivedBytes(numberDownloaded, projectsToDownloadCount);
                                        ProgressReporter?.Report(SyncProgressReport);
                                    }
                                }




                            }
                        }
                        if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                            SyncProgressReport.CurrentSyncStep++;
                    }

                    // Geoids are downloaded into the shared Download folder and then moved into
                    // the layers folder. On a cellular-only connection they are skipped, and the
                    // step counter jumps by the whole list.
                    if (GeoidIdsToRequest.Count > 0)
                    {
                        if (skipMapsAndGeoidsOnCellular)
                        {
                            syncErrorsOccured = true;
                            var resultInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, 0, SyncErrorEnum.NOWIFI,
                                @"Geoid request/ No wifi");
                            syncLog.LogEntries.Add(resultInfo);

                            if(SyncProgressReport.CurrentSyncStep<SyncProgressReport.TotalSyncSteps)
                                SyncProgressReport.CurrentSyncStep += GeoidIdsToRequest.Count;
                        }
                        else
                        {
                            IFile geoidFile = null;
                            IFolder downloadFolder;
                            IFolder layersFolder;
                            try
                            {
                                // The Download folder under the file system root is created if it
                                // is missing. Failing to reach either folder marks the sync
                                // INCOMPLETE and returns at once.
                                var systemRoot = await FileSystemSingleton.GetSingleton().GetFolderAsync(FileAccessor_FolderEnum.Environment_SpecialFolder_Root, false);
                                downloadFolder = await systemRoot.GetFolderAsync(@"Download", true);
                                var downloadFolderPath = downloadFolder.Name;

                                layersFolder = await FileMngr.GetLayersFolder();

                                var layersFolderPath = layersFolder.Name;
                            }
                            catch (Exception)
                            {
                                syncLog.SyncResult = SyncResultEnum.INCOMPLETE;
                                var errInfo = new SyncLogItem(SyncStepEnum.LOCAL_SETUP, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Access to local folder issue");
                                syncLog.LogEntries.Add(errInfo);
                                return syncLog;
                            }

                            try
                            {
                                foreach (var geoidId in GeoidIdsToRequest)
                                {
                                    // The service returns the response together with the name of
                                    // the file it saved in the download folder.
                                    var geoidResult = await m_WebManager.GetGeoidFromServer(geoidId, downloadFolder, dowProgress, cancelToken);
                                    var geoidResponse = geoidResult.Item1;
                                    var downloadedFilename = geoidResult.Item2;
                                    if (geoidResponse.IsSuccess())
                                    {
                                        // The stored name is the geoid's standard name plus the
                                        // downloaded file's extension in lower case. For example,
                                        // a download "file.BIN" is stored under
                                        // GetGeoidFilename(id) + ".bin". An existing file with
                                        // that name is replaced.
                                        var geoidFilename = FileMngr.GetGeoidFilename(geoidId) + Path.GetExtension(downloadedFilename).ToLowerInvariant();
                                        var existingGeoidFile = await layersFolder.GetFileAsync(geoidFilename, false);
                                        if (existingGeoidFile != null)
                                            await existingGeoidFile.DeleteAsync();
                                        geoidFile = await downloadFolder.GetFileAsync(downloadedFilename, false);
                                        await geoidFile.MoveToAsync(layersFolder, geoidFilename);
                                        // Cleared after the move so that the catch below does not
                                        // delete a file that has already reached the layers
                                        // folder.
                                        geoidFile = null;
                                    }
                                    else
                                    {
                                        if (geoidResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                        {
                                            var errInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, 0, SyncErrorEnum.CANCELLED, @"Geoid request/ Cancelled");
                                            syncLog.LogEntries.Add(errInfo);
                                            return syncLog;
                                        }
                                        else
                                        {
                                            syncErrorsOccured = true;

                                        }
                                    }
                                    var resultInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, geoidResponse.HttpCode, geoidResponse.LocalErrorCode, @"Offline map request");

                                    syncLog.LogEntries.Add(resultInfo);
                                    if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                        SyncProgressReport.CurrentSyncStep++;

                                }
                            }
                            catch (Exception)
                            {
                                // An exception stops the remaining geoids. The file being handled
                                // is deleted and a LOCAL_EXCEPTION entry is logged.
                                if (geoidFile != null)
                                {
                                    await geoidFile.DeleteAsync();
                                }
                                var errInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Geoid request /exception");
                                syncLog.LogEntries.Add(errInfo);

                            }
                        }
                    }

                    // Offline maps follow the geoid pattern: cellular skip, folder setup, then one
                    // download per id into a file in the Download folder that is moved into the
                    // layers folder on success.
                    if (OfflineMapIdsToRequest.Count > 0)
                    {
                        if (skipMapsAndGeoidsOnCellular)
                        {
                            syncErrorsOccured = true;
                            var resultInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, 0, SyncErrorEnum.NOWIFI,
                                @"Offline map request/ No wifi"); 
                            syncLog.LogEntries.Add(resultInfo);

                            if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                SyncProgressReport.CurrentSyncStep += OfflineMapIdsToRequest.Count;
                        }
                        else
                        {
                            IFile offMapFile = null;
                            IFolder downloadFolder;
                            IFolder layersFolder;
                            try
                            {

                                var systemRoot = await FileSystemSingleton.GetSingleton().GetFolderAsync(FileAccessor_FolderEnum.Environment_SpecialFolder_Root, false);
                                downloadFolder = await systemRoot.GetFolderAsync(@"Download", true);
                                var downloadFolderPath = downloadFolder.Name;

                                layersFolder = await FileMngr.GetLayersFolder();
                                var layersFolderPath = layersFolder.Name;
                            }
                            catch (Exception)
                            {
                                syncLog.SyncResult = SyncResultEnum.INCOMPLETE;
                                var errInfo = new SyncLogItem(SyncStepEnum.LOCAL_SETUP, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Access to local folder issue");
                                syncLog.LogEntries.Add(errInfo);
                                return syncLog;
                            }

                            try
                            {
                                foreach (var mapId in OfflineMapIdsToRequest)
                                {
                                    var tempLayerBinaryFilename = FileMngr.GetLayerBinaryFilename(mapId);


                                    // The target file is created before the request. If the
                                    // request fails it is deleted after logging, so no partial map
                                    // is left behind.
                                    offMapFile = await downloadFolder.GetFileAsync(tempLayerBinaryFilename, true);
                                    var offMapResponse = await m_WebManager.GetOfflineMapFromServer(mapId, offMapFile, dowProgress, cancelToken);
                                    if (offMapResponse.IsSuccess())
                                    {
                                        var existingLayerFile = await FileMngr.GetLayerBinaryFile(mapId, false);
                                        if (existingLayerFile != null)
                                            await existingLayerFile.DeleteAsync();

                                        // Any existing layer file for the map is deleted first.
                                        // Clearing the reference afterwards keeps the cleanup
                                        // lines below from touching the moved file.
                                        await offMapFile.MoveToAsync(layersFolder, null);
                                        offMapFile = null;
                                    }
                                    else
                                    {
                                        if (offMapResponse.LocalErrorCode == SyncErrorEnum.CANCELLED)
                                        {
                                            var errInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, 0, SyncErrorEnum.CANCELLED, @"Offline map request/ Cancelled");
                                            syncLog.LogEntries.Add(errInfo);
                                            return syncLog;
                                        }
                                        else
                                        {
                                            syncErrorsOccured = true;

                                        }
                                    }
                                    var resultInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, offMapResponse.HttpCode, offMapResponse.LocalErrorCode, @"Offline map request");

                                    syncLog.LogEntries.Add(resultInfo);
                                    if (offMapFile != null)
                                        await offMapFile.DeleteAsync();
                                    if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                        SyncProgressReport.CurrentSyncStep++;

                                }

                            }
                            catch (Exception)
                            {
                                if (offMapFile != null)
                                {
                                    await offMapFile.DeleteAsync();
                                }
                                var errInfo = new SyncLogItem(SyncStepEnum.FILE_DOWNLOAD, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Offline map request /exception");
                                syncLog.LogEntries.Add(errInfo);

                            }
                        }
                    }
                    // Runs only when the XML stage found datum changes. It reads the saved project
                    // list back, downloads a geometry database for each project, and overwrites
                    // GeoJsonGeometry for each listed feature.
                    if (datumShiftProjectsCount > 0)
                    {
                        var datumShiftTargetProj = await FileMngr.GetProjectsWithDatumShiftChange();
                        List<int> projectsWithDatumShiftFailure = null;
                        foreach (var projId in datumShiftTargetProj)
                        {
                            var gridShiftFile = await FileMngr.CreateTemporalFile(@"" + projId + @".geometries.sqlite");

                            // The download is not tied to the cancellation token, so this stage
                            // cannot be cancelled.
                            var geomUpdateResponse = await m_WebManager.GetGeometrySQLiteFromServer(projId, gridShiftFile, false, null);
                            if (geomUpdateResponse.IsSuccess())
                            { //need to update the geometries to match the datum change since the result project will be reloaded
                                List<FeatureGUIDAndGeometry> insertedFeatureEntries;
                                using (var geometriesConn = new SQLiteConnection(gridShiftFile.Path, SQLiteOpenFlags.ReadOnly))
                                {
                                    insertedFeatureEntries = geometriesConn.Query<FeatureGUIDAndGeometry>("SELECT * FROM Features");
                                }
                                if (insertedFeatureEntries != null)
                                {

                                    var databasePath = await FileMngr.GetDatabasePath(projId, false);
                                    if (databasePath == null)
                                        continue;

                                    using (var conn = new SQLiteConnection(databasePath,
                                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex))
                                    {
                                        // One transaction per project, so either all of its
                                        // geometry updates are written or none are.
                                        conn.RunInTransaction(() =>
                                        {
                                            foreach (var insertedFeatureEntry in insertedFeatureEntries)
                                            {
                                                conn.Execute(@"UPDATE Features SET GeoJsonGeometry = ? WHERE FeatureGuid = ?", insertedFeatureEntry.GeoJsonGeometry, insertedFeatureEntry.FeatureGUID);
                                            }
                                        });

                                    }
                                }
                            }
                            else
                            {
                                // Projects whose geometry download failed are collected. The saved
                                // list is then replaced with just these.
                                if (projectsWithDatumShiftFailure == null)
                                    projectsWithDatumShiftFailure = new List<int>();
                                projectsWithDatumShiftFailure.Add(projId);
                            }
                            if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                                SyncProgressReport.CurrentSyncStep++;
                        }

                        await FileMngr.SaveProjectsWithDatumShiftChange(projectsWithDatumShiftFailure);

                    }

                    // Moves the step counter to the total, so the bar ends full even when stages
                    // skipped steps.
                    if (SyncProgressReport.CurrentSyncStep < SyncProgressReport.TotalSyncSteps)
                        SyncProgressReport.CurrentSyncStep = SyncProgressReport.TotalSyncSteps;

                    SyncProgressReport.SetReceivedBytes(100, 100);
                    #endregion

                }
                catch (Exception)
                {
                    // An unexpected exception inside the staged section is logged as a local setup
                    // failure. The semaphore is still released below.
                    syncErrorsOccured = true;
                    var infoResult = new SyncLogItem(SyncStepEnum.LOCAL_SETUP, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Exception in sync process");
                    syncLog.LogEntries.Add(infoResult);//Exception is a localException
                }
                finally
                {
                    // The flag stops the semaphore from being released when it was never taken,
                    // for example when the early return ran before the wait.
                    if (syncMutexAcquired)
                        syncSemaphore.Release();
                }


                // Reported once every stage has ended or an exception has been logged, so the
                // listener sees the final state. Early returns inside the stages skip this report.
                SyncProgressReport.IsFinished = true;
                ProgressReporter?.Report(SyncProgressReport);



                // SUCCESS is set only when no stage raised the error flag. Otherwise the log is
                // returned with its entries and without a result set here.
                if (!syncErrorsOccured)
                {
                    syncLog.SyncResult = SyncResultEnum.SUCCESS;
                    return syncLog;
                }
            }
            catch (Exception)
            {
                // Catches failures outside the staged section, such as in the step counting or the
                // connectivity check, and logs them as a local exception.
                var infoResult = new SyncLogItem(SyncStepEnum.LOCAL_SETUP, 0, SyncErrorEnum.LOCAL_EXCEPTION, @"Exception in sync process");
                syncLog.LogEntries.Add(infoResult);
            }


            return syncLog;
        }
    }
}
