using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Globalization;
using SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Torvoza.Common.Project;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Common.Session;
using Torvoza.Common;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Utilities;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public class ProjectInfo : INotifyPropertyChanged
    {
        private const int NO_PROJECT = -1;



        /// <summary>
        /// The locally defined project ID of this project
        /// </summary>
        public int ID { get; set; } = NO_PROJECT;

        /// <summary>
        /// The name of the project as shown in the application
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The object defining the project
        /// </summary>
        public ProjectDefinition Definition { get; set; } = new ProjectDefinition();

        /// <summary>
        /// The date the local database was last updated
        /// </summary>
        public DateTime LastDataBaseUpdate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The date the server database was last updated
        /// </summary>
        public DateTime LastServerDataBaseUpdate { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The sending progress of the local data
        /// </summary>
        private LocalDataTransferStatusEnum _DataSentStatus = LocalDataTransferStatusEnum.ALL_SENT;
        public LocalDataTransferStatusEnum DataSentStatus
        {
            get { return _DataSentStatus; }
            set {
                _DataSentStatus = value;
                OnPropertyChanged("DataSentStatus");
            }
        }

        /// <summary>
        /// The number of features in the local database for this project
        /// </summary>
        private int m_NbFeatures;
        public int NbFeatures
        {
            get { return m_NbFeatures; } 
            set
            {
                m_NbFeatures = value;
                OnPropertyChanged("NbFeatures");
            }
        }

        /// <summary>
        /// Whether there are local changes that can be sent to the server
        /// </summary>
        public bool NeedToSendUpdates { get; set; } = false;



        public FileManager FileMngr { get; } = FileManager.Instance();
        private readonly WebServicesManager m_WebManager = WebServicesManager.Instance();



        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// The constructor of this project
        /// </summary>
        public ProjectInfo(int _ID = NO_PROJECT, string _Name = "")
        {
            ID = _ID;
            Name = _Name;
        }

        /// <summary>
        /// Notify a change in a property of this object
        /// </summary>
        /// <param name="propertyName">The name of the property that changed</param>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Get basic information for this project from the database
        /// </summary>
        /// <param name="CloseAllOpenSessions">Close all sessions that are open if true</param>
        /// <returns>A bool indicating if the process was successful</returns>
        public async Task<bool> GetBasicInfoFromDatabase(bool CloseAllOpenSessions = false)
        {
            try
            {
                // Get path to project database
                string FileFullName = await FileMngr.GetDatabasePath(ID);
                // An unavailable path returns false without opening a connection.
                if (FileFullName is null) return false;

                // Open connection
                using (var conn = new SQLiteConnection(FileFullName, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex))
                {
                    // Get a query on all features currently available in the database
                    string SqlNbFeatures = "SELECT Count(*) FROM Features WHERE ";

                    // Update info object
                    int i = 0;
                    // Builds one OR term per feature class. Example: classes 3 and 7 give "...
                    // WHERE FeatureClassId = 3 OR FeatureClassId = 7".
                    for (i = 0; i < Definition.FeatureClasses.Count; i++)
                    {
                        SqlNbFeatures += "FeatureClassId = " + Definition.FeatureClasses[i].Id;

                        if (i < Definition.FeatureClasses.Count - 1)
                        {
                            SqlNbFeatures += " OR ";
                        }
                    }

                    // After the loop i equals the class count. With no classes the query would end
                    // in "WHERE", so it is not run.
                    if (i > 0)
                    {
                        NbFeatures = conn.ExecuteScalar<int>(SqlNbFeatures);
                    }
                    else
                    {
                        NbFeatures = 0;
                    }

                    // Get the last database update
                    var resInfo = conn.Query<InfoItem>("SELECT * FROM Info");
                    // An empty Info table leaves LastDataBaseUpdate unchanged.
                    if (resInfo.Count > 0)
                    {
                        // AssumeUniversal reads a string with no offset as UTC. TryParse then
                        // returns local time, so it is converted back to UTC.
                        if (DateTime.TryParse(resInfo[0].UtcDateTimeSavedOnServer, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime ParsedDateTime))
                        {
                            LastDataBaseUpdate = ParsedDateTime.ToUniversalTime();
                        } 
                        else
                        {
                            LastDataBaseUpdate = DateTime.MinValue;
                        }
                    }

                    // Close all unclosed sessions
                    if (CloseAllOpenSessions)
                    {
                        // Marks every session row closed, not only this user's.
                        conn.Execute("UPDATE Sessions SET Closed = 1");
                    }

                    // Close connection
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Update all features in the database given a set of history entries
        /// </summary>
        /// <param name="jHistoryEntries">Array of history entries</param>
        /// <param name="createIfAbsent">Create the database for this projectif it does not exist</param>
        /// <returns>A bool indicating if the process was successful</returns>
        public async Task<bool> UpdateDatabaseWithHistoryEntries(JArray jHistoryEntries, bool createIfAbsent = false)
        {
            try
            {
                // Get path to project database
                string FileFullName = await FileMngr.GetDatabasePath(ID, createIfAbsent);
                if (FileFullName is null) return false;

                // Open connection
                using (var conn = new SQLiteConnection(FileFullName, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex))
                {
                    // Init
                    DateTime lastHistoryTimeSavedOnServer = DateTime.MinValue;
                    bool historyEntryFailed = false;
                    // Snapshot taken once. Deletions made during the loop do not remove rows from
                    // it.
                    List<FeatureItem> currentFeaturesList = conn.Query<FeatureItem>("SELECT * FROM Features");

                    // Cannot use upsert as sqlite-net bundled with library does not have it
                    List<FeatureItem> featuresToBulkAdd = new List<FeatureItem>();
                    List<HistoryItem> historyEntries = jHistoryEntries.ToObject<List<HistoryItem>>();
                    // With no entries, the last known server date is still offered for writing to
                    // Info below.
                    if (historyEntries.Count == 0)
                    {
                        lastHistoryTimeSavedOnServer = LastServerDataBaseUpdate;
                    }

                    CollectManager collectManager = CollectManager.Instance();
                    // Go through every history entry
                    foreach (var historyEntry in historyEntries)
                    {
                        try
                        {
                            // Find feature in list of features that were recently added to the database but still not accessible by current cursor
                            var featureToEdit = featuresToBulkAdd.FirstOrDefault(x => x.FeatureGUID == historyEntry.FeatureGUID);
                            bool foundInBulk = true;
                            if (featureToEdit == null)
                            {
                                // Not found, find it in database
                                featureToEdit = currentFeaturesList.FirstOrDefault(x => x.FeatureGUID == historyEntry.FeatureGUID);
                                foundInBulk = false;
                            }

                            // Update corresponding feature
                            if (historyEntry.ActionID == HistoryActions.Delete)
                            {
                                // Check the delete was applied after the latest modification for that feature
                                if (!(featureToEdit is null) &&
                                    (!DateTime.TryParse(featureToEdit.LastUtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime featClassUtcDate) ||
                                    !DateTime.TryParse(historyEntry.UtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime hEntryUtcDate) ||
                                    hEntryUtcDate >= featClassUtcDate))
                                {
                                    // Delete found features
                                    if (foundInBulk) featuresToBulkAdd.Remove(featureToEdit);
                                    // Only features present in the snapshot exist as rows and
                                    // media. A feature that exists only in the pending list is
                                    // just dropped from that list.
                                    if (currentFeaturesList.Any(x => x.FeatureGUID == historyEntry.FeatureGUID))
                                    {
                                        conn.Execute("DELETE FROM Features WHERE FeatureGuid = ?", historyEntry.FeatureGUID);
                                        // Wipe any linked media files if they exist
                                        await FileMngr.DeleteMediaForFeatures(ID, new List<FeatureItem>() { featureToEdit });
                                        // Referenced photo thumbnails will be cleaned when the app is closed/re-opened
                                    }
                                }

                            }
                            else if (historyEntry.ActionID == HistoryActions.Create)
                            {
                                // Check if not already processed
                                if (featureToEdit is null || featureToEdit.FeatureGUID != historyEntry.FeatureGUID)
                                {
                                    // Create new feature
                                    featureToEdit = new FeatureItem()
                                    {
                                        FeatureGUID = historyEntry.FeatureGUID,
                                        FeatureClassID = historyEntry.FeatureClassID,
                                        CreatedSessionGUID = historyEntry.SessionGUID,
                                        CreatedUserID = historyEntry.UserID,
                                        CreatedUtcDateTime = historyEntry.UtcDateTime,
                                    };

                                    // Add the feature class definition to the feature for further processing
                                    FeatureDefinition featClassDef = collectManager.MyFormsList.FirstOrDefault(x => x.FeatureClassID == featureToEdit.FeatureClassID);
                                    // Without a matching form definition, FeatureClass is left as
                                    // it is.
                                    if (featClassDef != null) featureToEdit.FeatureClass = featClassDef;

                                    // Edit feature with current history data
                                    HistoryToFeatureHelper.EditFeatureWithHistoryInfo(featureToEdit, historyEntry);

                                    // Add new feature to list of features to bulk add
                                    featuresToBulkAdd.Add(featureToEdit);
                                }
                            }
                            else if (historyEntry.ActionID == HistoryActions.Modify || historyEntry.ActionID == HistoryActions.EZSurvPPUpdate)
                            {
                                // Update existing feature
                                bool updateOnFeat = true;
                                // An entry that is newer than or equal to the stored last edit is
                                // applied directly. An older one triggers a full replay below. If
                                // either date fails to parse, updateOnFeat stays false and the
                                // entry is skipped.
                                if (!(featureToEdit is null))
                                {
                                    updateOnFeat = false;

                                    if (DateTime.TryParse(featureToEdit.LastUtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime currLastUtcDate) &&
                                        DateTime.TryParse(historyEntry.UtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime histUtcDate))
                                    {
                                        if (histUtcDate >= currLastUtcDate)
                                        {
                                            // Remove the acccounted for entry from the bulk add
                                            if (foundInBulk) featuresToBulkAdd.Remove(featureToEdit);

                                            // Add the feature class definition to the feature for further processing
                                            FeatureDefinition featClassDef = collectManager.MyFormsList.FirstOrDefault(x => x.FeatureClassID == featureToEdit.FeatureClassID);
                                            if (featClassDef != null) featureToEdit.FeatureClass = featClassDef;

                                            // Edit feature with current history data
                                            HistoryToFeatureHelper.EditFeatureWithHistoryInfo(featureToEdit, historyEntry);

                                            // Add new feature to list of features to bulk add
                                            featuresToBulkAdd.Add(featureToEdit);
                                        }
                                        else
                                        {
                                            // There was a more recent update locally, get the full history for this feature and apply remaining ops
                                            updateOnFeat = true;
                                        }
                                    }
                                }

                                // Runs when the feature is unknown locally or was changed locally
                                // after this entry. The server history and local History rows are
                                // merged and replayed in order of their UtcDateTime text.
                                if (updateOnFeat)
                                {
                                    // Item was not yet created in the database: retrieve all items for this feature via web service
                                    var historyRes = await m_WebManager.GetHistoryForFeature(historyEntry.FeatureGUID);
                                    if (historyRes.IsSuccess())
                                    {
                                        // A failed request or a non-array result leaves the
                                        // feature unchanged.
                                        if (historyRes.Data != null && historyRes.Data is JArray jArr) 
                                        { 
                                            // Create Web services am local histories
                                            List<HistoryItem> webHistories = jArr.ToObject<List<HistoryItem>>();
                                            List<HistoryItem> localHistories = new List<HistoryItem>();
                                            if (featureToEdit != null)
                                            {
                                                localHistories = conn.Query<HistoryItem>("SELECT * FROM History WHERE FeatureGuid = ?", featureToEdit.FeatureGUID);
                                            }
                                            foreach (var webHistory in Enumerable.Union(webHistories, localHistories).OrderBy(x => x.UtcDateTime))
                                            {
                                                // Drops the previous copy each step so only the
                                                // latest state stays pending.
                                                if (foundInBulk && featureToEdit != null) featuresToBulkAdd.Remove(featureToEdit);

                                                // Create the feature as though it was still true (if it had empty for location info, not sure LastUtcDateTime wouldn't get updated)
                                                if (webHistory.ActionID == HistoryActions.Create)
                                                {
                                                    // A Create in the replay starts a fresh object.
                                                    // Entries ordered before it apply to the object they
                                                    // had before, and the Create discards them.
                                                    featureToEdit = new FeatureItem()
                                                    {
                                                        FeatureGUID = webHistory.FeatureGUID,
                                                        FeatureClassID = webHistory.FeatureClassID,
                                                        CreatedSessionGUID = webHistory.SessionGUID,
                                                        CreatedUserID = webHistory.UserID,
                                                        CreatedUtcDateTime = webHistory.UtcDateTime,
                                                    };
                                                }

                                                // Update it
                                                if (featureToEdit != null)
                                                {
                                                    // Add the feature class definition to the feature for further processing
                                                    FeatureDefinition featClassDef = collectManager.MyFormsList.FirstOrDefault(x => x.FeatureClassID == featureToEdit.FeatureClassID);
                                                    if (featClassDef != null) featureToEdit.FeatureClass = featClassDef;

                                                    // Edit feature with current history data
                                                    HistoryToFeatureHelper.EditFeatureWithHistoryInfo(featureToEdit, webHistory);

                                                    // Add new feature to list of features to bulk add
                                                    featuresToBulkAdd.Add(featureToEdit);
                                                    foundInBulk = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (historyEntry.ActionID == HistoryActions.WipeFeatures)
                            {
                                // Wipe features
                                conn.Execute("DELETE FROM Features WHERE FeatureClassID = ? AND CreatedUtcDateTime < ?",
                                             historyEntry.FeatureClassID.ToString(), historyEntry.UtcDateTime);
                                featuresToBulkAdd.RemoveAll(x => x.FeatureClassID == historyEntry.FeatureClassID &&
                                                                 string.CompareOrdinal(x.CreatedUtcDateTime, historyEntry.UtcDateTime) < 0);
                                // Media cleanup only runs when the entry time parses. It is given
                                // every snapshot feature of the class plus the cutoff time.
                                if (DateTime.TryParse(historyEntry.UtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime utcDateTime))
                                {
                                    // Wipe any remaining linked media files if they exist
                                    var remainingFeatsToDelete = currentFeaturesList.Where(x => x.FeatureClassID == historyEntry.FeatureClassID);
                                    await FileMngr.DeleteMediaForFeatures(ID, remainingFeatsToDelete, utcDateTime);
                                }
                            }

                            // Update the latest update time, up to the first entry that could not be applied
                            if (!historyEntryFailed && DateTime.TryParse(historyEntry.UtcDateTimeSavedOnServer, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime newTime) &&
                                lastHistoryTimeSavedOnServer < newTime.ToUniversalTime())
                            {
                                lastHistoryTimeSavedOnServer = newTime.ToUniversalTime();
                            }
                        }
                        catch (Exception) { historyEntryFailed = true; }
                    }

                    // Bulk add (replace) every new or updated features
                    if (featuresToBulkAdd.Count > 0) conn.InsertOrReplaceAll(featuresToBulkAdd);

                    // Update database date time in the info section
                    var resInfo = conn.Query<InfoItem>("SELECT * FROM Info");
                    if (resInfo.Count > 0)
                    {
                        DateTime parsedTime;
                        if (DateTime.TryParse(resInfo[0].UtcDateTimeSavedOnServer, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime parsedDT)) {
                            parsedTime = parsedDT.ToUniversalTime();
                        } else {
                            parsedTime = DateTime.MinValue;
                        }

                        // The stored date only moves forward, never back.
                        if (lastHistoryTimeSavedOnServer > parsedTime)
                        {
                            // Update database local and remote date
                            conn.Execute("UPDATE Info SET UtcDateTimeSavedOnServer = '" + lastHistoryTimeSavedOnServer.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'");
                            LastDataBaseUpdate = lastHistoryTimeSavedOnServer;
                        }
                    }

                    // SQLite connection disposed when reaching back end of "using"
                    return true;
                }
            }
            catch (Exception)
            {
                // Any error outside the per-entry handling, including during the bulk write,
                // returns false.
                return false;
            }
        }
    }

    static class HistoryToFeatureHelper
    {
        public static void EditFeatureWithHistoryInfo(FeatureItem featureToEdit, HistoryItem historyEntry)
        {
            // Save info on who made the edits
            if (!(featureToEdit is null) && !(historyEntry is null))
            {
                // Save info on who made the edits
                if (!(historyEntry.SessionGUID is null || historyEntry.SessionGUID == string.Empty))
                {
                    featureToEdit.LastSessionGUID = historyEntry.SessionGUID;
                }

                featureToEdit.LastUserID = historyEntry.UserID;
                featureToEdit.LastUtcDateTime = historyEntry.UtcDateTime;
                try
                {
                    JObject jVals = historyEntry.JValues;
                    // An empty Location value leaves the current location untouched.
                    if (!(jVals["Location"] is null) && jVals["Location"].HasValues)
                    {
                        featureToEdit.Location = jVals["Location"].ToString(Newtonsoft.Json.Formatting.None);
                        featureToEdit.DeserializeLocation();
                        featureToEdit.SerializeGeoJson();
                    }
                    if (!(jVals["FeatureFlags"] is null))
                    {
                        // Flags are replaced as a whole, not merged.
                        featureToEdit.FeatureFlags = (int)jVals["FeatureFlags"];// Replace edit flags
                    }
                    if (!(jVals["AttributeValues"] is null))
                    {
                        // A Create sets the full attribute set. Other actions merge by key.
                        // Example: stored {"A":1,"B":2} plus entry {"B":5,"C":3} gives
                        // {"A":1,"B":5,"C":3}.
                        if (historyEntry.ActionID == HistoryActions.Create)
                        {
                            featureToEdit.AttributeValues = jVals["AttributeValues"].ToString(Newtonsoft.Json.Formatting.None);
                        }
                        else
                        {
                            // A null deserialization result starts from an empty object.
                            JObject origAttVals = JsonConvert.DeserializeObject<JObject>(featureToEdit.AttributeValues) ?? new JObject();
                            foreach (var pair in (JObject)jVals["AttributeValues"])
                            {
                                string attName = pair.Key;
                                origAttVals[attName] = pair.Value;
                            }
                            featureToEdit.AttributeValues = JsonConvert.SerializeObject(origAttVals);
                        }
                    }
                    if (!(jVals["Locations"] is null))
                    {
                        // Pack request
                        featureToEdit.DeserializeLocation();
                        List<PPLocation> ppLocsReceived = jVals["Locations"].ToObject<List<PPLocation>>();
                        // Indexed copy so matches can be found as positions for the Range queries
                        // below.
                        List<LocationItem> easierToAccessLocationItems = new List<LocationItem>(featureToEdit.LocationObject.Locations);

                        foreach (var ppLoc in ppLocsReceived)
                        {
                            // Look for locations in session (can't just rely on PK)
                            IEnumerable<int> locIndexesFound = null;
                            // Matches must share this entry's session. GNSS time is tried first;
                            // the UTC timestamp is used only when that gives no match. Every
                            // matching location is updated.
                            if (ppLoc.GNSSTime != null)
                            {
                                // Check for GNSS time match
                                locIndexesFound = Enumerable.Range(0, easierToAccessLocationItems.Count)
                                                            .Where(i => easierToAccessLocationItems[i].GNSSTime == ppLoc.GNSSTime &&
                                                                        easierToAccessLocationItems[i].SessionGUID == historyEntry.SessionGUID).ToList();
                            }
                            // If there isn't any GNSS time matches (or it se does not have one), fall back to UTC timestamp
                            if (!(string.IsNullOrWhiteSpace(ppLoc.TimeStamp)) && (locIndexesFound is null || !locIndexesFound.Any()))
                            {
                                // Check for UTC timestamp match
                                locIndexesFound = Enumerable.Range(0, easierToAccessLocationItems.Count)
                                                            .Where(i => easierToAccessLocationItems[i].TimeStamp == ppLoc.TimeStamp &&
                                                                        easierToAccessLocationItems[i].SessionGUID == historyEntry.SessionGUID).ToList();
                            }

                            if (locIndexesFound != null)
                            {
                                foreach (int index in locIndexesFound)
                                {
                                    // A received location without PP leaves the matched positions
                                    // unchanged.
                                    if (ppLoc.PP != null)
                                    {
                                        easierToAccessLocationItems[index].Position.PP = ppLoc.PP;
                                    }
                                }
                            }
                        }

                        // Path length and area are recomputed from the updated positions before
                        // packing. Then the location text and GeoJSON are serialized from the
                        // packed object.
                        featureToEdit.LocationObject.ComputePathLenghAndArea();
                        featureToEdit.LocationObject.Pack();

                        featureToEdit.SerializeLocation();
                        featureToEdit.SerializeGeoJson();
                    }
                }
                catch (Newtonsoft.Json.JsonReaderException) { }
            }
        }
    }
}
