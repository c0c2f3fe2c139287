/*
 * Keeps the open project's state in memory: its definition, the feature class definitions read
 * from XML files, the features, history and info rows read from the project's SQLite file, and the
 * current collection session. ReadProjectData is the entry point. It clears the state, resolves
 * the database path, runs ReadFeatureClasses and then GetFeaturesFromTable, which needs the
 * classes already loaded because each feature is matched to its class by ID. Every write or delete
 * opens its own connection to SQLitePath, and trace positions are held in TraceBuffer and written
 * in batches. Session state is shared by UpdateSessionList, CloseSession and
 * AddPositionToCurrentSession under one lock, and a session ends after a gap in time longer than
 * the timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Grid;
using Torvoza.Common.Library.geojson_vt_csharp;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Library.FileAccess;
using GeoJSON.Net.Feature;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    /// <summary>
    /// Property changes are raised only for SessionIsOpen; every other property is a plain
    /// auto-property.
    /// </summary>
    public class ProjectItem : INotifyPropertyChanged
    {
        #region Private variables
        /// <summary>
        /// Sentinel ID for "no project loaded"; IsEmptyProject compares ID against it.
        /// </summary>
        private const int NO_PROJECT = -1;
        /// <summary>
        /// Set at the end of ReadFeatureClasses from the project's geoid ID, or null when no
        /// feature class supplies a geoid.
        /// </summary>
        internal GeoidGridAbstract GeoidManager;
        /// <summary>
        /// Set by UpdateSessionList in CreateNewIfNeededAndLock mode. While it is true, RefreshOnly
        /// calls return at once. Any other mode and UnlockSession clear it.
        /// </summary>
        private bool m_SessionIsLocked = false;
        private bool m_SessionIsOpen;

        #endregion

        #region Public member variables
        
        public int ID { get; set; }
        public String Name { get; set; }

        /// <summary>
        /// Minimum movement in metres before AddPositionToCurrentSession records a new trace
        /// position, outside the first-trace case in collect mode.
        /// </summary>
        public double DISTANCE_THRESHOLD_FOR_POSITIONS_M { get; } = 5;

        /// <summary>
        /// 60 * 120 = 7200 seconds, or two hours. If the gap between the current session's end time
        /// and the present reaches this, UpdateSessionList closes the session.
        /// </summary>
        public int SESSION_TIMEOUT_SECONDS { get; } = 60 * 120;
        public int SESSION_TRACE_TIMEOUT_SECONDS { get; } = 60 * 120;

        public FileManager FileMngr { get; } = FileManager.Instance();

        public String SQLitePath { get; set; }
        public ProjectDefinition ProjectParameters { get; set; }
        
        /// <summary>
        /// Filled by ReadFeatureClasses, one entry per readable class file. GetFeaturesFromTable
        /// looks up each feature's class here, and UpdateCountByFeatureClass writes the counts back
        /// into these objects.
        /// </summary>
        public List<FeatureDefinition> FeatureClassesList { get; set; } = new List<FeatureDefinition>();
        /// <summary>
        /// Holds only the features whose class was found in FeatureClassesList, in query order
        /// (newest first except on UWP).
        /// </summary>
        public List<FeatureItem> TagCollection { get; set; }
        public List<HistoryItem> HistoryList { get; set; }
        public InfoItem InfoEntry { get; set; }

        /// <summary>
        /// Holds line and polygon features only, built from each feature's stored GeoJSON, and only
        /// on platforms other than iOS.
        /// </summary>
        public FeatureCollection GeoJsonFeatureCollection { get; set; } = new FeatureCollection();

        public FeatureFilterParameters FeatureFilter { get; set; } = new FeatureFilterParameters();
        public FeatureFilterParameters LastFeatureFilter { get; set; }

        public SessionItem CurrentSession { get; set; }
        public SessionItem PreviousSession { get; set; }

        /// <summary>
        /// Trace positions not yet written to disk. InsertOrReplaceEntryToDB appends to it and
        /// writes it in one transaction once it holds ten items or when a session is saved without
        /// a position.
        /// </summary>
        private List<TraceItem> TraceBuffer { get; set; } = new List<TraceItem>();
        
        public GeoJsonVT VectorTilesForFeatures { get; set; }

        public event EventHandler OnProjectDataRead;

        /// <summary>
        /// Starts with an empty delegate so OnPropertyChanged can invoke it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        /// <summary>
        /// Guards CurrentSession, PreviousSession and the lock flag across UpdateSessionList,
        /// CloseSession and AddPositionToCurrentSession. C# locks are re-entrant, so CloseSession
        /// can call CloseCurrentSession while already holding it.
        /// </summary>
        private readonly Object m_lockObjectSessionUpdate = new Object();
        /// <summary>
        /// With a count of one, this semaphore lets only one ReadProjectData run at a time, so one
        /// call's Clear cannot interleave with another call's loading.
        /// </summary>
        private readonly SemaphoreSlim semaphoreProjectRead = new SemaphoreSlim(1);

        public bool SessionIsOpen
        {
            get => m_SessionIsOpen;
            set
            {
                // The difference is computed before assignment so PropertyChanged fires only on a
                // real transition, not on every set.
                var changed = m_SessionIsOpen != value;
                m_SessionIsOpen = value;

                if (changed)
                    OnPropertyChanged(nameof(SessionIsOpen));
            }
        }
        
        public bool IsEmptyProject { get { return ID == NO_PROJECT; } }

        #endregion

        #region Constructor
        /// <summary>
        /// Starts as an empty project (ID -1), so IsEmptyProject is true until ReadProjectData
        /// assigns an ID.
        /// </summary>
        public ProjectItem()
        {
            ID = NO_PROJECT;
            Name = "";
            SQLitePath = "";
            ProjectParameters = new ProjectDefinition();
            TagCollection = new List<FeatureItem>();
            HistoryList = new List<HistoryItem>();
        }
        #endregion

        #region PropertyChanged event handling

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion


        /// <summary>
        /// Unlike the constructor, this also sets the mapping to WGS84. It empties the existing
        /// class and feature lists in place instead of replacing them, so any holder of those list
        /// objects sees them empty.
        /// </summary>
        public void Clear()
        {
            ID = NO_PROJECT;
            Name = "";
            SQLitePath = "";
            ProjectParameters = new ProjectDefinition();
            ProjectParameters.Presentation.Mapping = ReferenceSystemDefinition.WGS84;
            FeatureClassesList.Clear();
            TagCollection.Clear();
            LastFeatureFilter = null;
            FeatureFilter.Reset();
        }

        /// <summary>
        /// Returns false when the project cannot be identified, has no database path, or has no
        /// definition. It returns true once loading has been attempted, even if classes or features
        /// were incomplete. In that case the project info is flagged LOCAL_ISSUES and
        /// OnProjectDataRead is not raised.
        /// </summary>
        public async Task<bool> ReadProjectData(ProjectInfo selectedProjectInfo, bool projectChanged)
        {
            // The wait comes before the try, so the finally block releases the semaphore only
            // after it has been acquired.
            await semaphoreProjectRead.WaitAsync();

            try
            {
                Clear();

                bool corruptedOrMissingData = false;

                // A missing selection or negative ID still raises OnProjectDataRead, so listeners
                // see the now-empty project, and then returns false.
                if (selectedProjectInfo == null || selectedProjectInfo.ID < 0)
                {
                    if (OnProjectDataRead != null)
                    {
                        ProjectReadEventArgs retval = new ProjectReadEventArgs { ProjectChanged = projectChanged };
                        OnProjectDataRead(this, retval);
                    }
                    return false;
                }

                ID = selectedProjectInfo.ID;
                Name = selectedProjectInfo.Name;
                // A null path means the project has no database; the method then returns false
                // without raising the event.
                SQLitePath = await FileMngr.GetDatabasePath(ID, false);

                if (SQLitePath != null)
                {
                    try
                    {
                        // If reading the definition throws, the project's XML file is deleted and
                        // the read fails. A null definition also fails, but leaves the file in
                        // place.
                        ProjectParameters = selectedProjectInfo.Definition;

                        if (ProjectParameters == null)
                            return false;

                        Name = ProjectParameters.Name;
                    }
                    catch (Exception)
                    {
                        await FileMngr.DeleteProjectXmlFile(ID);
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // Both loads run even if the first fails. The classes must be loaded first,
                // because GetFeaturesFromTable drops any feature whose class is absent from
                // FeatureClassesList.
                if (!await ReadFeatureClasses())
                {
                    corruptedOrMissingData = true;
                }

                if (!GetFeaturesFromTable())
                {
                    corruptedOrMissingData = true;
                }

                // On partial failure the info entry is marked LOCAL_ISSUES and no event is raised,
                // yet the method still returns true below.
                if (corruptedOrMissingData)
                {
                    selectedProjectInfo.DataSentStatus = LocalDataTransferStatusEnum.LOCAL_ISSUES;
                }
                else
                {
                    if (OnProjectDataRead != null)
                    {
                        ProjectReadEventArgs retval = new ProjectReadEventArgs { ProjectChanged = projectChanged };
                        OnProjectDataRead(this, retval);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                
                // Any unexpected exception yields false without raising the event; the finally
                // block still releases the semaphore.
                return false;
            }
            finally
            {
                semaphoreProjectRead.Release();
            }
        }

        /// <summary>
        /// Loads features, history and info from the database into memory, refreshes session state
        /// and recomputes per-class counts. Any exception, including bad GeoJSON in one feature,
        /// aborts the whole load and returns false.
        /// </summary>
        public bool GetFeaturesFromTable()
        {
            try
            {
                // Opened read-only; storeDateTimeAsTicks must match the writers, which use the
                // same setting.
                using (var conn = new SQLite.SQLiteConnection(SQLitePath, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true))
                {
                    // On UWP the rows come back in table order; on other platforms they come
                    // newest first by LastUtcDateTime.
                    string query = Device.RuntimePlatform == "UWP" ? "SELECT * FROM Features" : "SELECT * FROM Features ORDER BY LastUtcDateTime DESC";
                    var items = conn.Query<FeatureItem>(query);
                    TagCollection.Clear();
                    GeoJsonFeatureCollection.Features.Clear();
                    foreach (var eachFeature in items)
                    {
                        // A feature whose class ID matches no loaded class is skipped. It appears
                        // neither in TagCollection nor in the GeoJSON collection, and it is not
                        // counted.
                        var featureClassObj = FeatureClassesList.Find(x => x.FeatureClassID == eachFeature.FeatureClassID);
                        if (featureClassObj != null)
                        {
                            eachFeature.FeatureClass = featureClassObj;
                        }
                        else
                        {
                            eachFeature.FeatureClass = null;
                            continue;
                        }

                        eachFeature.DeserializeAttributes(true, CollectManager.Instance().UserID);
                        TagCollection.Add(eachFeature);
                        if (Device.RuntimePlatform != "iOS")
                        {
                            // adding polygon geometry for uwp and android platform
                            if (eachFeature.FeatureClass.Geometry == GeometryType.Line ||
                                eachFeature.FeatureClass.Geometry == GeometryType.Polygon)
                            {
                                // The stored GeoJsonGeometry text is parsed as a full GeoJSON
                                // Feature; a parse failure throws and makes the method return
                                // false.
                                var feature = JsonConvert.DeserializeObject<Feature>(eachFeature.GeoJsonGeometry);
                                GeoJsonFeatureCollection.Features.Add(feature);
                            }
                        }
                    }

                    // History is read oldest first, and HistoryList is replaced by the query's
                    // list object.
                    var historyItems = conn.Query<HistoryItem>("SELECT * FROM History ORDER BY UtcDateTime");
                    HistoryList.Clear();
                    HistoryList = historyItems;

                    // Restore last open session and associate it with the current project
                    UpdateSessionList(SessionUpdateModeEnum.RefreshOnly);
                    // Restore the project session aggregated info
                    var infoEntries = conn.Query<InfoItem>("SELECT * FROM Info");
                    // Only the first Info row is used. With no rows, InfoEntry keeps whatever
                    // value it already had.
                    if (infoEntries.Count > 0)
                    {
                        InfoEntry = infoEntries[0];
                    }

                    // Runs after TagCollection is filled, because the counts are derived from it.
                    UpdateCountByFeatureClass();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        

        /// <summary>
        /// Returns false if any referenced class file is missing or unreadable, while still keeping
        /// the classes that did load. It also sets the project's presentation defaults and the
        /// projection and geoid engines.
        /// </summary>
        public async Task<bool> ReadFeatureClasses()
        {
            bool allOk = true;

            try
            {
                FeatureClassesList.Clear();

                XmlSerializer serializer = new XmlSerializer(typeof(FeatureDefinition));

                // For each class the user-specific XML is preferred, with the general one as
                // fallback. When neither exists, the class is skipped and allOk becomes false.
                foreach(var FD in ProjectParameters.FeatureClasses)
                {
                    var featureClassIFile = await FileMngr.GetUserFeatureClassXmlFile(FD.Id, false);
                    if (featureClassIFile == null)
                    {
                        featureClassIFile = await FileMngr.GetFeatureClassXmlFile(FD.Id, false);
                    }

                    if (featureClassIFile != null)
                    {
                        try
                        {
                            using (Stream streamFeaturesRead = await featureClassIFile.OpenAsync(OpenFileAccess.Read))
                            using (var fileReader = new StreamReader(streamFeaturesRead))
                            {
                                FeatureDefinition featureClassField = (FeatureDefinition)serializer.Deserialize(fileReader);
                                FeatureClassesList.Add(featureClassField);

                                // The mapping comes from the first class whose reference system is
                                // read when none is set. Later classes replace it only when their
                                // system has the same ID. Example: class 1 uses system 7 and class
                                // 2 uses system 9; the mapping stays system 7.
                                if (ProjectParameters.Presentation.Mapping == null || ProjectParameters.Presentation.Mapping.Id == featureClassField.ReferenceSystem.Id)
                                    ProjectParameters.Presentation.Mapping = featureClassField.ReferenceSystem;

                                // The geoid is taken from the first class that has one with a
                                // non-zero ID; later classes do not override it.
                                if (ProjectParameters.Presentation.Geoide == null)
                                {
                                    if (featureClassField.Geoid != null && featureClassField.Geoid.Id != 0)
                                        ProjectParameters.Presentation.Geoide = featureClassField.Geoid;
                                }

                                // The height unit likewise comes from the first class with a known
                                // unit.
                                if (ProjectParameters.Presentation.HeightUnit == MeasureUnitDefinition.Unknown)
                                {
                                    if (featureClassField.HeightUnit != null && featureClassField.HeightUnit.Unit != MeasureUnitDefinition.Unknown)
                                        ProjectParameters.Presentation.HeightUnit = featureClassField.HeightUnit.Unit;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An unreadable file is deleted. If it was the user file, the next
                            // read falls back to the general file for that class.
                            Debug.Write(e);
                            await featureClassIFile.DeleteAsync();
                            allOk = false;
                        }
                    }
                    else
                    {
                        allOk = false;
                    }
                }

                // Defaults after all classes are read: WGS84 for the mapping and metric for
                // heights, when no class supplied them.
                if (ProjectParameters.Presentation.Mapping == null)
                    ProjectParameters.Presentation.Mapping = ReferenceSystemDefinition.WGS84;

                if (ProjectParameters.Presentation.HeightUnit == MeasureUnitDefinition.Unknown)
                    ProjectParameters.Presentation.HeightUnit = MeasureUnitDefinition.Metric;

                // Init the projection engine with the current project mapping projection
                ProjectionManager.Singleton().SetCurrentProjection(ProjectParameters.Presentation.Mapping);

                // The geoid grid is loaded by the presentation geoid's ID; without a geoid,
                // GeoidManager is reset to null.
                GeoidManager = ProjectParameters.Presentation.Geoide != null ? await FileMngr.GetGeoidManager(ProjectParameters.Presentation.Geoide.Id) : null;

                return allOk;
            }
            catch (Exception e)
            {
                Debug.Write(e);
                return false;
            }
        }

        /// <summary>
        /// Insert or replace a feature and/or a history item and/or a session item in the SQLite DB
        /// </summary>
        /// <param name="featureToInsert">The item to insert or replace in DB. Nul if only history or session needed to be inserted</param>
        /// <param name="historyToInsert">The History entry to insert. Null if no history needed to be inserted.</param>
        /// <param name="sessionToInsert">The Session concording to the feature/history to be inserted. Null if no session needed to be inserted.</param>
        /// <returns></returns>
        public async Task<bool> InsertOrReplaceEntryToDBAsync(FeatureItem featureToInsert, HistoryItem historyToInsert = null, SessionItem sessionToInsert = null)
        {
            // Each non-null item is written separately with no transaction. A write affecting
            // other than one row sets the result to false, but the remaining items are still
            // written. History uses a plain insert, so writing the same primary key again throws
            // and returns false.
            try
            {
                var conn = new SQLiteAsyncConnection(SQLitePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);

                bool insertOk = true;
                if (featureToInsert != null)
                {
                    var result = await conn.InsertOrReplaceAsync(featureToInsert);
                    if (result != 1)
                        insertOk = false;
                }

                if (historyToInsert != null)
                {
                    if (await conn.InsertAsync(historyToInsert) != 1)
                        insertOk = false;
                }

                if (sessionToInsert != null)
                {
                    if (await conn.InsertOrReplaceAsync(sessionToInsert) != 1)
                        insertOk = false;
                }

                return insertOk;
            }
            catch (Exception e)
            {
                Debug.Write(e);
                return false;
            }

        }

        /// <summary>
        /// This synchronous variant also accepts a trace position, which goes through TraceBuffer
        /// instead of straight to disk. It returns false when all four arguments are null.
        /// </summary>
        public bool InsertOrReplaceEntryToDB(FeatureItem featureToInsert, HistoryItem historyToInsert = null, SessionItem sessionToInsert = null, TraceItem positionToInsert = null)
        {
            try
            {
                bool insertOk = true;

                // A position passed alone is only buffered while fewer than ten are held. Example:
                // with 0 to 9 held it is appended and true is returned without opening the
                // database. With 10 held, the call falls through, the position becomes the
                // eleventh, and all eleven are written.
                if (featureToInsert == null && historyToInsert == null && sessionToInsert == null)
                {
                    if (positionToInsert == null)
                        return false;

                    // optimize less frequent write to disk for performance
                    if (TraceBuffer.Count < 10)
                    {
                        TraceBuffer.Add(positionToInsert);
                        return true;
                    }
                }
                
                // The feature, history and session rows are written before the trace buffer, each
                // checked for a single affected row.
                using (var conn = new SQLiteConnection(SQLitePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true))
                {
                    if (featureToInsert != null)
                    {
                        var result = conn.InsertOrReplace(featureToInsert);
                        if(result != 1)
                            insertOk = false;
                    }


                    if (historyToInsert != null)
                    {
                        if (conn.Insert(historyToInsert) != 1)
                            insertOk = false;
                    }

                    if (sessionToInsert != null)
                    {
                        if (conn.InsertOrReplace(sessionToInsert) != 1)
                            insertOk = false;
                    }

                    if (positionToInsert != null)
                    {
                        TraceBuffer.Add(positionToInsert);
                    }

                    // write trace to disk if max items has been reached or when Session has changed without GPS positions
                    if (TraceBuffer.Count >= 10 || (TraceBuffer.Count > 0 && sessionToInsert != null && positionToInsert == null))
                    {
                        // Written in one transaction. The buffer is cleared only if every item was
                        // inserted; otherwise it is kept for the next flush and the call reports
                        // false.
                        int nInserted = conn.InsertAll(TraceBuffer, runInTransaction: true);
                        if (nInserted == TraceBuffer.Count)
                        {
                            TraceBuffer.Clear();
                        }
                        else
                        {
                            insertOk = false;
                        }
                    }
                }
                return insertOk;
            }
            catch (Exception e)
            {
                Debug.Write(e);
                return false;
            }
            
        }

        
        /// <summary>
        /// Delete a feature and/or a history item and/or a session item in the SQLite DB
        /// </summary>
        /// <param name="featureToDelete">The item to delete in DB. Nul if only history or session needed to be deleted</param>
        /// <param name="historyToDelete">The History entry to delete. Null if no history needed to be deleted.</param>
        /// <param name="sessionToDelete">The Session concording to the feature/history to be deleted. Null if no session needed to be deleted.</param>
        /// <returns></returns>
        public async Task<bool> DeleteEntryFromDBAsync(FeatureItem featureToDelete, HistoryItem historyToDelete = null, SessionItem sessionToDelete = null)
        {
            try
            {
                var db = new SQLiteAsyncConnection(SQLitePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);

                if (featureToDelete != null)
                {
                    await db.ExecuteAsync("DELETE FROM Features WHERE FeatureGuid = ?", featureToDelete.FeatureGUID);
                    await FileMngr.DeleteMediaForFeatures(ID, new List<FeatureItem> { featureToDelete });
                }
                if (historyToDelete != null)
                { 
                    await db.DeleteAsync(historyToDelete);
                }
                if (sessionToDelete != null)
                {
                    await db.DeleteAsync(sessionToDelete);
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.Write(e);
                return false;
            }

        }

        /// <summary>
        /// Deletes by primary key only, and unlike the async variant it leaves feature media files
        /// untouched. The result is true unless an exception occurs.
        /// </summary>
        public bool DeleteEntryFromDB(FeatureItem featureToDelete, HistoryItem historyToDelete = null, SessionItem sessionToDelete = null)
        {
            try
            {
                using (var db = new SQLiteConnection(SQLitePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true))
                {
                    if (featureToDelete != null)
                        db.Delete(featureToDelete);

                    if (historyToDelete != null)
                        db.Delete(historyToDelete);

                    if (sessionToDelete != null)
                        db.Delete(sessionToDelete);
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.Write(e);
                return false;
            }
        }


        /// <summary>
        /// Checks only that each non-null item has at least one matching row. History rows are
        /// matched on feature GUID, session GUID and timestamp together, because a history row has
        /// no single key passed here.
        /// </summary>
        public async Task<bool> VerifyInsertionToDBAsync(FeatureItem featureToTest, HistoryItem historyToTest = null, SessionItem sessionToTest = null)
        {
            try
            {
                var conn = new SQLiteAsyncConnection(SQLitePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);
                bool verifyOk = true;

                if (featureToTest != null)
                {

                    var featuresQueryResult = await conn.QueryAsync<FeatureItem>("SELECT * FROM Features WHERE FeatureGUID = ?", featureToTest.FeatureGUID);
                    if (featuresQueryResult.Count == 0)
                        verifyOk = false;
                }

                if (historyToTest != null)
                {

                    var historyQueryResult = await conn.QueryAsync<HistoryItem>
                        ("SELECT * FROM History WHERE FeatureGUID = ? AND SessionGUID = ? AND UtcDateTime = ?", historyToTest.FeatureGUID, historyToTest.SessionGUID, historyToTest.UtcDateTime);

                    if (historyQueryResult.Count == 0)
                        verifyOk = false;
                }
                if (sessionToTest != null)
                {

                    var sessionQueryResult = await conn.QueryAsync<SessionItem>("SELECT * FROM Sessions WHERE SessionGUID = ?", sessionToTest.SessionGUID);

                    if (sessionQueryResult.Count == 0)
                        verifyOk = false;
                }

                return verifyOk;
            }
            catch (Exception e)
            {
                Debug.Write(e);
                return false;
            }

        }

        /// <summary>
        /// Decides whether the current session continues, is closed for timeout, or is replaced by
        /// a new one, and persists the result. RefreshOnly never creates a session; UpdateEndTime
        /// also stamps the end time.
        /// </summary>
        public void UpdateSessionList(SessionUpdateModeEnum sessionUpdateMode = SessionUpdateModeEnum.RefreshOnly)
        {
            // This check is made before taking the lock, so a locked session skips refreshes
            // without waiting on other session work.
            if (sessionUpdateMode == SessionUpdateModeEnum.RefreshOnly && m_SessionIsLocked)
                return;

            lock (m_lockObjectSessionUpdate)
            {
                // Update session if not already locked
                if (sessionUpdateMode == SessionUpdateModeEnum.CreateNewIfNeededAndLock)
                    m_SessionIsLocked = true;
                else
                    m_SessionIsLocked = false;

                var collectMngrObj = CollectManager.Instance();

                bool createNewSession = true;
                DateTime lastDateTimeUtc = DateTime.UtcNow;
                // The GNSS time is used only if one has been received and it is less than 60 s
                // old, advanced by its age. Example: GNSS UTC 10:00:00 with an age of 20,000 ms
                // gives 10:00:20. Otherwise the device clock's UtcNow is used.
                var msSincePositionTime = GNSSHelperClient.Singleton().GNSSTimeAge.ElapsedMilliseconds;
                if (GNSSHelperClient.Singleton().LastReceivedGNSSTime != null && !GNSSHelperClient.Singleton().LastReceivedGNSSTime.Empty && msSincePositionTime < (60 * 1000))
                {
                    lastDateTimeUtc = GNSSHelperClient.Singleton().LastReceivedGNSSTime.UTC;
                    lastDateTimeUtc = lastDateTimeUtc.AddMilliseconds(msSincePositionTime);

                }

                if (CurrentSession != null && !CurrentSession.Closed)
                {
                    
                    // The stored end time is parsed as UTC. Example: with an end time of 08:00:00,
                    // a time of 09:59:59 gives 7199 s and the session continues, while 10:00:00
                    // gives 7200 s and it is closed. An unparsable end time leaves
                    // createNewSession true.
                    if (DateTime.TryParse(CurrentSession.EndUtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime lastSessionDateTime))
                    {
                        lastSessionDateTime = lastSessionDateTime.ToUniversalTime();
                        if (((int)(lastDateTimeUtc - lastSessionDateTime).TotalSeconds) < SESSION_TIMEOUT_SECONDS)
                        {
                            createNewSession = false;
                        }
                        else
                        {
                            CloseCurrentSession();
                        }
                    }
                }

                if (createNewSession && sessionUpdateMode != SessionUpdateModeEnum.RefreshOnly)
                {
                    // The session being replaced, which may be null or just closed, is kept as
                    // PreviousSession.
                    PreviousSession = CurrentSession;

                    CurrentSession = new SessionItem(collectMngrObj.UserID, collectMngrObj.MySelectedProject.ID, lastDateTimeUtc);
                    // A new session created in UpdateEndTime mode gets an end time one second
                    // after its start.
                    if (sessionUpdateMode == SessionUpdateModeEnum.UpdateEndTime)
                    {
                        CurrentSession.EndUtcDateTime = lastDateTimeUtc.AddSeconds(1d).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }

                    // Saving the session this way also writes any buffered trace positions,
                    // because a session is passed without a position.
                    InsertOrReplaceEntryToDB(null, null, CurrentSession);
                }
                else if (sessionUpdateMode == SessionUpdateModeEnum.UpdateEndTime)
                {
                    if (CurrentSession != null && !CurrentSession.Closed)
                    {
                        CurrentSession.EndUtcDateTime = lastDateTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        // Start values that are empty, or that begin with year 0001 or 1980, are
                        // treated as unset and take the end time.
                        if (CurrentSession.StartUtcDateTime == String.Empty ||
                            CurrentSession.StartUtcDateTime.StartsWith("0001") ||
                            CurrentSession.StartUtcDateTime.StartsWith("1980"))
                        {
                            CurrentSession.StartUtcDateTime = CurrentSession.EndUtcDateTime;
                        }

                        InsertOrReplaceEntryToDB(null, null, CurrentSession);
                    }
                }

                // True only when a session exists and is not closed.
                SessionIsOpen = !(CurrentSession?.Closed ?? true);
            }
        }

        /// <summary>
        /// Clears the lock flag first, so later RefreshOnly calls resume, and then closes the
        /// session while holding the session lock.
        /// </summary>
        public void CloseSession()
        {
            lock (m_lockObjectSessionUpdate)
            {
                UnlockSession();
                CloseCurrentSession();
            }
        }

        /// <summary>
        /// Stamps unset start and end times, marks the session closed and saves it, then marks
        /// every row in Sessions closed. Exceptions are swallowed, so callers get no failure
        /// signal.
        /// </summary>
        private void CloseCurrentSession() {
            try
            {
                if (CurrentSession != null && !CurrentSession.Closed)
                {

                    // Unset end times (empty, year 0001 or 1980) become the current device UTC
                    // time, and an unset start then copies that end time.
                    CurrentSession.Closed = true;
                    if (CurrentSession.EndUtcDateTime == String.Empty ||
                        CurrentSession.EndUtcDateTime.StartsWith("0001") ||
                        CurrentSession.EndUtcDateTime.StartsWith("1980"))
                    {
                        CurrentSession.EndUtcDateTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }

                    if (CurrentSession.StartUtcDateTime == String.Empty ||
                        CurrentSession.StartUtcDateTime.StartsWith("0001") ||
                        CurrentSession.StartUtcDateTime.StartsWith("1980"))
                    {
                        CurrentSession.StartUtcDateTime = CurrentSession.EndUtcDateTime;
                    }

                    // As in UpdateSessionList, this save also writes any buffered trace positions.
                    InsertOrReplaceEntryToDB(null, null, CurrentSession);
                }

                SessionIsOpen = false;
                // A database-wide update runs only when a project path is set; it runs even when
                // there was no open session in memory.
                if (SQLitePath != "" && SQLitePath != null)
                {
                    using (var conn = new SQLiteConnection(SQLitePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true))
                    {
                        // Ensure all sessions are close otherwise subsequent tries to open them will fail since (SessionGUID Primary key is defined)
                        conn.Execute($"UPDATE Sessions SET Closed = 1");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void UnlockSession()
        {
            m_SessionIsLocked = false;
        }

        /// <summary>
        /// Counts are recomputed from scratch by scanning TagCollection once per class. Features
        /// whose class was skipped at load time do not appear in any count.
        /// </summary>
        public void UpdateCountByFeatureClass()
        {
            foreach (var FC in FeatureClassesList)
            {
                FC.Count = TagCollection.Where(x => x.FeatureClassID == FC.FeatureClassID).Count();
            }
        }

        /// <summary>
        /// Returns true only when the position was written or buffered, and false when it was not
        /// recorded, no session is open, or a write failed. positionEntry is set whenever a session
        /// is open, even when the position is not recorded.
        /// </summary>
        public bool AddPositionToCurrentSession(String timeStampText, String geoJsonGeometry, double distanceFromPrevious, out TraceItem positionEntry, bool isInCollectMode)
        {
            lock (m_lockObjectSessionUpdate)
            {
                if (CurrentSession != null && !CurrentSession.Closed)
                {
                    positionEntry = new TraceItem(CurrentSession.SessionGUID, timeStampText, geoJsonGeometry);

                    // In EZCollect, we record position only when moving
                    // In EZSurvey, we record once for speeding up export
                    if (distanceFromPrevious >= DISTANCE_THRESHOLD_FOR_POSITIONS_M || (isInCollectMode && (CurrentSession.Flags & SessionItem.FLAG_HAS_TRACE) == 0))
                    {
                        bool isFirstTimeTrace = (CurrentSession.Flags & SessionItem.FLAG_HAS_TRACE) == 0;
                        // Only the empty string and the exact MinValue text count as unset here;
                        // the fixed start written below is not the MinValue text, so this fills in
                        // the start at most once.
                        bool noSessionDateTime = (CurrentSession.StartUtcDateTime == String.Empty) || (CurrentSession.StartUtcDateTime == "0001-01-01 00:00:00");

                        if (isFirstTimeTrace)
                        {
                            CurrentSession.Flags |= SessionItem.FLAG_HAS_TRACE;
                        }

                        if (noSessionDateTime)
                        {
                            CurrentSession.StartUtcDateTime = "2000-01-01 00:00:03";
                        }

                        bool replaceSessionInDB = false;
                        // The session row is rewritten only when its flag or start changed. The
                        // position then joins the buffer after the session is saved, and it is
                        // written only if that fills the buffer.
                        if (isFirstTimeTrace || noSessionDateTime)
                        {
                            replaceSessionInDB = InsertOrReplaceEntryToDB(null, null, CurrentSession, positionEntry);
                        }
                        else
                        {
                            // A position passed alone is normally only buffered, and true is
                            // returned without a disk write until ten are held.
                            replaceSessionInDB = InsertOrReplaceEntryToDB(null, null, null, positionEntry);
                        }

                        return replaceSessionInDB;

                    }

                    return false;
                }
                else
                {
                    positionEntry = null;
                    return false;
                }

            }
        }

    }
}
