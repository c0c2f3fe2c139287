/*
 * Handles the actions a user applies to the selected feature on the collect screen, and starts,
 * stops or keeps geometry capture. ExecuteActionOnSelectedFeature sends each FeatureAction to one
 * of several paths: deletion, directions, straight-line navigation, zoom, sharing or editing.
 * Selection and filtering keep CurrentFeatureList and SearchResultFeatureList in step under
 * m_FeatureListLock, and send each change to the map as a JavaScript command string. The capture
 * handlers set CollectingStatusCurrentFeature.Action to a collecting, tap-waiting or moving state.
 * Before that, they pass any capture already running through CancelOrKeepGeometry or
 * CancelGeometryCollect, and per-button flags make them ignore repeated taps for about half a
 * second.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Threading.Tasks;
using System.Linq;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.DataManagement;

using Torvoza.Common;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Xamarin.Essentials;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Library.FileAccess;
using System.Globalization;
using Torvoza.Common.Project;
using Newtonsoft.Json.Linq;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    partial class CollectViewModel : ViewModelBase
    {
        #region Function to handle the actions applied on the current/ selected feature

        /// <summary>
        /// Stores the action in lastSelectedFeatureAction before the switch runs. The value is
        /// therefore kept even when a case does nothing, for example a directions request when no
        /// position is known.
        /// </summary>
        private async Task ExecuteActionOnSelectedFeature(FeatureAction Action)
        {
            lastSelectedFeatureAction = Action;
            switch (Action)
            {
                case FeatureAction.DELETE_FEATURE:
                    // Deletion needs an item selected in the list and a confirmed alert.
                    // DeleteSelectedItem then works on MyFeature, which ChangeSelection sets
                    // together with SelectedFeatureInList.
                    if (SelectedFeatureInList != null)
                    {
                        if (await m_AlertMessage.DisplayAlertMessage(Language.Alert_GenericTitle, Language.Collect_DeleteFeature_Msg, Language.Alert_GenericOK, Language.Alert_GenericCancel))
                        {
                            await DeleteSelectedItem();
                        }
                    }
                    break;
                case FeatureAction.DIRECTIONSTO_FEATURE:
                    if (MyFeature != null)
                    {
                        // The stored location is deserialized before LocationObject is read, so
                        // the coordinate checks below see the feature's vertices.
                        MyFeature.DeserializeLocation();
                    }
                    // Both ends must be known. A latitude or longitude of exactly 0 on either
                    // point counts as missing, and then no directions are opened. Only the first
                    // vertex of the feature is used as the destination.
                    if (MyFeature != null && CurrentLocation != null && MyFeature.LocationObject.Locations.Count > 0 &&
                    CurrentLocation.LatitudeDegree != 0 && CurrentLocation.LongitudeDegree != 0 &&
                    MyFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD != 0 && MyFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD != 0)
                    {
                        // Coordinates are formatted with the invariant culture so the decimal
                        // separator is always a dot. In a comma-decimal locale, 46.5 would
                        // otherwise become 46,5 and mix with the comma that separates latitude and
                        // longitude in the URL.
                        string sURL = String.Format("https://www.google.com/maps/dir/?api=1&origin={0},{1}&destination={2},{3}",
                        CurrentLocation.LatitudeDegree.ToString(CultureInfo.InvariantCulture), CurrentLocation.LongitudeDegree.ToString(CultureInfo.InvariantCulture),
                        MyFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD.ToString(CultureInfo.InvariantCulture), MyFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD.ToString(CultureInfo.InvariantCulture)
                        );

                        // External launch hands the URL to the system browser or a registered
                        // handler app. On other platforms SystemPreferred lets the platform
                        // choose, which may be an in-app browser.
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            await Browser.OpenAsync(new Uri(sURL), BrowserLaunchMode.External);
                        }
                        else
                        {
                            await Browser.OpenAsync(new Uri(sURL), BrowserLaunchMode.SystemPreferred);
                        }
                    }
                    break;

                case FeatureAction.DISTANCETO_FEATURE:
                    if (MyFeature != null)
                    {
                        MyFeature.DeserializeLocation();
                    }
                    if (MyFeature != null && CurrentLocation != null && MyFeature.LocationObject.Locations.Count > 0 &&
                        CurrentLocation.LatitudeDegree != 0 && CurrentLocation.LongitudeDegree != 0 &&
                        MyFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD != 0 && MyFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD != 0)
                    {
                        // NavData receives the same four coordinates that the map receives through
                        // addStraightNavigation, and computes the starting bearing from them.
                        NavData.CurrentLatitudeDeg = CurrentLocation.LatitudeDegree;
                        NavData.CurrentLongitudeDeg = CurrentLocation.LongitudeDegree;
                        NavData.DestinationLatitudeDeg = MyFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD;
                        NavData.DestinationLongitudeDeg = MyFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD;
                        NavData.SetInitialBearing();

                        // Imperial and USSurvey both set IsImperial to true; any other project
                        // measure unit leaves it false.
                        NavData.IsImperial = (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey);

                        // The invariant culture keeps dots inside the JavaScript call. For
                        // example, 46.5 stays 46.5; written as 46,5 it would turn into two
                        // separate arguments.
                        string sJScmd = String.Format(CultureInfo.InvariantCulture, "addStraightNavigation({0},{1}, {2}, {3})",
                                                       CurrentLocation.LatitudeDegree,
                                                       CurrentLocation.LongitudeDegree,
                                                       MyFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD,
                                                       MyFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD
                                                     );


                        // When m_JS is null the command goes to s_NoMap instead, so the call can
                        // always be awaited without a null check.
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand(sJScmd);

                        // The mode stays on until CloseDistanceToFeatureMode clears it and removes
                        // the navigation line from the map.
                        DistanceToFeatureMode = true;

                    }
                    break;

                // Viewing, editing and retaking a position all go through StartFeatureEdition. The
                // action that led there remains in lastSelectedFeatureAction.
                case FeatureAction.VIEW_FEATURE:
                case FeatureAction.EDIT_FEATURE:
                case FeatureAction.RETAKE_POSITION:
                    StartFeatureEdition();
                    break;

                case FeatureAction.ZOOMTO_FEATURE:
                    if (MyFeature != null)
                    {
                        string quotedFeatureId;
                        // The GUID is wrapped in double quotes so the command holds a one-element
                        // JavaScript array of strings, as in fitMapToFeatures(["abc"]).
                        quotedFeatureId = "\"" + MyFeature.FeatureGUID + "\"";

                        string sJScmd = "fitMapToFeatures([" + quotedFeatureId + "])";
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand(sJScmd);
                    }
                    break;

                case FeatureAction.SHARE_FEATURE:
                    {
                        // Location and attributes are both deserialized before the HTML is built,
                        // so the shared page is created from the feature's geometry and values.
                        MyFeature.DeserializeLocation();
                        MyFeature.DeserializeAttributes(false, -1);
                        string featureToShare = HtmlFormatHelper.CreateHtmlForFeatureToShare(
                            MyFeature,
                            Manager.MySelectedProject.ProjectParameters.Presentation,
                            Manager.MySelectedProject.GeoidManager,
                            htmlTemplate,
                            Manager.ClientGUID,
                            webMng.WSUrl
                        );

                        // The HTML is written to a temporary file because ShareFileRequest shares
                        // a file path, not a text string.
                        IFile tempFile = await FileMngr.CreateTemporalFile("FeatureToShare.html");

                        // The nested using blocks dispose the writer and then the stream before
                        // sharing starts, so the written content is flushed to the file first.
                        using (var tempFileStream = await tempFile.OpenAsync(OpenFileAccess.Write))
                        {
                            using (var streamWriter = new System.IO.StreamWriter(tempFileStream))
                            {
                                await streamWriter.WriteLineAsync(featureToShare);
                            }
                        }

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            await Task.Delay(500);
                        }

                        // BeginInvokeOnMainThread queues the async lambda and does not wait for
                        // it. This method therefore returns before the share sheet closes, and an
                        // exception from RequestAsync does not reach its caller.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // The share sheet uses the feature class name as its title.
                            var request = new ShareFileRequest
                            {
                                Title = MyFeature.FeatureClass.Name,
                                File = new ShareFile(tempFile.Path)
                            };
                            
                            await Xamarin.Essentials.Share.RequestAsync(request);
                            

                        });

                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Removes MyFeature from the lists, the map and the tag collection first. It then writes a
        /// Delete history entry together with the current session. The feature row is deleted from
        /// the database only if that write and its read-back check both succeed; otherwise the row
        /// stays stored while the feature no longer appears on screen.
        /// </summary>
        private async Task DeleteSelectedItem()
        {
            if (MyFeature != null)
            {
                // The list removals and HasFeatures are updated under the same lock that filtering
                // and selection use, so HasFeatures always matches the list count at that moment.
                lock (m_FeatureListLock)
                {
                    CurrentFeatureList.Remove(SelectedFeatureInList);
                    SearchResultFeatureList.Remove(SelectedFeatureInList);
                    HasFeatures = CurrentFeatureList.Count > 0;
                }
                // Passing "none" only clears the list selection. MyFeature keeps pointing at the
                // deleted feature, which the rest of this method relies on.
                ChangeSelection("none");

                await (m_JS ?? s_NoMap).EvalJavaScriptCommand(String.Format("deleteFeature(\"{0}\")", MyFeature.FeatureGUID));

                // Device UTC time is shifted by UtcTimeOffsetGPSAndDevice, so the deletion is
                // stamped on the same time base as GNSS positions.
                DateTime deleteUtcTimeStamp = DateTime.UtcNow + Manager.UtcTimeOffsetGPSAndDevice;

                // The session end time is updated first. Then the current session's GUID, or null
                // when there is no session, is copied onto the feature before its history entry is
                // created.
                Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.UpdateEndTime);
                MyFeature.LastSessionGUID = Manager.MySelectedProject.CurrentSession?.SessionGUID;
                Manager.MySelectedProject.TagCollection.Remove(MyFeature);

                // insert history item and then remove feature 
                // make sure that if something goes wrong we do not lose the feature

                HistoryItem historyEntry = MyFeature.CreateHistoryEntry(HistoryActions.Delete, null, deleteUtcTimeStamp);
                // The history entry is added to the in-memory list before the database write. The
                // session is flagged HasData and passed to the same call, so the session is
                // written with the entry.
                Manager.MySelectedProject.HistoryList.Add(historyEntry);
                if (Manager.MySelectedProject.CurrentSession != null) Manager.MySelectedProject.CurrentSession.HasData = true;
                bool bSuccess = await Manager.MySelectedProject.InsertOrReplaceEntryToDBAsync(featureToInsert: null, historyToInsert: historyEntry, sessionToInsert: Manager.MySelectedProject.CurrentSession);
                if (bSuccess)
                {
                    // verify that everything has been saved into the DB:
                    bSuccess = await Manager.MySelectedProject.VerifyInsertionToDBAsync(featureToTest: null, historyToTest: historyEntry, sessionToTest: Manager.MySelectedProject.CurrentSession);
                }
                // bSuccess is false here if either the insert or the verification failed. In both
                // cases the feature row is not deleted.
                if (bSuccess)
                {
                    // if feature info is successfully stored in history table, then delete feature+metadata  
                    await Manager.MySelectedProject.DeleteEntryFromDBAsync(featureToDelete: MyFeature);
                }

                // Listeners on FeatureChangedId get the deleted feature's GUID, whether or not the
                // database delete took place.
                MessagingCenter.Send<CollectViewModel, string>(this, "FeatureChangedId", MyFeature.FeatureGUID);

            }
        }


        /// <summary>
        /// Makes the feature with the given GUID both SelectedFeatureInList and MyFeature. A
        /// selection with a different GUID is cleared first. "none" or an empty string only clears
        /// it. An unknown GUID leaves the selection cleared and MyFeature unchanged. For example,
        /// with A selected, ChangeSelection(B) sets the selection to null and then to B if B is in
        /// CurrentFeatureList.
        /// </summary>
        public void ChangeSelection(string FeatureGUID)
        {
            if (SelectedFeatureInList != null)
            {
                if (SelectedFeatureInList.FeatureGUID != FeatureGUID)
                {
                    SelectedFeatureInList = null;
                }
            }
            if (FeatureGUID == "none" || FeatureGUID == "" )
            {
                return;
            }
            lock (m_FeatureListLock)
            {
                FeatureItem search = CurrentFeatureList.FirstOrDefault(x => x.FeatureGUID == FeatureGUID);
                if (search != null)
                {
                    SelectedFeatureInList = search;
                    MyFeature = search;
                }
            }
        }

        // Keep this method synchronous and call it on background thread to avoid blocking UI thread
        // filtering search bar, user has tapped enter, apply filter criteria 
        private void ApplyFilteredFeatures()
        {

            // FilterStatus is read from the project's current filter. filteredFeatures is expected
            // to already hold the features that match it.
            Utilities.FeatureFilterParameters features_filter = Manager.MySelectedProject.FeatureFilter;

            FilterStatus = features_filter.GetMessage();
            lock (m_FeatureListLock)
            {
                // The results are rebuilt from filteredFeatures on every call, so earlier results
                // never build up.
                if (SearchResultFeatureList.Count > 0)
                {
                    SearchResultFeatureList.Clear();
                }
                SearchResultFeatureList.AddRange(new ObservableCollection<FeatureItem>(filteredFeatures));
                // Features whose FeatureClassID is in m_HiddenFormIds are dropped. ToList copies
                // the matches first, so SearchResultFeatureList is not changed while it is being
                // enumerated.
                if (m_HiddenFormIds.Count > 0)
                {
                    SearchResultFeatureList.RemoveRange(
                        SearchResultFeatureList.Where(x => m_HiddenFormIds.Contains(x.FeatureClassID)).ToList()
                    );
                }
                // With 3 matches the label is Collect_FeatureList_FindResult formatted with 3.
                // With none, it is the no-result text.
                SearchResultsLabel = SearchResultFeatureList.Count == 0 ?
                    Language.Collect_FeatureList_FindNoResult : string.Format(Language.Collect_FeatureList_FindResult, SearchResultFeatureList.Count);

                // The remaining GUIDs are serialized as a JSON array such as ["a","b"], which the
                // map's filterFeatures accepts as a JavaScript literal.
                JArray GUIDList = new JArray(SearchResultFeatureList.Select(x => x.FeatureGUID));
                GUIDList.ToString();
                // The command is not awaited, which would not compile inside a lock. m_JS?. skips
                // the map update when there is no map.
                m_JS?.EvalJavaScriptCommand(String.Format("filterFeatures({0})", GUIDList.ToString()));
            }
            // ResetFilter is the only shown code that sets this flag back to false.
            FeaturesAreFiltered = true;
        }


        // called when the search bar is empty, reset filter, show all features 
        private void ResetFilter()
        {
            Utilities.FeatureFilterParameters features_filter = Manager.MySelectedProject.FeatureFilter;

            // The filter is reset before its message is read, so FilterStatus describes the
            // unfiltered state.
            features_filter.Reset();

            FilterStatus = features_filter.GetMessage();


            filteredFeatures.Clear();
            FeaturesAreFiltered = false;

            lock (m_FeatureListLock)
            {
                // The label is emptied rather than set to the no-result text, so an empty search
                // shows no result label at all.
                SearchResultFeatureList.Clear();
                SearchResultsLabel = "";
            }

            m_JS?.EvalJavaScriptCommand("resetFilterFeatures()");
        }





        /// <summary>
        /// The button acts as a toggle. A tap while a GNSS point capture is running ends it through
        /// CancelOrKeepGeometry and starts nothing new. Any other running capture is ended the same
        /// way, and then a new averaged point starts.
        /// </summary>
        private async Task StartNewGNSSPoint()
        {
            // The tap is ignored while this button's previous tap is still being handled, or while
            // a cancel-or-keep prompt is in progress.
            if (m_UserTappedCollectGNSSManual || m_UserTappedCancelOrKeepPoint)
            {
                return;
            }

            m_UserTappedCollectGNSSManual = true;
            // The map's measuring tool is stopped so it does not compete with collecting.
            m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
            try
            {
                //If not in collect mode the button do not collect a point 
                if (IsInCollectMode )
                {
                    if (CollectingStatusCurrentFeature.IsCollectingGeometry)
                    {
                        if (CollectingStatusCurrentFeature.IsCollectingGNSSPoint)
                        {
                            await CancelOrKeepGeometry();
                            return;
                        }
                        else
                        {
                            await CancelOrKeepGeometry();
                        }
                        
                    }
                    // Averaging restarts from zero. GNSSLocationWithAlarm is cleared so a later
                    // CancelOrKeepGeometry cannot offer an alarmed position from an earlier
                    // capture.
                    AvgPosition.Reset();
                    CollectingStatusCurrentFeature.Action = CollectActionEnum.COLLECTING_NEW;
                    CollectingStatusCurrentFeature.CollectProgress = 0;
                    GNSSLocationWithAlarm = null;
                    InitializeAntennaMetadata();
                }
            }
            catch
            { }
            finally
            {
                // Any exception above is discarded. The flag is cleared 500 ms after the work
                // ends, so taps arriving in that window are ignored.
                await Task.Delay(500);
                m_UserTappedCollectGNSSManual = false;
            }
        }

        /// <summary>
        /// Follows the same toggle pattern as StartNewGNSSPoint, but for continuous capture. A tap
        /// during continuous capture only ends it; any other running capture is ended before
        /// StartGNSSAutoCapture begins.
        /// </summary>
        private async Task StartGNSSAutoCaptureClicked()
        {
            if (m_UserTappedCollectGNSSAuto || m_UserTappedCancelOrKeepPoint)
            {
                return;
            }
            m_UserTappedCollectGNSSAuto = true;
            m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
            try
            {
                if (IsInCollectMode)
                {
                    if (CollectingStatusCurrentFeature.IsCollectingGeometry)
                    {
                        if (CollectingStatusCurrentFeature.IsCollectingGNSSContinuous)
                        {
                            await CancelOrKeepGeometry();
                            return;
                        }
                        else
                        {
                            await CancelOrKeepGeometry();
                        }

                    }
                    StartGNSSAutoCapture();
                }
            }
            catch { }
            finally
            {
                await Task.Delay(500);
                m_UserTappedCollectGNSSAuto = false;
            }
        }

        /// <summary>
        /// Switches to continuous capture without any tap guard, and only in collect mode.
        /// PreviousGNSSLocation is cleared so no position from an earlier run carries into the new
        /// one.
        /// </summary>
        private void StartGNSSAutoCapture()
        {
            if (IsInCollectMode)
            {
                m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
                CollectingStatusCurrentFeature.Action = CollectActionEnum.COLLECTING_CONTINUOUS;
                PreviousGNSSLocation = null;
                CollectingStatusCurrentFeature.CollectProgress = 0;
                InitializeAntennaMetadata();
            }
            
        }

        /// <summary>
        /// Toggles waiting for a map tap that places a vertex. Unlike the GNSS handlers, it ends a
        /// running capture through CancelGeometryCollect, with no keep prompt. In geometry edit
        /// mode it calls MovePoint instead of waiting for a tap.
        /// </summary>
        private void StartWaitingForMapTap()
        {
            if (m_UserTappedCollectTapMap)
            {
                return;
            }
            m_UserTappedCollectTapMap = true;
            m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
            try
            {
                if (IsInCollectMode)
                {
                    if (CollectingStatusCurrentFeature.IsCollectingGeometry)
                    {
                        if (CollectingStatusCurrentFeature.IsWaitingForTap)
                        {
                            CancelGeometryCollect();
                            return;
                        }
                        else
                        {
                            CancelGeometryCollect();
                        }
                    }

                    // Subscribers to ScrollDownToShowMap are notified before the tap wait or move
                    // starts.
                    MessagingCenter.Send<CollectViewModel>(this, "ScrollDownToShowMap");

                    CollectingStatusCurrentFeature.CollectProgress = 0;
                    if (CollectingStatusCurrentFeature.EditGeometryMode)
                    {
                        MovePoint();
                    }
                    else
                    {
                        CollectingStatusCurrentFeature.Action = CollectActionEnum.WAITING_FOR_TAP;
                    }
                    
                }
            }
            catch
            { }
            finally
            {
                // The method is synchronous, so the 500 ms flag reset runs on a background task.
                // The method returns at once with the flag still set.
                Task.Run(async () => {
                    await Task.Delay(500);
                    m_UserTappedCollectTapMap = false;
                });
            }
        }

        /// <summary>
        /// Deletes the current vertex only when CurrentVertexIndex is a valid index. With 3
        /// vertices only 0 to 2 pass, and -1 (no current vertex) does nothing.
        /// </summary>
        private void DeletePoint()
        {
            m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
            if (IsInCollectMode && CollectingStatusCurrentFeature.CurrentVertexIndex >= 0 && CollectingStatusCurrentFeature.CurrentVertexIndex < CurrentFeature.LocationObject.Locations.Count)
            {
                EditPointInFeature(CollectingEditAction.collectingDeletePoint, null);
            }
        }

        /// <summary>
        /// Mirrors StartNewGNSSPoint but sets COLLECTING_REPLACE. When CancelOrKeepGeometry keeps
        /// an incomplete result, it then replaces the current vertex instead of adding one.
        /// </summary>
        private async Task RecaptureGNSSPoint()
        {
            if (m_UserTappedRecollectGNSSManual || m_UserTappedCancelOrKeepPoint)
            {
                return;
            }

            m_UserTappedRecollectGNSSManual = true;
            m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
            try
            {
                //If not in collect mode the button do not collect a point 
                if (IsInCollectMode)
                {
                    if (CollectingStatusCurrentFeature.IsCollectingGeometry)
                    {
                        if (CollectingStatusCurrentFeature.IsCollectingGNSSPoint)
                        {
                            await CancelOrKeepGeometry();
                            return;
                        }
                        else
                        {
                            await CancelOrKeepGeometry();
                        }

                    }
                    AvgPosition.Reset();
                    CollectingStatusCurrentFeature.Action = CollectActionEnum.COLLECTING_REPLACE;
                    GNSSLocationWithAlarm = null;
                    CollectingStatusCurrentFeature.CollectProgress = 0;
                    InitializeAntennaMetadata();
                }
            }
            catch
            { }
            finally
            {
                await Task.Delay(500);
                m_UserTappedRecollectGNSSManual = false;
            }
        }

        /// <summary>
        /// Enters MOVING and asks the map to make the current feature's vertices draggable,
        /// identified by its GUID. Its flag is separate from m_UserTappedCollectTapMap, so
        /// StartWaitingForMapTap can call it while its own guard is still set.
        /// </summary>
        private void MovePoint()
        {
            if (m_UserTappedMoveTapMap)
            {
                return;
            }
            m_UserTappedMoveTapMap = true;
            m_JS?.EvalJavaScriptCommand("stopMeasuringTool()");
            try
            {
                if (IsInCollectMode)
                {
                    CollectingStatusCurrentFeature.Action = CollectActionEnum.MOVING;
                    string sJScmd = String.Format("setVertexDraggableProperty(true,\"{0}\")", CurrentFeature.FeatureGUID);
                    m_JS?.EvalJavaScriptCommand(sJScmd);
                }
            }
            catch
            { }
            finally
            {
                Task.Run(async () => {
                    await Task.Delay(500);
                    m_UserTappedMoveTapMap = false;
                });
            }
        }

        /// <summary>
        /// Stops the capture and derives CollectedStatus from the vertices already stored; no
        /// vertex is removed. A line needs at least 2 vertices and a polygon at least 3, so a
        /// polygon with 2 vertices goes back to NOT_COLLECTED.
        /// </summary>
        public void CancelGeometryCollect()
        {
            if (IsInCollectMode)
            {
                // An empty location list means NOT_COLLECTED for every geometry type.
                if (CurrentFeature.LocationObject.Locations.Count == 0)
                {
                    CollectingStatusCurrentFeature.CollectedStatus = CollectStatusEnum.NOT_COLLECTED;
                }
                else if (FeatureGeometryType == GeometryType.Point)
                {
                    CollectingStatusCurrentFeature.CollectedStatus = CollectStatusEnum.COLLECTED_POINT;
                }
                else if (FeatureGeometryType == GeometryType.Line)
                {
                    CollectingStatusCurrentFeature.CollectedStatus = CurrentFeature.LocationObject.Locations.Count > 1 ? CollectStatusEnum.COLLECTED_LINE : CollectStatusEnum.NOT_COLLECTED;
                }
                else if (FeatureGeometryType == GeometryType.Polygon)
                {
                    CollectingStatusCurrentFeature.CollectedStatus = CurrentFeature.LocationObject.Locations.Count > 2 ? CollectStatusEnum.COLLECTED_POLY : CollectStatusEnum.NOT_COLLECTED;
                }
                // Action becomes NONE even when the geometry type matched no branch; in that case
                // CollectedStatus is left unchanged.
                CollectingStatusCurrentFeature.Action = CollectActionEnum.NONE;
            }
        }

        /// <summary>
        /// Ends the current capture. For averaged or alarmed single-position captures, it asks
        /// whether to keep what was gathered. It returns true only when the user chose to keep an
        /// incomplete capture, and every other path returns false. featureSaveSelected removes the
        /// Discard choice and, in the final branch, shows the incomplete-feature notice.
        /// </summary>
        public async Task<bool> CancelOrKeepGeometry(bool featureSaveSelected = false)
        {

            // Continuous capture has nothing to confirm, so it is cancelled and the method returns
            // false.
            if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_CONTINUOUS)
            {
                CancelGeometryCollect();
            }
            else if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_NEW || CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_REPLACE)
            {
                // some alarm during avg->use it 
                bool thresholdForAvgPositionIsMet = UseValidObsForPosition ? AvgPosition.GetNumberOfPositions(true) == NbValidObsForPosition : AvgPosition.GetTotalDuration() >= CaptureDuration;
                // The threshold above depends on the mode. When counting valid observations, the
                // valid count must equal NbValidObsForPosition, so 8 of 10 is not met. Otherwise
                // the total duration must reach CaptureDuration.
                string sAlarmMsg = Language.Collecting_GeometryStatus_IncompleteWarning;
                List<string> actionList = new List<string>
                {
                    Language.Collecting_GeometryStatus_KeepIncomplete
                };
                // Discard is offered only when the call does not come from saving the feature.
                if (!featureSaveSelected)
                {
                    actionList.Add(Language.Collecting_GeometryStatus_Discard);
                }
                // A quality alarm adds a details option. The message then names the alarm kind:
                // invalid observations when valid ones are counted, otherwise a quality alarm.
                if (HasQualityAlarm)
                {
                    actionList.Add(Language.Collecting_GeometryStatus_ShowDetails);
                    if(UseValidObsForPosition)
                    {
                        sAlarmMsg = Language.Collecting_GeometryStatus_InvalidAlarm;
                    }
                    else
                    {
                        sAlarmMsg = Language.Collecting_GeometryStatus_QualityAlarm;
                    }
                    
                }
                

                // This branch runs when the form asks for point averaging and at least one
                // position was averaged. When the average is already complete, nothing happens and
                // false is returned at the end.
                if (CurrentFeature.FeatureClass.RecordingParameters.PointAverage && AvgPosition.GetNumberOfPositions() > 0)
                {
                    if (!thresholdForAvgPositionIsMet)
                    {
                        bool keepIncomplete = false;
                        // actionList always holds KeepIncomplete. More than one entry means
                        // Discard or ShowDetails was added, so an action sheet is shown; otherwise
                        // a save-or-cancel alert decides.
                        if (actionList.Count > 1)
                        {
                            var resultAction = await m_ActionSheet.DisplayActions(
                                sAlarmMsg, Language.Alert_GenericCancel, null, actionList.ToArray()
                            );
                            // Discard cancels a running point capture. If Action has become NONE
                            // in the meantime, the current vertex is deleted instead.
                            if (resultAction == Language.Collecting_GeometryStatus_Discard)
                            {
                                
                                if (CollectingStatusCurrentFeature.IsCollectingGNSSPoint)
                                {
                                    CancelGeometryCollect();
                                }
                                else if (CollectingStatusCurrentFeature.Action == CollectActionEnum.NONE)
                                {
                                    DeletePoint();
                                }
                                CurrentFeature.UpdateMetadataAttributeValues();
                            }
                            else if (resultAction == Language.Collecting_GeometryStatus_ShowDetails)
                            {
                                // Showing details leaves keepIncomplete false, so the method ends
                                // by returning false.
                                await m_Navigator.NavigateTo("GNSSStatus");
                            }
                            else if (resultAction == Language.Collecting_GeometryStatus_KeepIncomplete)
                            {
                                keepIncomplete = true;
                            }
                        }
                        else 
                        {
                            keepIncomplete = await m_AlertMessage.DisplayAlertMessage(sAlarmMsg, "", Language.Collecting_GeometryStatus_SaveIncomplete, Language.Alert_GenericCancel);
                        }
                        if (keepIncomplete)
                        {
                            // re-check in case enough points collected in the mean time
                            thresholdForAvgPositionIsMet = UseValidObsForPosition ? AvgPosition.GetNumberOfPositions(true) == NbValidObsForPosition : AvgPosition.GetTotalDuration() >= CaptureDuration;
                            // If the threshold is met on this second check, no vertex is added
                            // here, but true is still returned.
                            if (!thresholdForAvgPositionIsMet)
                            {
                                // "incomplete" so use all retrieved positions 
                                LocationItem loc = GetCompletedLocation(AvgPosition, false);

                                // If only two vertices in the locationItem the segment is invalid for lines or polygon 
                                if (CollectingStatusCurrentFeature.IsLineOrPolygon)
                                {
                                    loc.PackVertices();
                                }

                                // Add the final point to polyline
                                CollectingStatusCurrentFeature.CollectProgress = 1;

                                // COLLECTING_NEW appends the location as a new vertex.
                                // COLLECTING_REPLACE, set by RecaptureGNSSPoint, replaces the
                                // current vertex.
                                if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_NEW)
                                {

                                    EditPointInFeature(CollectingEditAction.collectingAddPoint, loc);
                                }
                                else
                                {
                                    EditPointInFeature(CollectingEditAction.collectingReplacePoint, loc);
                                }

                            }
                            return true; // tell caller to only resume collect mode if return true
                        }
                    }
                }
                else if (GNSSLocationWithAlarm != null)
                {
                    // Without averaging data, a stored alarmed position leads to this prompt. The
                    // sheet is shown even when KeepIncomplete is its only option.
                    var resultAction = await m_ActionSheet.DisplayActions(
                        sAlarmMsg, Language.Alert_GenericCancel, null, actionList.ToArray()
                    );
                    if (resultAction == Language.Collecting_GeometryStatus_Discard)
                    {
                        CancelGeometryCollect();
                    }
                    else if (resultAction == Language.Collecting_GeometryStatus_ShowDetails)
                    {
                        await m_Navigator.NavigateTo("GNSSStatus");
                    }
                    else if (resultAction == Language.Collecting_GeometryStatus_KeepIncomplete)
                    {
                        if (thresholdForAvgPositionIsMet) // already complete ...
                        {
                            return false;
                        }
                        // "incomplete" so use GNSS location with alarm (GNSSLocationWithAlarm)
                        // Add the final point to polyline
                        CollectingStatusCurrentFeature.CollectProgress = 1;
                        if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_NEW)
                        {
                            EditPointInFeature(CollectingEditAction.collectingAddPoint, GNSSLocationWithAlarm);
                        }
                        else
                        {
                            EditPointInFeature(CollectingEditAction.collectingReplacePoint, GNSSLocationWithAlarm);
                        }
                        // A feature with no creation time takes the timestamp of its first vertex,
                        // and its creation-time metadata is refreshed to match.
                        if (CurrentFeature.CreatedUtcDateTime == "" && CurrentFeature.LocationObject.Locations.Count > 0)
                        {
                            CurrentFeature.CreatedUtcDateTime = CurrentFeature.LocationObject.Locations[0].TimeStamp;
                            CurrentFeature.UpdateCreatedTimeMetadata();
                        }
                        return true; // tell caller to only resume collect mode if return true
                    }
                    
                }
                else
                {
                    // With neither averaging data nor an alarmed position there is nothing to
                    // keep, so the capture is cancelled. During a save, the user is also told the
                    // feature is incomplete.
                    CancelGeometryCollect();
                    if(featureSaveSelected)
                    { 
                        await m_AlertMessage.DisplayAlertMessage("", Language.Collecting_IncompleteFeature_Message, Language.Alert_GenericOK, null);
                    }
                }
                

            }

            return false;
        }

        /// <summary>
        /// Leads the user to enable location. It first asks for LocationAlways permission when it
        /// is not granted. On UWP, it then offers the settings page only when location services are
        /// off. Elsewhere, it offers settings when location is off, permission is still missing, or
        /// permission was just requested on iOS. As an async void method, its exceptions are caught
        /// here rather than passed on.
        /// </summary>
        private async void NoGNSSTapped()
        {
            try
            {
                PermissionStatus locationStatus = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                bool permissionsRequested = false;
                // An explanatory alert is shown before the system permission request appears.
                if (locationStatus != PermissionStatus.Granted)
                {
                    await m_AlertMessage.DisplayAlertMessage(Language.Alert_BackgroundLocation_Title, Language.Alert_BackgroundLocation, Language.Alert_GenericOK, null);
                    locationStatus = await Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationAlways>();
                    permissionsRequested = true;
                }

                // On UWP the permission result is not checked; only IsLocationEnabledAsync decides
                // whether settings are offered.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    if (!await DependencyService.Get<IDeviceSettings>().IsLocationEnabledAsync())
                    {
                        if (await m_AlertMessage.DisplayAlertMessage(Language.Alert_Location_Needed, Language.Alert_Location_GoToSettings, Language.Alert_LocationSettings, Language.Alert_GenericCancel))
                        {
                            DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
                        }
                    }
                }
                else if (!DependencyService.Get<IDeviceSettings>().IsLocationEnabled() ||
                    locationStatus != PermissionStatus.Granted ||
                    (permissionsRequested && Device.RuntimePlatform == Device.iOS))
                {
                    // After a fresh request on iOS, the settings prompt appears even if permission
                    // was granted, because permissionsRequested alone satisfies the condition.
                    string locationParam = Device.RuntimePlatform == Device.iOS ? Language.Alert_Location_GoToSettings_iOS : Language.Alert_Location_GoToSettings;
                    if (await m_AlertMessage.DisplayAlertMessage(Language.Alert_Location_Needed, locationParam, Language.Alert_LocationSettings, Language.Alert_GenericCancel))
                    {
                        DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
                    }
                }
            }
            catch (Exception)
            {
                // Permissions not available for this plateform (Simulator OrientationSensors permission for iOS -> Doesn't exist)
                // Do not prompt the user to go to the settings
            }
        }

        /// <summary>
        /// Ends the straight-line navigation started by the distance action: the mode flag is
        /// cleared and the map removes the line.
        /// </summary>
        private void CloseDistanceToFeatureMode()
        {
            DistanceToFeatureMode = false;
            m_JS?.EvalJavaScriptCommand("removeStraightNavigation()");
        }

        
        #endregion

    }
}
