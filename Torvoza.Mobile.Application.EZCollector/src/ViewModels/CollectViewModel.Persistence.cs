/*
 * Saves the feature being collected or edited, and keeps a crash-recovery copy of it on disk.
 * ConfirmFeature checks the collection state, waits for busy attributes and may write an NFC tag.
 * Then, holding the save semaphore, it confirms attribute files, applies antenna height and
 * offset, serializes the feature and writes it with a history entry to the database. On success it
 * updates the map and list; on failure it undoes its in-memory additions. BackupCurrentFeature
 * writes a history entry plus the current session as JSON to a backup file, GetBackedUpHistory
 * reads and checks that file back, and ProcessBackedUpHistory replays it into the database and
 * reopens the feature. LoadFeaturesInList rebuilds the displayed list and reapplies the project
 * filter after a save or restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;

using Torvoza.Common.Dictionary;
using Torvoza.Common;
using Torvoza.Common.Geodesy;
using Torvoza.Common.Location;

using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver;

using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Resources;

using Newtonsoft.Json;

using Plugin.NFC;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    internal partial class CollectViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns without saving if any of these happen: attributes are invalid, the user keeps
        /// collecting geometry, the geometry status is incomplete or invalid, or the NFC failure
        /// sheet is dismissed. After the database step, success leads to map, list and
        /// collect-state updates, and failure shows an alert and undoes the in-memory additions.
        /// </summary>
        public async Task ConfirmFeature()
        {
            // While points are still streaming, awaiting a tap or being moved, confirming first
            // ends that capture through CancelGeometryCollect and then falls through to the
            // collected-status check below.
            if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_CONTINUOUS ||
                CollectingStatusCurrentFeature.Action == CollectActionEnum.WAITING_FOR_TAP ||
                CollectingStatusCurrentFeature.Action == CollectActionEnum.MOVING)
            {
                CancelGeometryCollect();
            }
            else if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_NEW ||
                     CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_REPLACE)
            {
                // Attributes are validated before the geometry prompt, so the user is not asked
                // about geometry for a form that cannot be saved anyway.
                if (!CheckIfAllAttributesAreValid())
                {
                    MessagingCenter.Send(this, "HighlightInvalidAttributes");
                   return;
                }

                // A false result from CancelOrKeepGeometry abandons the confirm and leaves the
                // feature in collection.
                if (!await CancelOrKeepGeometry(true))
                {
                    return;
                }
            }

            // Only the line, point and polygon collected statuses let the save continue. Any other
            // status shows the incomplete-feature alert and highlights the form.
            switch (CollectingStatusCurrentFeature.CollectedStatus)
            {
                case CollectStatusEnum.COLLECTED_LINE:
                case CollectStatusEnum.COLLECTED_POINT:
                    break;

                case CollectStatusEnum.COLLECTED_POLY:
                    break;

                default:
                    await m_AlertMessage.DisplayAlertMessage(String.Empty, Language.Collecting_IncompleteFeature_Message,Language.Alert_GenericOK);
                    MessagingCenter.Send(this, "HighlightInvalidAttributes");
                    return;
            }

            // An attribute with IsBusy set, such as a photo still being written, is waited on so
            // that validation and file confirmation see its final value.
            bool photoIsSaving = CurrentFeature.AttributesList.Any(x => x.IsBusy);
          

            if (photoIsSaving)
            {
                if (IsNestedFeature)
                {
                    // Nested and top-level forms have separate saving flags, so only the form
                    // being saved shows the busy state during the wait.
                    IsSavingNestedFeature = true;
                }
                else
                {
                    IsSavingFeature = true;
                }
                // The busy flags are polled on a thread-pool thread until none remain or the 10000
                // ms token fires. A timeout is swallowed, and the method goes on to validation
                // either way.
                using (var cts = new CancellationTokenSource(10000))
                {
                    var token = cts.Token;
                    try
                    {
                        await Task.Run(() =>
                        {
                            while (photoIsSaving)
                            {
                                photoIsSaving = CurrentFeature.AttributesList.Any(x => x.IsBusy);
                                token.ThrowIfCancellationRequested();
                            }
                        }, token);
                    }
                    catch (TaskCanceledException) { }
                }
                if (IsNestedFeature)
                {
                    IsSavingNestedFeature = false;
                }
                else
                {
                    IsSavingFeature = false;
                }
            }

            // Validation runs again because attributes that were busy may now hold new values.
            if (!CheckIfAllAttributesAreValid())
            {
                MessagingCenter.Send(this, "HighlightInvalidAttributes");
                return;
            }

            // Geometry validity is checked only after the attributes, so an invalid form is
            // highlighted before the geometry alert is shown.
            if (!CurrentFeature.LocationObject.Valid)
            {
                await m_AlertMessage.DisplayAlertMessage(String.Empty, Language.Alert_Invalid_Geometry, Language.Alert_GenericOK);
                return;
            }

            // An active recording is stopped and saved, and its file name is written into every
            // Sound attribute of the feature before the files are confirmed below.
            if (recorderHelper.IsRecording)
            {
                await recorderHelper.StopAndSaveRecording();

                foreach (AttributeItem attrItem in CurrentFeature.AttributesList)
                {
                    if (attrItem.AttrDef.Format == AttributeFormat.Sound)
                    {
                        attrItem.AttributeValue = recorderHelper.FileName;
                    }
                }
            }

            // The NFC step is skipped on UWP and when the feature was opened to retake its
            // position. Otherwise it runs only if a visible, non-deleted, non-hidden attribute has
            // an NFCIndex above zero.
            if(Device.RuntimePlatform != Device.UWP)
            {
                if(lastSelectedFeatureAction != FeatureAction.RETAKE_POSITION)
                {
                    if (CurrentFeature.AttributesList.Any(
                            x => x.AttrDef.Deleted == false && x.AttrDef.Hidden == false && x.IsVisible && x.AttrDef.NFCIndex > 0))
                    {
                        // New features and edited features read different settings to decide
                        // whether a tag is written.
                        bool writeNfcTag = 
                            CurrentFeature.IsBeingCreated
                            ? AppSettings.WriteNFCTagAfterSave
                            : AppSettings.WriteNFCTagAfterSaveInEditMode;
                        if (writeNfcTag)
                        {
                            if(CrossNFC.Current.IsEnabled && CrossNFC.Current.IsAvailable)
                            {
                                var retry = true;
                                var optionsMessage = new List<string> {Language.Alert_GenericRetry, Language.Collecting_Nfc_SaveWithoutWritingNFC};

                                // Each pass tries one scan-and-write. Success ends the loop and
                                // stamps the write time. Failure offers Retry, which loops again,
                                // or save-without-writing, which ends the loop and continues.
                                // Cancel or any other answer returns without saving.
                                while (retry)
                                {
                                    if (await NFCManager.Instance().ScanAndWriteNFCTag(CurrentFeature))
                                    {
                                        retry = false;
                                        if (CurrentFeature.LocationObject != null)
                                        {
                                            // The NFC write record is created on demand. Setting
                                            // LocationHasChanged means the change is treated as a
                                            // location change when the location is serialized
                                            // below.
                                            if (CurrentFeature.LocationObject.NFCWrite == null)
                                                CurrentFeature.LocationObject.NFCWrite = new NFCWriteDefinition();
                                            CurrentFeature.LocationObject.NFCWrite.DateTimeUTCAsDateTime = DateTime.UtcNow;
                                            LocationHasChanged = true;
                                        }
                                        // The success alert is shown on every platform except iOS.
                                        if(Device.RuntimePlatform != Device.iOS)
                                        {
                                            await m_AlertMessage.DisplayAlertMessage(String.Empty, Language.Collecting_Nfc_TagWriteSuccess, Language.Alert_GenericOK);
                                        }
                                        
                                    }
                                    else
                                    {
                                        string result = await m_ActionSheet.DisplayActions(Language.Collecting_Nfc_TagWriteFailure, Language.Alert_GenericCancel, null,
                                        optionsMessage.ToArray());
                                    
                                        if(result == Language.Alert_GenericRetry)
                                        {
                                            retry = true;
                                        }
                                        else if (result == Language.Collecting_Nfc_SaveWithoutWritingNFC)
                                        {
                                            retry = false;
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // If NFC is disabled or unavailable, the user is told and the save
                                // still goes ahead without a tag.
                                await m_AlertMessage.DisplayAlertMessage(String.Empty, Language.Collecting_Nfc_NotAvailable, Language.Alert_GenericOK);
                            }
                        }
                    }
                } 
            }
            
            // The saving flag is raised before waiting on the semaphore, so the form shows as busy
            // while it queues behind another save.
            if(IsNestedFeature)
            {
                IsSavingNestedFeature = true;
            }
            else
            {
                IsSavingFeature = true;
            }

            // m_MutexFeatureSave lets only one save run through this section at a time. It is
            // released in the finally block whatever the outcome.
            await m_MutexFeatureSave.WaitAsync();

            bool saveOk = true;
            HistoryItem historyEntry = null;

            try
            {

                // Non-empty Picture, Video and Sound values are confirmed as files of the selected
                // project. The casts expect these values to be strings.
                foreach (AttributeItem attrItem in CurrentFeature.AttributesList)
                {
                    // Files need to be confirmed and renamed when final link is established
                    if (attrItem.AttrDef.Format == AttributeFormat.Picture && attrItem.AttributeValue != null && (String)attrItem.AttributeValue != "")
                    {
                        await FileMngr.ConfirmCandidateAttributeFile(Manager.MySelectedProject.ID, (String)attrItem.AttributeValue, AttributeFileTypeEnum.Photo);
                    }
                    else if (attrItem.AttrDef.Format == AttributeFormat.Video && attrItem.AttributeValue != null && (String)attrItem.AttributeValue != "")
                    {
                        await FileMngr.ConfirmCandidateAttributeFile(Manager.MySelectedProject.ID, (String)attrItem.AttributeValue, AttributeFileTypeEnum.Video);
                    }
                    else if (attrItem.AttrDef.Format == AttributeFormat.Sound && attrItem.AttributeValue != null && (String)attrItem.AttributeValue != "")
                    {
                        await FileMngr.ConfirmCandidateAttributeFile(Manager.MySelectedProject.ID, (String)attrItem.AttributeValue, AttributeFileTypeEnum.Sound);
                    }
                    // Update antenna height from value in attribute
                    else if (attrItem.AttrDef.Format == AttributeFormat.Metadata && attrItem.AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM
                        && CurrentFeature.LocationObject.Locations.Count > 0)
                    {
                        // Only update antenna height if location is from Internal or External GNSS
                        if (
                            CurrentFeature.LocationObject.Locations[0].Source == LocationSource.GNSSInternal
                            || CurrentFeature.LocationObject.Locations[0].Source == LocationSource.GNSSExternal
                            )
                        {
                            // Only the first location's antenna height is taken from the metadata
                            // attribute. It is written only when it differs, so an unchanged value
                            // does not mark the location as changed.
                            if (CurrentFeature.LocationObject.Locations[0].AntennaHeightM != Convert.ToDouble(attrItem.AttributeValue))
                            {
                                CurrentFeature.LocationObject.Locations[0].AntennaHeightM = Convert.ToDouble(attrItem.AttributeValue);
                                LocationHasChanged = true;
                            }
                        }

                    }
                }

                // Apply offset on final position before saving feature in DB
                if (CollectingStatusCurrentFeature.Offset != null && !CollectingStatusCurrentFeature.Offset.Empty && CollectingStatusCurrentFeature.CanChangeOffset && CurrentFeature.LocationObject.Locations.Count > 0)
                {

                    // The offset moves the Latest position of the vertex at CurrentVertexIndex. An
                    // index outside the list changes nothing; for example, index 3 with 3
                    // locations is skipped.
                    var vertexIndex = CollectingStatusCurrentFeature.CurrentVertexIndex;
                    if (vertexIndex < CurrentFeature.LocationObject.Locations.Count && vertexIndex >= 0)
                    {
                        PositionItem pos = CurrentFeature.LocationObject.Locations[vertexIndex].Position.Latest;

                        // The result is read back as latitude, longitude and ellipsoid height, in
                        // that order. A null offset would give distance and bearing 0.
                        double[] vertexLocation = GeodesyHelper.GetPositionWithOffset(pos.LatitudeDD, pos.LongitudeDD, pos.EllipsoidHeightM, CollectingStatusCurrentFeature.Offset?.Distance ?? 0, CollectingStatusCurrentFeature.Offset?.BearingTrueNorthDD ?? 0, 0.0);

                        //Update position with offsets
                        pos.LatitudeDD = vertexLocation[0];
                        // The position is changed in place, so the serialization below stores the
                        // offset coordinates.
                        pos.LongitudeDD = vertexLocation[1];
                        pos.EllipsoidHeightM = vertexLocation[2];

                        // Keep record of Offset for Edit Mode feature retake location
                        CurrentFeature.LocationObject.Locations[vertexIndex].Position.Offset = CollectingStatusCurrentFeature.Offset;
                    }
                }

                // Hidden values are reset, and the attributes and location are serialized only
                // after every in-place change above, so the stored strings include the NFC stamp,
                // antenna height and offset.
                CurrentFeature.ResetHiddenAttributeValues();
                CurrentFeature.SerializeAttributes(true);
                CurrentFeature.SerializeLocation();

                // The timestamp adds the GPS-to-device offset to the device clock. For example, a
                // device clock of 10:00:05 with an offset of -5 seconds gives "… 10:00:00" in the
                // fixed yyyy-MM-dd HH:mm:ss format.
                DateTime UtcTimeStamp = DateTime.UtcNow + Manager.UtcTimeOffsetGPSAndDevice;
                CurrentFeature.LastSessionGUID = Manager.MySelectedProject.CurrentSession?.SessionGUID;
                // Without a session, the user ID falls back to 0 and the session GUID to null.
                CurrentFeature.LastUserID = Manager.MySelectedProject.CurrentSession?.UserID ?? 0;
                CurrentFeature.LastUtcDateTime = UtcTimeStamp.ToString("yyyy-MM-dd HH:mm:ss");

                // Update feature timestamp to match GPS
                if (Manager.MySelectedProject.CurrentSession != null && UtcTimeStamp < Manager.MySelectedProject.CurrentSession.StartTimeStamp)
                {
                    // A feature stamped before its session's start moves the session start back to
                    // it, so the session covers all its features.
                    Manager.MySelectedProject.CurrentSession.StartTimeStamp = new DateTime(UtcTimeStamp.Ticks);
                    Manager.MySelectedProject.CurrentSession.StartUtcDateTime = UtcTimeStamp.ToString("yyyy-MM-dd HH:mm:ss");
                }
                Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.UpdateEndTime);

                // The label comes from the symbology's label attribute. A Double value uses its
                // configured decimals, a Bool value becomes the localized yes or no, and a Text
                // value with a choice list shows the matching choice label or else the raw value.
                // Any other value is converted to a string.
                AttributeItem labelAttribute = CurrentFeature.AttributesList.FirstOrDefault(x => x.Id == CurrentFeature.FeatureClass.Symbology.Label.AttributeID);
                if (labelAttribute != null)
                {
                    if (labelAttribute.AttributeValue == null)
                    {
                        CurrentFeature.Label = String.Empty;
                    }
                    else if (labelAttribute.AttrDef.Format == AttributeFormat.Double)
                    {
                        // The format string is built from the decimals count. For example, 2
                        // decimals gives "{0:F2}", which turns 3.14159 into "3.14".
                        CurrentFeature.Label = string.Format("{0:F" + (labelAttribute.AttrDef.Double.Decimals) + "}", labelAttribute.AttributeValue);
                    }
                    else if (labelAttribute.AttrDef.Format == AttributeFormat.Bool)
                    {
                        // A Bool label whose value is not actually a bool becomes empty.
                        CurrentFeature.Label = labelAttribute.AttributeValue is bool boolValue ? (boolValue ? Language.Collecting_Boolean_Yes : Language.Collecting_Boolean_No) : String.Empty;
                    }
                    else if (labelAttribute.AttrDef.Format == AttributeFormat.Text && labelAttribute.AttrDef.Text.ExternalChoiceList != null)
                    {
                        var choice = labelAttribute.AttrDef.Text.ExternalChoiceList.FirstOrDefault(x => x.Value == labelAttribute.AttributeValue.ToString());
                        if (choice != null)
                        {
                            CurrentFeature.Label = choice.Label;
                        }
                        else
                        {
                            CurrentFeature.Label = labelAttribute.AttributeValue.ToString();
                        }
                    }
                    else
                    {
                        CurrentFeature.Label = labelAttribute.AttributeValue.ToString();
                    }
                }
                else if (DateTime.TryParse(CurrentFeature.LastUtcDateTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt))
                {
                    CurrentFeature.Label = dt.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // A new feature gets its creation time from its first location when none is set.
                // It is added to the project collection and gets a Create history entry with no
                // values.
                if (CurrentFeature.IsBeingCreated)
                {
                    // Set createdUtcDateTime inside the feature
                    if (CurrentFeature.CreatedUtcDateTime == "" && CurrentFeature.LocationObject.Locations.Count > 0)
                    {
                        CurrentFeature.CreatedUtcDateTime = CurrentFeature.LocationObject.Locations[0].TimeStamp;
                    }

                    Manager.MySelectedProject.TagCollection.Add(CurrentFeature);
                    historyEntry = CurrentFeature.CreateHistoryEntry(HistoryActions.Create, null);
                }
                else
                {
                    // An edit copies the working copy back into MyFeature and records only the
                    // changed values in a Modify entry.
                    MyFeature.CopyFrom(CurrentFeature);

                    // Detects changes between the current feature being edited and the original one to record them into history
                    string changedValues = GetChangedValuesAsJson();

                    historyEntry = CurrentFeature.CreateHistoryEntry(HistoryActions.Modify, changedValues);
                }
                // The history entry is added in memory before the database write. The failure path
                // removes it again.
                Manager.MySelectedProject.HistoryList.Add(historyEntry);
                Manager.MySelectedProject.CurrentSession.HasData = true;

                // Update in DB
                bool insertStatus = await Manager.MySelectedProject.InsertOrReplaceEntryToDBAsync(CurrentFeature, historyEntry, Manager.MySelectedProject.CurrentSession);
                // Verification runs only if the insert reported success, so both steps must
                // succeed for the save to count.
                if (insertStatus) insertStatus = await Manager.MySelectedProject.VerifyInsertionToDBAsync(CurrentFeature, historyEntry, Manager.MySelectedProject.CurrentSession);

                if (insertStatus)
                {
                    if (CurrentFeature.LocationObject.Locations.Count > 0)
                    {
                        // The first location's latest coordinates are kept in the settings as the
                        // last feature position.
                        AppSettings.LastFeatureLatitude = CurrentFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD;
                        AppSettings.LastFeatureLongitude = CurrentFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD;
                    }

                    MessagingCenter.Send(this, "FeatureChangedId", CurrentFeature.FeatureGUID);
                }
                else
                {
                    saveOk = false;
                }
                

            }
            catch (Exception)
            {
                // Any exception in the save block, including one from the database calls, goes to
                // the failure path in the finally block.
                saveOk = false;
            }
            finally
            {
                // The semaphore is released before the map update, the delays and the alerts, so
                // the next save does not wait on UI work.
                m_MutexFeatureSave.Release();

                if (saveOk)
                {
                    // Save feature the Collect list on the map, at selected status
                    
                    string FeatureGUID = CurrentFeature.FeatureGUID;
                    // The GUID is read first so the filter check below can find the saved feature
                    // in the rebuilt filtered list.
                    await AddFeatureOnMap(CurrentFeature);

                    LoadFeaturesInList();

                    // If current feature is being created but not part of the already filtered list, reset the filter
                    if (CurrentFeature.IsBeingCreated && FeaturesAreFiltered && !filteredFeatures.Any(x => x.FeatureGUID == FeatureGUID))
                    {
                        // A newly created feature that the active filter would hide clears the
                        // filter, so the user can see what was just saved.
                        ResetFilter();
                        await m_AlertMessage.DisplayAlertMessage("", Language.Alert_Filter_Reset, Language.Alert_GenericOK);
                    }

                    // IsBeingCreated is cleared only after the filter check, because that check
                    // depends on it.
                    CurrentFeature.IsBeingCreated = false;
                    MessagingCenter.Send(this, "FeatureListChanged");

                    // Call StopCollect after features have been recreated from history
                    // (StopCollect goes back to the parent of a nested feature: remember which one was saved)
                    bool savedNestedFeature = IsNestedFeature;
                    await StopCollect(false);

                    // The saving flag stays raised for two more seconds after StopCollect before
                    // it is cleared.
                    await Task.Delay(2000); //give a few more second to display the image in FormView
                    if (savedNestedFeature)
                    {
                        IsSavingNestedFeature = false;
                    }
                    else
                    {
                        IsSavingFeature = false;
                    }

                }
                else
                {
                    await m_AlertMessage.DisplayAlertMessage("", Language.Collecting_SaveToDB_Issue, Language.Alert_GenericOK);
                    // On failure, the history entry and a newly added feature are taken back out
                    // of the in-memory collections. For an edit, the copy already made into
                    // MyFeature is not reverted.
                    if (historyEntry != null && Manager.MySelectedProject.HistoryList.Contains(historyEntry))
                    {
                        Manager.MySelectedProject.HistoryList.Remove(historyEntry);
                    }
                    if (CurrentFeature.IsBeingCreated)
                    {
                        if (Manager.MySelectedProject.TagCollection.Contains(CurrentFeature))
                        {
                            Manager.MySelectedProject.TagCollection.Remove(CurrentFeature);
                        }
                    }
                    if (IsNestedFeature)
                    {
                        IsSavingNestedFeature = false;
                    }
                    else
                    {
                        IsSavingFeature = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the last history backup of the selected project and rebuilds History.Values as a
        /// JSON string from its parsed JValues. Returns null if there is no file, deserialization
        /// fails, or the feature class is no longer in the project.
        /// </summary>
        private async Task<FeatureBackupStructure> GetBackedUpHistory()
        {
            var backupJson = await FileMngr.LoadLastHistoryBackup(Manager.MySelectedProject.ID);

            // The shared backedUpData field is cleared first, so a missing or unreadable file
            // cannot leave an earlier backup in place.
            backedUpData = null;

            // check if history backup file exists and if it contains valid data
            if (backupJson != null)
            {
                try
                {
                    backedUpData = JsonConvert.DeserializeObject<FeatureBackupStructure>(backupJson);
                    backedUpData.History.Values = JsonConvert.SerializeObject(backedUpData.History.JValues);

                    // A backup whose feature class has been removed from the project is ignored,
                    // and null is returned.
                    if (Manager.MySelectedProject.FeatureClassesList.FirstOrDefault(x => x.FeatureClassID == backedUpData.History.FeatureClassID) == null)
                    {
                        return null;
                    }
                }
                catch (Exception) { }
            }

            return backedUpData;
        }

        /// <summary>
        /// Replays a backup from GetBackedUpHistory. If the history holds location data, the
        /// feature is rebuilt or updated, written to the database and reopened for editing. If not,
        /// feature creation restarts from the history. All exceptions are swallowed.
        /// </summary>
        private async Task ProcessBackedUpHistory(FeatureBackupStructure backedUpData)
        {
            if (backedUpData != null)
            {
                try
                {
                    FeatureDefinition featureClass = Manager.MySelectedProject.FeatureClassesList.FirstOrDefault(x => x.FeatureClassID == backedUpData.History.FeatureClassID);

                    if (featureClass == null)
                    {
                        return;
                    }

                    // A non-empty Location token in JValues means geometry had been captured. The
                    // session is then marked as holding data and closed before it is written with
                    // the feature.
                    if (backedUpData.History.JValues["Location"] != null && backedUpData.History.JValues["Location"].HasValues)     // There was some location info being saved 
                    {
                        backedUpData.Session.HasData = true;
                        backedUpData.Session.Closed = true;
                        FeatureItem backupFeature = null;
                        // A Create action builds a new FeatureItem from the history identifiers,
                        // restores its data from the history, adds it to the collection and
                        // deserializes its attributes. A Modify action looks up the existing
                        // feature by GUID.
                        if (backedUpData.History.ActionID == HistoryActions.Create)
                        {
                            backupFeature = new FeatureItem
                            {
                                FeatureGUID = backedUpData.History.FeatureGUID,
                                FeatureClassID = backedUpData.History.FeatureClassID,
                                CreatedSessionGUID = backedUpData.History.SessionGUID,
                                CreatedUserID = backedUpData.History.UserID,
                                CreatedUtcDateTime = backedUpData.History.UtcDateTime,
                                FeatureClass = featureClass,
                            };

                            // Restore Last Interaction Data and Location from JSON in history
                            HistoryToFeatureHelper.EditFeatureWithHistoryInfo(backupFeature, backedUpData.History);

                            Manager.MySelectedProject.TagCollection.Add(backupFeature);
                            backupFeature.DeserializeAttributes(true, Manager.UserID);

                        }
                        else
                        {
                            // Feature update
                            backupFeature = Manager.MySelectedProject.TagCollection.FirstOrDefault(x => x.FeatureGUID == backedUpData.History.FeatureGUID);

                            // Restore Last Interaction Data and Location from JSON in history
                            HistoryToFeatureHelper.EditFeatureWithHistoryInfo(backupFeature, backedUpData.History);

                        }

                        // If no feature with the backed-up GUID is in the collection, the backup
                        // is left untouched.
                        if (backupFeature != null)
                        {
                            var insertStatus = await Manager.MySelectedProject.InsertOrReplaceEntryToDBAsync(backupFeature, backedUpData.History, backedUpData.Session);
                            if (insertStatus) insertStatus = await Manager.MySelectedProject.VerifyInsertionToDBAsync(backupFeature, backedUpData.History, backedUpData.Session);

                            if (insertStatus)
                            {
                                // The backup file is deleted only after the insert is verified, so
                                // a failed replay can be tried again.
                                await FileMngr.DeleteLastHistoryBackup(Manager.MySelectedProject.ID);
                            }

                            await AddFeatureOnMap(backupFeature);

                            LoadFeaturesInList();
                            // The restored feature is then shown on the map, listed, selected and
                            // opened for editing like any saved feature.
                            backupFeature.IsBeingCreated = false;
                            ChangeSelection(backupFeature.FeatureGUID);

                            // The feature is opened in edit mode before the fresh backup is
                            // written.
                            await ExecuteActionOnSelectedFeature(FeatureAction.EDIT_FEATURE);

                            // Once the form is loaded, backup the location
                            LocationHasChanged = true;
                            // LocationHasChanged and forceLocation make sure the Modify entry in
                            // the new backup carries the location.
                            await BackupCurrentFeature(true);
                        }

                    }
                    else
                    {
                        // redo feature creation
                        await CollectNewFeature(featureClass, false, backedUpData.History);
                    }

                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes the current feature to the history backup file as a Create or Modify entry,
        /// together with the current session. Failures are swallowed, so a failed backup never
        /// interrupts collecting.
        /// </summary>
        private async Task BackupCurrentFeature(bool forceLocation = false)
        {
            // Don't backup features in nested forms
            if (IsNestedFeature)
                return;

            try
            {
                // Prepare history entry before saving to file
                CurrentFeature.SerializeAttributes();
                // The serialized attribute and location strings are refreshed so the history entry
                // reflects the form as it is now.
                CurrentFeature.SerializeLocation();

                DateTime UtcTimeStamp = DateTime.UtcNow + Manager.UtcTimeOffsetGPSAndDevice;
                CurrentFeature.LastSessionGUID = Manager.MySelectedProject.CurrentSession?.SessionGUID;
                CurrentFeature.LastUserID = Manager.MySelectedProject.CurrentSession?.UserID ?? 0;
                // The same GPS-corrected timestamp becomes both the feature's last time and the
                // session's end time. This line reads CurrentSession without a null check, so
                // without a session it throws and the backup is skipped through the catch.
                CurrentFeature.LastUtcDateTime = Manager.MySelectedProject.CurrentSession.EndUtcDateTime = UtcTimeStamp.ToString("yyyy-MM-dd HH:mm:ss");

                HistoryItem historyEntry;
                if (CurrentFeature.IsBeingCreated)
                {
                    // Set createdUtcDateTime inside the feature
                    if (CurrentFeature.CreatedUtcDateTime == "" && CurrentFeature.LocationObject.Locations.Count > 0)
                    {
                        CurrentFeature.CreatedUtcDateTime = CurrentFeature.LocationObject.Locations[0].TimeStamp;
                    }
                    historyEntry = CurrentFeature.CreateHistoryEntry(HistoryActions.Create, null);
                }
                else
                {
                    // forceLocation is passed to GetChangedValuesAsJson when building the changed
                    // values of an edit.
                    string newValues = GetChangedValuesAsJson(forceLocation);
                    historyEntry = CurrentFeature.CreateHistoryEntry(HistoryActions.Modify, newValues);
                }

                // Serialize history entry
                FeatureBackupStructure backupData = new FeatureBackupStructure
                {
                    History = historyEntry,
                    Session = Manager.MySelectedProject.CurrentSession,
                };
                // The whole structure is serialized together, so GetBackedUpHistory can restore
                // both the history entry and the session from one file.
                String backupJson = JsonConvert.SerializeObject(backupData);

                // Save history entry into a file
                await FileMngr.SaveLastHistoryBackup(Manager.MySelectedProject.ID, backupJson);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds CurrentFeatureList from the project collection, newest first, without features
        /// of hidden forms. Then it refreshes the filter message and, if a filter is set, the
        /// filtered list.
        /// </summary>
        private void LoadFeaturesInList()
        {
            // The two display lists and HasFeatures are cleared under m_FeatureListLock. The
            // refill below happens after the lock is released.
            lock (m_FeatureListLock)
            {
                CurrentFeatureList.Clear();
                HasFeatures = false;
                SearchResultFeatureList.Clear();
            }
            filteredFeatures.Clear();

            // LastUtcDateTime is sorted as a string. Its fixed-width, year-first yyyy-MM-dd
            // HH:mm:ss format makes string order match time order.
            IOrderedEnumerable<FeatureItem> orderedFeatureList = Manager.MySelectedProject.TagCollection.OrderByDescending(x => x.LastUtcDateTime);
            CurrentFeatureList.AddRange(orderedFeatureList);

            // Remove forms that are hidden
            if(m_HiddenFormIds.Count > 0)
            {
                // Features of forms whose IDs are in m_HiddenFormIds are removed after the list is
                // filled.
                CurrentFeatureList.RemoveRange(CurrentFeatureList.Where(x => m_HiddenFormIds.Contains(x.FeatureClassID)).ToList());
            }

            HasFeatures = CurrentFeatureList.Count > 0;
            FeatureFilterParameters filter = Manager.MySelectedProject.FeatureFilter;
            // The filter message is updated even when the filter is reset.
            FilterStatus = filter.GetMessage();
            if (!filter.IsReset)
            {
                // The filter runs over the ordered query on the project collection, not over
                // CurrentFeatureList, and its result replaces filteredFeatures before
                // ApplyFilteredFeatures is called.
                filteredFeatures = FeatureFilterUtility.ApplyFilter(orderedFeatureList, filter);
                ApplyFilteredFeatures();
            }
        }

    }
}
