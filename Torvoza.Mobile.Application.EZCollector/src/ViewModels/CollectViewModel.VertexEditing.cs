/*
 * Implements vertex editing for the feature being collected: coordinate and offset popups,
 * stepping through vertices, inserting, replacing and deleting vertices, a per-feature datum
 * shift, and the geometry status label. The popups build a LocationItem and pass it to
 * EditPointInFeature, or change the offset of the selected vertex. EditPointInFeature runs
 * CheckDatumShift first, then changes the Locations list under m_VertexEditLock and sends
 * JavaScript commands through m_JS to the map. It also updates the slider properties, the
 * collected status and the vertex count, and starts a background backup. All these methods share
 * CollectingStatusCurrentFeature.CurrentVertexIndex, VertexSliderValue and NbVerticesCurrent,
 * which UpdateGeometryStatusLabel reads to build its text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Geodesy;
using Torvoza.Common.Location;
using Torvoza.Common.RefSys;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Views.Collect;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    /// <summary>
    /// Collect View Model Class
    /// </summary>
    internal partial class CollectViewModel : ViewModelBase
    {
        #region Methods
        
        /// <summary>
        /// Shows the coordinates input popup and places the current vertex
        /// at the entered position
        /// </summary>
        private async void ShowCoordinateInputPopup()
        {
            // Zero is the popup's starting point when the feature has no vertex yet; otherwise it
            // starts at the latest position of vertex 0, not of the selected vertex.
            double initLat = 0;
            double initLon = 0;

            if (CurrentFeature.LocationObject.Locations.Count > 0)
            {
                initLat = CurrentFeature.LocationObject.Locations[0].Position.Latest.LatitudeDD;
                initLon = CurrentFeature.LocationObject.Locations[0].Position.Latest.LongitudeDD;
            }
            
            // The popup's result is checked below; a null result or one that is not a LatLonHItem
            // is treated as cancelled and changes nothing.
            var result = await Xamarin.Forms.Application.Current.MainPage.Navigation.ShowPopupAsync(new CoordinatesInputPopup(initLat, initLon));
            if (result != null)
            {
                var coordinatesInput = result as LatLonHItem;
                if (coordinatesInput != null)
                {
                    // Device UTC time plus the manager's GPS/device offset; this one value stamps
                    // the location and, for a new feature, its creation time below.
                    var now = DateTime.UtcNow + Manager.UtcTimeOffsetGPSAndDevice;
                    // CreateLocation takes longitude before latitude; the height is fixed at 0.0
                    // and the source is marked as User.
                    var location = LocationItem.CreateLocation(LocationSource.User, coordinatesInput.LongitudeDegree,
                            coordinatesInput.LatitudeDegree, 0.0);
                    location.TimeStampAsDateTime = now;
                    location.SessionGUID = Manager.MySelectedProject.CurrentSession.SessionGUID;
                    location.Duration = 0;
                    _ = location.Valid;

                    // With no vertices the point is added; otherwise it replaces the vertex at
                    // CurrentVertexIndex, and the replace branch of EditPointInFeature does
                    // nothing if that index is out of range.
                    if (CurrentFeature.LocationObject.Locations.Count == 0)
                    {
                        EditPointInFeature(CollectingEditAction.collectingAddPoint, location);
                    }
                    else
                    {
                        EditPointInFeature(CollectingEditAction.collectingReplacePoint, location);
                    }

                    // start this feature creation time only after first point is added
                    if (CurrentFeature.IsBeingCreated && CurrentFeature.LocationObject.Locations.Count == 1)
                    {
                        // Runs only when this popup supplied the first vertex of a feature still
                        // being created, so the creation time is the time of that first point.
                        CurrentFeature.CreatedUtcDateTime = now.ToString("yyyy-MM-dd HH:mm:ss");
                        CurrentFeature.UpdateCreatedTimeMetadata();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the xy offset from user position input popup and performs vertex offset
        /// </summary>
        private async void ShowOffsetInputPopup()
        {
            // The popup gets the current offset and the CanChangeOffset flag, which
            // EditPointInFeature sets to true only when the last edit came from a GNSS-sourced
            // location.
            var result = await Xamarin.Forms.Application.Current.MainPage.Navigation.ShowPopupAsync(
                new OffsetInputPopup(CollectingStatusCurrentFeature.Offset, CollectingStatusCurrentFeature.CanChangeOffset));
            if (result != null)
            {
                var offset = result as LocationOffset;
                if (offset != null)
                {
                    // An empty offset clears the stored offset to null; the ?? 0 fallbacks below
                    // then give distance 0 and bearing 0, so the marker is drawn back at the
                    // vertex's own position.
                    CollectingStatusCurrentFeature.Offset = offset.Empty ? null : offset;
                    int currentVertexIndex = CollectingStatusCurrentFeature.CurrentVertexIndex;

                    // A selected index of -1 or one past the end leaves the stored offset changed
                    // but moves no vertex.
                    if (currentVertexIndex < CurrentFeature.LocationObject.Locations.Count && currentVertexIndex >= 0)
                    {
                        // The vertex's own coordinates are not changed: the offset is applied only
                        // to the displayed position, and the Offset object is attached to the
                        // vertex's Position.
                        var position = CurrentFeature.LocationObject.Locations[currentVertexIndex].Position.Latest;

                        // The first two elements of the result go into the slots that the other
                        // movePointInFeature calls fill with latitude then longitude.
                        var offsetPos = GeodesyHelper.GetPositionWithOffset(position.LatitudeDD, position.LongitudeDD, 
                            position.EllipsoidHeightM, CollectingStatusCurrentFeature.Offset?.Distance ?? 0, 
                            CollectingStatusCurrentFeature.Offset?.BearingTrueNorthDD ?? 0);

                        CurrentFeature.LocationObject.Locations[currentVertexIndex].Position.Offset = CollectingStatusCurrentFeature.Offset;
                        CurrentFeature.UpdateMetadataAttributeValues();

                        // InvariantCulture keeps '.' as the decimal separator, so the numbers form
                        // a valid JavaScript array literal even on devices whose locale uses a
                        // comma.
                        m_JS?.EvalJavaScriptCommand(string.Format(CultureInfo.InvariantCulture, "movePointInFeature([{0}, {1}],\"{2}\",{3},\"{4}\")", offsetPos[0],
                            offsetPos[1], CurrentFeature.FeatureGUID, currentVertexIndex,
                            HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, currentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager)), false);
                    }
                }
            }
        }

        /// <summary>
        /// Move to previous vertex, if it exists. Update UI and JS webview
        /// </summary>
        private void MoveVertexMinus()
        {
            // Requires an index of at least 1 that is still inside the list; at vertex 0, or with
            // an index left beyond the list, nothing happens.
            if (IsInCollectMode && CollectingStatusCurrentFeature.CurrentVertexIndex > 0 &&
                    CurrentFeature.LocationObject.Locations.Count > CollectingStatusCurrentFeature.CurrentVertexIndex)
            {
                CollectingStatusCurrentFeature.CurrentVertexIndex--;
                
                // The boolean is written as lowercase text because C# would format it as
                // "True"/"False", which JavaScript does not read as a boolean; the other values
                // are integers and strings, so no culture is needed.
                m_JS?.EvalJavaScriptCommand(string.Format("setVertexMarker(\"{0}\",{1},{2},\"{3}\")", 
                   CurrentFeature.FeatureGUID, CollectingStatusCurrentFeature.CurrentVertexIndex,
                   CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false",
                   HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager)), false);

                // The slider is moved after the map so it follows the keyboard-style stepping.
                VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
            }
        }

        /// <summary>
        /// Move to next vertex, if it exists. Update UI and JS webview
        /// </summary>
        private void MoveVertexPlus()
        {
            // There is no lower-bound check: an index of -1 with a non-empty list steps to 0. With
            // an empty list, Count - 1 is -1 and the test never passes.
            if (IsInCollectMode && CollectingStatusCurrentFeature.CurrentVertexIndex < CurrentFeature.LocationObject.Locations.Count - 1)
            {
                CollectingStatusCurrentFeature.CurrentVertexIndex++;
                
                m_JS?.EvalJavaScriptCommand(string.Format("setVertexMarker(\"{0}\",{1},{2},\"{3}\")",
                    CurrentFeature.FeatureGUID, CollectingStatusCurrentFeature.CurrentVertexIndex,
                    CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false",
                    HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager)), false);

                VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
            }
        }

        /// <summary>
        /// Update currently selected vertex with vertex index slider position. Update UI and JS webview
        /// </summary>
        private void SliderValueChangedByDragging()
        {
                if (CollectingStatusCurrentFeature.CanShowVertexSlider)
                {
                    // The slider value is a double and is rounded to the nearest integer with
                    // Math.Round's default to-even rule, so 2.6 gives 3 and 2.5 gives 2.
                    var value = (int) Math.Round(VertexSliderValue);
                    // Values at or past the vertex count are ignored. A value of -1, which the
                    // slider allows when the feature has at most one vertex, passes this test and
                    // becomes the current index.
                    if (value < CurrentFeature.LocationObject.Locations.Count)
                    {
                        CollectingStatusCurrentFeature.CurrentVertexIndex = value;

                        if (CurrentFeature.LocationObject.Locations.Count > 0 &&
                              CollectingStatusCurrentFeature.CurrentVertexIndex < CurrentFeature.LocationObject.Locations.Count)
                        {
                            m_JS?.EvalJavaScriptCommand(
                                string.Format("setVertexMarker(\"{0}\",{1},{2},\"{3}\")",
                                    CurrentFeature.FeatureGUID,
                                    CollectingStatusCurrentFeature.CurrentVertexIndex,
                                    CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false",
                                    HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager)), false);
                        }
                    }

                    // The label is refreshed whenever the slider is visible, even when the dragged
                    // value was rejected.
                    UpdateGeometryStatusLabel();
                }
        }
        /// <summary>
        /// Sets currently selected vertex index. Update UI and JS webview
        /// </summary>
        public void SetVertexAtIndex(int index)
        {
            // Unlike the dragging handler, this public entry checks both bounds, so -1 or an index
            // past the end is ignored entirely.
            if (IsInCollectMode && index < CurrentFeature.LocationObject.Locations.Count && index >= 0)
            {
                CollectingStatusCurrentFeature.CurrentVertexIndex = index;

                m_JS?.EvalJavaScriptCommand(
                    string.Format("setVertexMarker(\"{0}\",{1},{2},\"{3}\")",
                        CurrentFeature.FeatureGUID,
                        CollectingStatusCurrentFeature.CurrentVertexIndex,
                        CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false",
                        HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager)), false);

                // The slider is written only when it differs, so a call that came from a slider
                // already at this index causes no further property change.
                if (VertexSliderValue != CollectingStatusCurrentFeature.CurrentVertexIndex)
                {
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
                }
            }
        }

        /// <summary>
        /// Edit specified point in Feature. INSERT after currently selected vertex, or at end of list if 
        /// no vertex is currently selected ; DELETE; or REPLACE the currently selected vertex. Update UI and JS webview
        /// </summary>
        /// <param name="editAction"></param>
        /// <param name="GNSSData"></param>
        private void EditPointInFeature(CollectingEditAction editAction, LocationItem GNSSData = null)
        {
            // Must run before the DatumShiftUtility is built: it may set DatumShiftLatLonH from
            // this very point, and the utility reads that field in its constructor. This way the
            // feature's first point is shifted with the same offset as later ones.
            CheckDatumShift(GNSSData);

            DatumShiftUtility datumShiftUtility = new DatumShiftUtility(GNSSData, CurrentFeature.LocationObject.DatumShiftLatLonH);
            // The shifted position is used only for the map commands; the list always stores the
            // unshifted GNSSData. Add and replace need it to be non-null, while delete does not
            // use it.
            PositionItem shiftedPosition = datumShiftUtility.GetShiftedPosition();

            // The lock serialises changes to the Locations list and the current index; the
            // datum-shift work above runs outside it.
            lock (m_VertexEditLock)
            {
                bool locationHasChanged = false;
                int currentVertexIndex = CollectingStatusCurrentFeature.CurrentVertexIndex;


                // A null GNSSData, as in delete, gives false. The offset is cleared on every edit,
                // so an offset chosen for one vertex is never carried to the next.
                CollectingStatusCurrentFeature.CanChangeOffset = GNSSData?.SourceIsGNSS ?? false;
                CollectingStatusCurrentFeature.Offset = null;

                if (editAction == CollectingEditAction.collectingAddPoint && GNSSData != null && shiftedPosition != null)
                {
                    // add new vertex
                    if (CurrentFeature.FeatureClass.Geometry == GeometryType.Point)
                    {
                        // A point feature keeps at most one location, so adding to it replaces its
                        // position.
                        CurrentFeature.LocationObject.Locations.Clear();
                    }

                    // Outside vertex edit mode the point is appended and becomes current. The map
                    // call passes undefined as the index, whereas the insert branch passes the
                    // vertex after which the point goes.
                    if (!CollectingStatusCurrentFeature.VertexEditMode)
                    {
                        CurrentFeature.LocationObject.Locations.Add(GNSSData);
                        CollectingStatusCurrentFeature.CurrentVertexIndex = CurrentFeature.LocationObject.Locations.Count - 1;

                        m_JS?.EvalJavaScriptCommand(
                            string.Format(CultureInfo.InvariantCulture, "addPointToFeature([{0}, {1}],\"{2}\",undefined,\"{3}\")",
                                shiftedPosition.LatitudeDD, shiftedPosition.LongitudeDD, CurrentFeature.FeatureGUID,
                                HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager))
                            , false);
                    }
                    else
                    {
                        // Clamps a stale index; for example, index 7 with 5 vertices becomes 4 and
                        // the point is inserted at 5, which appends it. With an empty list and
                        // index -1, the point goes in at 0.
                        if (currentVertexIndex > CurrentFeature.LocationObject.Locations.Count - 1)
                        {
                            currentVertexIndex = CurrentFeature.LocationObject.Locations.Count - 1;
                        }

                        // add new point to selected Vertex
                        CurrentFeature.LocationObject.Locations.Insert(currentVertexIndex + 1, GNSSData);
                        CollectingStatusCurrentFeature.CurrentVertexIndex = currentVertexIndex + 1;

                        // The map receives the vertex index the new point follows, not the new
                        // point's own index.
                        m_JS?.EvalJavaScriptCommand(
                            string.Format(CultureInfo.InvariantCulture, "addPointToFeature([{0}, {1}],\"{2}\",{3},\"{4}\")", shiftedPosition.LatitudeDD,
                                shiftedPosition.LongitudeDD, CurrentFeature.FeatureGUID, currentVertexIndex,
                                HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager))
                            , false);
                    }


                    // With 0 or 1 vertex the slider range is -1..0; with n > 1 vertices it is
                    // 0..n-1, so 4 vertices give 0..3.
                    VertexSliderMax = (CurrentFeature.LocationObject.Locations.Count) > 1 ? CurrentFeature.LocationObject.Locations.Count - 1 : 0;
                    VertexSliderMin = (CurrentFeature.LocationObject.Locations.Count) <= 1 ? -1 : 0;
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex; 

                    // Path length and area are recomputed after every change to the list.
                    CurrentFeature.LocationObject?.ComputePathLenghAndArea();

                    // A nested feature's point is also added to the main feature's geometry, after
                    // the main feature's current vertex, without popup HTML.
                    if (IsNestedFeature)
                    {
                        m_JS?.EvalJavaScriptCommand(
                            string.Format(CultureInfo.InvariantCulture, "addPointToFeature([{0}, {1}],\"{2}\",{3})", shiftedPosition.LatitudeDD,
                                shiftedPosition.LongitudeDD, MyFeature.FeatureGUID, CollectingStatusMainFeature.CurrentVertexIndex)
                            , false);
                    }

                    // Opens the vertex popup when the new current vertex is index 0, such as the
                    // first point of a feature.
                    if (CollectingStatusCurrentFeature.CurrentVertexIndex == 0)
                    {
                        m_JS?.EvalJavaScriptCommand("showVertexPopup()", false);
                    }
                    // Sets both the property and the local flag; the local flag decides below
                    // whether a backup is started.
                    locationHasChanged = LocationHasChanged = true;
                }
                else if (editAction == CollectingEditAction.collectingReplacePoint && currentVertexIndex < CurrentFeature.LocationObject.Locations.Count &&
                         currentVertexIndex > -1 && GNSSData != null && shiftedPosition != null)
                {
                    // Replace current Vertex with new point
                    CurrentFeature.LocationObject.Locations[currentVertexIndex] = GNSSData;

                    // The whole LocationItem is swapped in rather than its position being updated.
                    // This branch needs a valid index and non-null data, and otherwise falls
                    // through without change.
                    CurrentFeature.LocationObject?.ComputePathLenghAndArea();

                    m_JS?.EvalJavaScriptCommand(
                        string.Format(CultureInfo.InvariantCulture, "movePointInFeature([{0}, {1}],\"{2}\",{3},\"{4}\")", shiftedPosition.LatitudeDD,
                            shiftedPosition.LongitudeDD, CurrentFeature.FeatureGUID,currentVertexIndex,
                            HtmlFormatHelper.CreateHtmlPopupForLocation(CurrentFeature.LocationObject, currentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager))
                        , false);

                    // The add branch passes the main feature's current index, after which the
                    // nested point is placed; so replace, and delete below, address that point at
                    // CurrentVertexIndex + 1 in the main feature.
                    if (IsNestedFeature)
                    {
                        m_JS?.EvalJavaScriptCommand(
                            string.Format(CultureInfo.InvariantCulture, "movePointInFeature([{0}, {1}],\"{2}\",{3},\"{4}\")", shiftedPosition.LatitudeDD,
                                shiftedPosition.LongitudeDD, MyFeature.FeatureGUID,CollectingStatusMainFeature.CurrentVertexIndex + 1, string.Empty)
                            , false);
                    }

                    locationHasChanged = LocationHasChanged = true;
                }
                else if (editAction == CollectingEditAction.collectingDeletePoint && currentVertexIndex < CurrentFeature.LocationObject.Locations.Count &&
                         currentVertexIndex > -1)
                {
                    //delete point
                    CurrentFeature.LocationObject.Locations.RemoveAt(currentVertexIndex);

                    CurrentFeature.LocationObject?.ComputePathLenghAndArea();

                    // Only a string and an integer are formatted, so no culture is needed.
                    m_JS?.EvalJavaScriptCommand(string.Format("deletePointInFeature(\"{0}\",{1})", CurrentFeature.FeatureGUID, currentVertexIndex), false);

                    if (IsNestedFeature)
                    {
                        m_JS?.EvalJavaScriptCommand(
                            string.Format(CultureInfo.InvariantCulture, "deletePointInFeature(\"{0}\",{1})", MyFeature.FeatureGUID, CollectingStatusMainFeature.CurrentVertexIndex + 1)
                            , false);
                    }


                    // The selection moves to the previous vertex: deleting index 3 of 5 leaves 4
                    // vertices with index 2 selected. Deleting index 0 keeps index 0, now the
                    // former second vertex, unless the list became empty, which gives -1.
                    if (currentVertexIndex > 0)
                    {
                        CollectingStatusCurrentFeature.CurrentVertexIndex = currentVertexIndex - 1;
                    }
                    else if (CurrentFeature.LocationObject.Locations.Count == 0)
                    {
                        CollectingStatusCurrentFeature.CurrentVertexIndex = -1;
                    }

                    // The slider range is reset with the same rule as in the add branch.
                    VertexSliderMin = (CurrentFeature.LocationObject.Locations.Count) <= 1 ? -1 : 0;
                    VertexSliderMax = (CurrentFeature.LocationObject.Locations.Count) > 1 ? CurrentFeature.LocationObject.Locations.Count - 1 : 0;
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex; 

                    locationHasChanged = LocationHasChanged = true;
                }

                // Runs after every call, even when no branch matched. A line needs at least 2
                // vertices and a polygon at least 3 to count as complete; fewer gives
                // COLLECTED_INCOMPLETE.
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
                    CollectingStatusCurrentFeature.CollectedStatus = CurrentFeature.LocationObject.Locations.Count > 1
                        ? CollectStatusEnum.COLLECTED_LINE
                        : CollectStatusEnum.COLLECTED_INCOMPLETE;
                }
                else if (FeatureGeometryType == GeometryType.Polygon)
                {
                    CollectingStatusCurrentFeature.CollectedStatus = CurrentFeature.LocationObject.Locations.Count > 2
                        ? CollectStatusEnum.COLLECTED_POLY
                        : CollectStatusEnum.COLLECTED_INCOMPLETE;
                }

                // Continuous collection, or waiting for a tap on a line or polygon whose last
                // vertex is selected, keeps the current action. Any other case ends it, for
                // example after inserting in the middle of a line.
                if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_CONTINUOUS ||
                      (
                          CollectingStatusCurrentFeature.Action == CollectActionEnum.WAITING_FOR_TAP &&
                          FeatureGeometryType != GeometryType.Point &&
                          CollectingStatusCurrentFeature.CurrentVertexIndex == CurrentFeature.LocationObject.Locations.Count - 1
                          ))
                {
                    // Fire-and-forget: the progress reset happens on a pool thread about 500 ms
                    // later, after the lock has been released.
                    Task.Run(async () =>
                    {
                        await Task.Delay(500);
                        CollectingStatusCurrentFeature.CollectProgress = 0;
                    });
                }
                else
                {
                    CollectingStatusCurrentFeature.Action = CollectActionEnum.NONE;
                }

                // NbVerticesCurrent is the count that UpdateGeometryStatusLabel compares the
                // current index against.
                NbVerticesCurrent = CurrentFeature.LocationObject.Locations.Count;

                CurrentFeature.UpdateMetadataAttributeValues();

                if (locationHasChanged)
                {
                    // Not awaited, so EditPointInFeature returns before the backup finishes.
                    Task.Run(async () =>
                    {
                        await BackupCurrentFeature(false);
                    });
                }
            }
        }

        /// <summary>
        /// Computes a datum shift once per feature: for the first non-null GNSSData seen while
        /// DatumShiftLatLonH is null, it stores the latitude, longitude and height difference
        /// between the model-shifted and raw latest position, and that difference is then used for
        /// all later vertices. For example, raw latitude 45.000000 shifted to 45.000010 stores
        /// 0.000010. If the reference system does not use a datum shift, any stored shift is
        /// cleared.
        /// </summary>
        private void CheckDatumShift(LocationItem GNSSData)
        {
            // Datum shift
            if (CurrentFeature.FeatureClass.ReferenceSystem.UseDatumShift)
            {
                // Datum shift needs to be computed
                if (GNSSData != null && CurrentFeature.LocationObject.DatumShiftLatLonH == null)
                {
                    // Any exception, a null model, or NeedsShift returning false leaves
                    // DatumShiftLatLonH null, so the next call with a non-null GNSSData tries
                    // again.
                    try
                    {
                        DatumShiftModel datumShiftModel = datumShiftModelForPosition.GetModel();
                        if(datumShiftModel != null)
                        { 
                            DatumShiftHelperExtended datumShiftHelperExtended = new DatumShiftHelperExtended(datumShiftModel.Parameters);
                            // NeedsShift is called on the class itself; only Shift uses the
                            // instance built from the model's parameters.
                            if (DatumShiftHelperExtended.NeedsShift(GNSSData, GNSSData.Position.Latest))
                            {
                                var datumPosition = datumShiftHelperExtended.Shift(GNSSData, GNSSData.Position.Latest);

                                CurrentFeature.LocationObject.DatumShiftLatLonH = new PositionItem
                                {
                                    LatitudeDD = datumPosition.LatitudeDD - GNSSData.Position.Latest.LatitudeDD,
                                    LongitudeDD = datumPosition.LongitudeDD - GNSSData.Position.Latest.LongitudeDD,
                                    EllipsoidHeightM = datumPosition.EllipsoidHeightM - GNSSData.Position.Latest.EllipsoidHeightM
                                };
                            }
                        }
                        
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                if (CurrentFeature.LocationObject.DatumShiftLatLonH != null)
                {
                    CurrentFeature.LocationObject.DatumShiftLatLonH = null;
                }
            }
        }

        /// <summary>
        /// Update Geometry actions  status, ex.: "Move vertex + Vertex#", "Added points : #", or just "Ok"
        /// </summary>
        private void UpdateGeometryStatusLabel()
        {
            // This lock is separate from m_VertexEditLock, so the label can be rebuilt while a
            // vertex edit is in progress.
            lock (m_GeometryStatusLabelLock)
            {
                string collectStatus = "";
                Color textColor = Color.Black;
                bool isLineOrPolygon = (FeatureGeometryType == GeometryType.Line || FeatureGeometryType == GeometryType.Polygon ? true : false);

                switch (CollectingStatusCurrentFeature.Action)
                {
                    // While a point is being recorded, the label shows averaging or collecting,
                    // depending on the feature class's recording parameters.
                    case CollectActionEnum.COLLECTING_NEW:
                    case CollectActionEnum.COLLECTING_REPLACE:
                        if (CurrentFeature.FeatureClass.RecordingParameters.PointAverage)
                        {
                            collectStatus = Resources.Language.Collecting_GeometryStatus_Averaging;
                        }
                        else
                        {
                            collectStatus = Resources.Language.Collecting_GeometryStatus_Collecting;
                        }
                        textColor = Color.Red;
                        // In edit mode the number is the 1-based number of the vertex being
                        // replaced (index + 1); otherwise it is the number the new vertex will get
                        // (index + 2). With index 2, that gives 3 and 4.
                        if ((NbVerticesCurrent > 0) & isLineOrPolygon)
                        {
                            if (CollectingStatusCurrentFeature.EditGeometryMode)
                            {
                                collectStatus = collectStatus + Environment.NewLine + (CollectingStatusCurrentFeature.CurrentVertexIndex + 1).ToString();
                            }
                            else
                            {
                                collectStatus = collectStatus + Environment.NewLine + (CollectingStatusCurrentFeature.CurrentVertexIndex + 2).ToString();
                            }
                        }
                        break;

                    // Continuous collection shows the total vertex count rather than a position.
                    case CollectActionEnum.COLLECTING_CONTINUOUS:
                        collectStatus = Resources.Language.Collecting_GeometryStatus_Collecting;
                        textColor = Color.Red;
                        if (NbVerticesCurrent > 0)
                        {
                            collectStatus = collectStatus + Environment.NewLine + NbVerticesCurrent.ToString();
                        }

                        break;
                    // Waiting for a tap shows what the tap will do: move the selected vertex or
                    // point in edit mode; insert before the end when a vertex other than the last
                    // is selected; otherwise add at the end.
                    case CollectActionEnum.WAITING_FOR_TAP:
                    case CollectActionEnum.MOVING:
                        collectStatus = Resources.Language.Collecting_GeometryStatus_WaitingForTap1;
                        textColor = Color.Red;

                        if (CollectingStatusCurrentFeature.EditGeometryMode)
                        {
                            collectStatus = collectStatus + Environment.NewLine +
                                            (isLineOrPolygon ? string.Format(Resources.Language.Collecting_GeometryStatus_WaitingForTap2_MoveVertex, (CollectingStatusCurrentFeature.CurrentVertexIndex + 1)) :
                                            Resources.Language.Collecting_GeometryStatus_WaitingForTap2_MovePoint);
                        }
                        else if(CollectingStatusCurrentFeature.CurrentVertexIndex < NbVerticesCurrent - 1)
                        {
                            collectStatus = collectStatus + Environment.NewLine + 
                                string.Format(Resources.Language.Collecting_GeometryStatus_WaitingForTap2_InsertVertex, (CollectingStatusCurrentFeature.CurrentVertexIndex + 2));
                        }
                        else
                        {
                            collectStatus = collectStatus + Environment.NewLine +
                                          (isLineOrPolygon ? string.Format(Resources.Language.Collecting_GeometryStatus_WaitingForTap2_AddVertex, (CollectingStatusCurrentFeature.CurrentVertexIndex + 2)) :
                                              Resources.Language.Collecting_GeometryStatus_WaitingForTap2_AddPoint);
                        }
                        break;
                    // With no action in progress, the text comes from the collected status set by
                    // EditPointInFeature; only NOT_COLLECTED is shown in red.
                    case CollectActionEnum.NONE:
                        switch (CollectingStatusCurrentFeature.CollectedStatus)
                        {
                            case CollectStatusEnum.NOT_COLLECTED:
                                collectStatus = Resources.Language.Collecting_GeometryStatus_NotCollected;
                                textColor = Color.Red;
                                break;

                            case CollectStatusEnum.COLLECTED_POINT:
                                collectStatus = Resources.Language.Collecting_GeometryStatus_Collected;
                                textColor = Color.Black;
                                break;

                            case CollectStatusEnum.COLLECTED_LINE:
                            case CollectStatusEnum.COLLECTED_POLY:
                            case CollectStatusEnum.COLLECTED_INCOMPLETE:
                                // For line and polygon states the label names the next edit (edit,
                                // insert or add) using the same order of checks as the
                                // waiting-for-tap case, and appends the selected vertex's 1-based
                                // number when there are vertices.
                                if (CollectingStatusCurrentFeature.EditGeometryMode)
                                {
                                    collectStatus = Resources.Language.Collecting_GeometryStatus_EditVertex;
                                }
                                else if(CollectingStatusCurrentFeature.CurrentVertexIndex < NbVerticesCurrent - 1)
                                { 
                                    collectStatus = Resources.Language.Collecting_GeometryStatus_InsertVertex;
                                }
                                else
                                {
                                    collectStatus = Resources.Language.Collecting_GeometryStatus_AddVertex;
                                }
                                if ((NbVerticesCurrent > 0) & isLineOrPolygon)
                                {
                                    collectStatus = collectStatus + Environment.NewLine + (CollectingStatusCurrentFeature.CurrentVertexIndex + 1).ToString();
                                }
                                textColor = Color.Black;
                                break;
                        }
                        break;
                }

                // A nested feature writes to the nested status properties, so the main feature's
                // label is left unchanged.
                if (IsNestedFeature)
                {
                    CollectNestedStatusMessage = collectStatus;
                    NestedGeometryValidTextColor = textColor;
                }
                else
                {
                    CollectStatusMessage = collectStatus;
                    GeometryValidTextColor = textColor;
                }
            }
        }

        #endregion Methods
    }
}
