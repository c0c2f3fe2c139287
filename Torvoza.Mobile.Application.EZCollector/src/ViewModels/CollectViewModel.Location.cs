/*
 * Processes each GNSS fix handed to the collect screen. It drops empty fixes, then updates the
 * datum shift, the session's start location, navigation data and the device time offset, raises a
 * quality alarm from the project's accuracy, DOP and satellite limits, and moves the map marker.
 * While a session is open it writes a trace of at most one entry per rounded second. In collect
 * mode a fix either feeds the averaging calculator until a count or duration target completes a
 * vertex, or, in continuous collection, becomes a vertex once a distance or time interval has
 * passed. GetCompletedLocation merges the averaged fixes into one location. The remaining methods
 * compare attribute values with InitialAttributeValues to flag edits, check validity and serialise
 * only the changed values, location and flags to JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Xamarin.Forms;

using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Library.GNSSDriver;
using Torvoza.Common.Location;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Geodesy;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{

    internal partial class CollectViewModel : ViewModelBase
    {

        //#####################################################################
        // Method
        //#####################################################################

        /// <summary>
        /// Handler for received locations.
        /// </summary>
        public async void LocationReceived(object sender)
        {
            // Ignores fixes while there is no project, while a project is loading, or while it has
            // no parameters, because every later step reads the project's alarms, session and
            // thresholds.
            if (Manager == null || Manager.MySelectedProject == null || Manager.IsLoadingProject ||
                Manager.MySelectedProject.ProjectParameters == null)
            {
                return;
            }

            // The sender is the location itself, not an event source; a sender of any other type
            // throws an InvalidCastException here.
            var ReceivedLocation = (Torvoza.Common.Location.LocationItem)sender;
            // Only the internal-API driver counts as internal GNSS; every other driver type marks
            // fixes as external, here and in GetCompletedLocation.
            var isInternalGNSS = (AppSettings.GNSS.DriverType == GNSSDriverReceiverType.ceInternalAPI);

            // Set the source of the position received
            ReceivedLocation.Source = (isInternalGNSS == true) ? Torvoza.Common.Location.LocationSource.GNSSInternal : Torvoza.Common.Location.LocationSource.GNSSExternal;

            // Check the validity of the received location
            if ((ReceivedLocation.Position.RT.LatitudeDD == 0.0 && ReceivedLocation.Position.RT.LongitudeDD == 0.0) ||
                string.IsNullOrWhiteSpace(ReceivedLocation.TimeStamp))
            {
                // A fix at exactly 0,0 or without a timestamp counts as no fix. Availability
                // drops, and the rest of the handler is skipped, so alarms, trace and collection
                // keep their previous state.
                GNSSAvailable = false;

                // The map script can only be called once the web page has initialised; before that
                // the marker is not touched.
                if (WebPageHasInitialized)
                {
                    // When m_JS is null the call goes to s_NoMap instead, so the await never runs
                    // on a null reference.
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"removeUserMarker()");
                }

                return;
            }


            // Update the datum shift
            datumShiftModelForPosition.UpdateDatumShift(ReceivedLocation);

            // Update the start position for the current session, if not already set
            if (Manager.MySelectedProject.SessionIsOpen && Manager.MySelectedProject.CurrentSession.MetadataObject.NearLatitudeDD == 0.0)
            {
                // Stores the first valid fix of a session as its approximate location, rounded to
                // five decimals. The zero-latitude test makes this run once per session.
                Manager.MySelectedProject.CurrentSession.MetadataObject.NearLatitudeDD = Math.Round(ReceivedLocation.Position.RT.LatitudeDD, 5);
                Manager.MySelectedProject.CurrentSession.MetadataObject.NearLongitudeDD = Math.Round(ReceivedLocation.Position.RT.LongitudeDD, 5);

                try
                {
                    // Re-serialises the metadata object into the session's Metadata string so the
                    // stored JSON matches it. An exception here is caught, and the previous string
                    // stays.
                    Manager.MySelectedProject.CurrentSession.Metadata = JsonConvert.SerializeObject(Manager.MySelectedProject.CurrentSession.MetadataObject);
                }
                catch (Exception e)
                {
                }
            }

            // Update the navigation parameters if in distance to feature mode
            if (DistanceToFeatureMode)
            {
                // Navigation to a feature uses the raw fix, without the datum shift that the map
                // marker may apply.
                NavData.CurrentLatitudeDeg = ReceivedLocation.Position.RT.LatitudeDD;
                NavData.CurrentLongitudeDeg = ReceivedLocation.Position.RT.LongitudeDD;
                NavData.CurrentHorizStdDev = ReceivedLocation.Position.RT.HorizontalAccuracyM;
            }

            // Update the time offset between GNSS and device
            Manager.UtcTimeOffsetGPSAndDevice = ReceivedLocation.TimeStampAsDateTime - DateTime.UtcNow;

            // Set before the alarm flags because the combined alarm below is ANDed with
            // availability.
            GNSSAvailable = true;

           // Check gnss quality
           var accuracyMmeters = ReceivedLocation.Position.RT.HorizontalAccuracyM != 0 ? ReceivedLocation.Position.RT.HorizontalAccuracyM : 10;
            // accuracyMmeters falls back to 10 m when the receiver reports 0, so a missing
            // accuracy is judged and drawn as 10 m. For example, with a Max of 5 m, a reported 0
            // becomes 10 and raises the alarm.
            var alarmHorizontalAccuracy = accuracyMmeters > Manager.MySelectedProject.ProjectParameters.Alarms.HorizontalAccuracy.Max;
            // The PDOP and HDOP alarms are off when the DOP block is missing or its limit is 0,
            // and they never fire for a fix without DOP values.
            var alarmPDOP = Manager.MySelectedProject.ProjectParameters.Alarms.DOP != null &&
                            Manager.MySelectedProject.ProjectParameters.Alarms.DOP.PDOPMax != 0 &&
                            ReceivedLocation.Position.RT.DOPS != null &&
                            ReceivedLocation.Position.RT.DOPS.PDOP > Manager.MySelectedProject.ProjectParameters.Alarms.DOP.PDOPMax;
            var alarmHDOP = Manager.MySelectedProject.ProjectParameters.Alarms.DOP != null &&
                            Manager.MySelectedProject.ProjectParameters.Alarms.DOP.HDOPMax != 0 &&
                            ReceivedLocation.Position.RT.DOPS != null &&
                            ReceivedLocation.Position.RT.DOPS.HDOP > Manager.MySelectedProject.ProjectParameters.Alarms.DOP.HDOPMax;
            // A satellite count of 0 is read as not reported and never alarms. Otherwise any count
            // below Satellites.Min does; for example, 4 satellites against a minimum of 5.
            var alarmSat = Manager.MySelectedProject.ProjectParameters.Alarms.Satellites != null &&
                            ReceivedLocation.Position.RT.NumberOfSatellites != 0 &&
                            ReceivedLocation.Position.RT.NumberOfSatellites < Manager.MySelectedProject.ProjectParameters.Alarms.Satellites.Min;
            
            // hasPPAnomaly describes only this fix, while m_PPAnomalyCounter counts consecutive
            // anomalies across calls.
            var hasPPAnomaly = false;
            // Driver types at or above ceDalnofenPP, in the enum's numeric order, are expected to
            // deliver GNSS week/second time; a fix without it counts as an anomaly.
            if ((int)AppSettings.GNSS.DriverType >= (int)GNSSDriverReceiverType.ceDalnofenPP && ReceivedLocation.GNSSTime == null)
            {
                //still PP anomaly
                m_PPAnomalyCounter++;
                hasPPAnomaly = true;
            }
            else
            {
                // Any fix that carries GNSS time, or comes from an earlier driver type, restarts
                // the consecutive count.
                m_PPAnomalyCounter = 0;
            }

            // An anomaly raises the alarm only from the fourth consecutive one (counter > 3), yet
            // each anomalous fix still skips the trace and collection below. The result is written
            // both to the view model and onto the fix, so averaged fixes carry their alarm state.
            HasQualityAlarm = ReceivedLocation.Position.RT.CollectedWithAlarm = GNSSAvailable && (
                alarmHorizontalAccuracy | alarmPDOP | alarmHDOP | alarmSat | (hasPPAnomaly && m_PPAnomalyCounter > 3));
          
            
            if (CurrentLocation == null)
            {
                // CurrentLocation is created once and then updated in place, so
                // Manager.LastPosition refers to the same object that later fixes overwrite.
                CurrentLocation = new DataModels.LatLonHItem();
            }
            CurrentLocation.LatitudeDegree = ReceivedLocation.Position.RT.LatitudeDD;
            CurrentLocation.LongitudeDegree = ReceivedLocation.Position.RT.LongitudeDD;
            CurrentLocation.EllipsoidalHeight = ReceivedLocation.Position.RT.EllipsoidHeightM;

            Manager.LastPosition = CurrentLocation;

            // Measures the distance from the trace anchor in m_PreviousLocation, not from the
            // previous fix. The anchor only moves once the distance reaches the project threshold.
            double distanceFromPrevious = DistanceCalculator.DistanceBetweenPoints(CurrentLocation.LatitudeDegree, CurrentLocation.LongitudeDegree,
                m_PreviousLocation.LatitudeDegree, m_PreviousLocation.LongitudeDegree);

           // Update the map
            if (WebPageHasInitialized)
            {
 
                
                // With datum shift on, the marker is drawn at the raw position plus the shift in
                // degrees, or unshifted while no shift is known; CurrentLocation itself always
                // stays unshifted. InvariantCulture keeps a dot as the decimal separator in the
                // script arguments.
                if (Manager.MySelectedProject.ProjectParameters.Presentation.Mapping.UseDatumShift)
                {
                    m_JS?.EvalJavaScriptCommand(string.Format(CultureInfo.InvariantCulture, "updateUserPosition({0},{1},{2})", CurrentLocation.LatitudeDegree + (datumShiftModelForPosition.DatumShiftLatLonH?.LatitudeDD ?? 0), CurrentLocation.LongitudeDegree + (datumShiftModelForPosition.DatumShiftLatLonH?.LongitudeDD ?? 0), accuracyMmeters));
                }
                else
                {
                    m_JS?.EvalJavaScriptCommand(string.Format(CultureInfo.InvariantCulture, "updateUserPosition({0},{1},{2})", CurrentLocation.LatitudeDegree, CurrentLocation.LongitudeDegree, accuracyMmeters));
                }

                // Centres the map only on the first fix after the page is ready;
                // m_FirstPositionReceived stops later fixes from recentring it.
                if (!m_FirstPositionReceived)
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"centerMapOnUser(17)");
                    m_FirstPositionReceived = true;
                }


            }
            // With a 2 m threshold, fixes 0.8 m and 1.5 m from the anchor leave it in place, and a
            // fix 2.1 m away becomes the new anchor. Every fix's distance is still passed to the
            // trace.
            if (distanceFromPrevious >= Manager.MySelectedProject.DISTANCE_THRESHOLD_FOR_POSITIONS_M)
            {
                m_PreviousLocation.LatitudeDegree = CurrentLocation.LatitudeDegree;
                m_PreviousLocation.LongitudeDegree = CurrentLocation.LongitudeDegree;
            }
            
            // Anomalous fixes still update the marker and the alarm, but they are neither traced
            // nor collected.
            if (hasPPAnomaly)
            {
                return;
            }

            // Compose time stamp string
            string roundedTimeStamp = RoundDateTimeToNearestSecond(ReceivedLocation.TimeStampAsDateTime).ToString("yyyy-MM-dd HH:mm:ss");

            // Save the received position into database if session is open
            var IsValidForTrace = true;
            // Trace points are written only while a session is open.
            if (Manager.MySelectedProject.SessionIsOpen & IsValidForTrace)
            {
                // createNewTrail is cleared when the session closes for inactivity or when the fix
                // falls in the same rounded second as the last traced entry. If the last entry's
                // time cannot be parsed, the point is always added.
                var createNewTrail = true;
                if (DateTime.TryParse(m_LastTracePositionEntry.UtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastDateTimePositionReceived))
                {
                    // The cast to int truncates; for example, 125.7 s becomes 125.
                    int timeSpanSinceLastPositionInSeconds = (int)(ReceivedLocation.TimeStampAsDateTime - lastDateTimePositionReceived).TotalSeconds;
                    //close session when the app is not in collect mode to prevent extended time spam to have large amount of gps traces and to generate large demand traffic
                    if (!IsInCollectMode && Manager.MySelectedProject.CurrentSession != null &&
                        m_LastTracePositionEntry.SessionGUID == Manager.MySelectedProject.CurrentSession.SessionGUID &&
                        timeSpanSinceLastPositionInSeconds > Manager.MySelectedProject.SESSION_TRACE_TIMEOUT_SECONDS)
                    {
                        // Outside collect mode, a gap longer than SESSION_TRACE_TIMEOUT_SECONDS
                        // since the last trace entry of this same session closes the session, and
                        // this fix is not traced.
                        Manager.MySelectedProject.CloseSession();
                        createNewTrail = false;
                    }
                    // Fixes whose timestamps give the same result from
                    // RoundDateTimeToNearestSecond produce only one trace entry. This is the same
                    // rounding used for roundedTimeStamp.
                    if (RoundDateTimeToNearestSecond(ReceivedLocation.TimeStampAsDateTime).Equals(RoundDateTimeToNearestSecond(lastDateTimePositionReceived)))
                    {
                        createNewTrail = false;
                    }
                }

                if (createNewTrail)
                {
                    // The trace point is stored as a one-point GeoJSON geometry built from the
                    // unshifted position.
                    string GeoJsonGeometry = GeoJSONConverter.CoordinatesListToGeoJSONGeometry(new List<DataModels.LatLonHItem>() { CurrentLocation }, GeometryType.Point);
                    var isAdded = Manager.MySelectedProject.AddPositionToCurrentSession(roundedTimeStamp, GeoJsonGeometry, distanceFromPrevious, out var trail, IsInCollectMode);

                    // m_LastTracePositionEntry changes only when a trail entry comes back. Its
                    // time and session are what the duplicate-second and timeout checks read on
                    // the next fix.
                    if (trail != null)
                    {
                        m_LastTracePositionEntry = trail;
                    }

                    // The map trace grows only when the database entry was added.
                    if (isAdded && WebPageHasInitialized)
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand(string.Format(CultureInfo.InvariantCulture, "addPointToTrace([{0}, {1}])", CurrentLocation.LatitudeDegree, CurrentLocation.LongitudeDegree));
                    }
                }
            }

            // Treat the received position as a new position if in collect mode
            if (IsInCollectMode)
            {
                // Fixes timestamped before the session start are kept out of collection, although
                // they may already have been traced above.
                if (Manager.MySelectedProject.SessionIsOpen &&
                    DateTime.Compare(ReceivedLocation.TimeStampAsDateTime, Manager.MySelectedProject.CurrentSession.StartTimeStamp) < 0)
                {
                    //GNSS time cannot be earlier than collecting starting date time
                    return;
                }

                // The action is read once so that every branch below works with the same value.
                var collectingCurrentFeatureAction = CollectingStatusCurrentFeature.Action;

                // Update active feature with received position if in a collect mode
                if (collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_NEW || collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_REPLACE)
                {
                    // Marks a point or replace collection as under way; only the final else
                    // branch, for other actions, clears it.
                    LocationMayChange = true;
                    // Testing alarms for collect point parameters
                    if (HasQualityAlarm && UseValidObsForPosition)
                    {
                        // Validation of alarms for cancel parameters
                        GNSSLocationWithAlarm = LocationItem.CreateLocation(isInternalGNSS == true ? LocationSource.GNSSInternal : LocationSource.GNSSExternal, ReceivedLocation.Position.RT.LongitudeDD, ReceivedLocation.Position.RT.LatitudeDD, ReceivedLocation.Position.RT.EllipsoidHeightM);

                        // In count-based collection, a fix with a quality alarm is not averaged.
                        // Instead GNSSLocationWithAlarm, built just above, receives a copy of its
                        // accuracy, standard deviation, DOP, satellites, GNSS time, solution type
                        // and antenna height.
                        if (ReceivedLocation.Position.RT.HorizontalAccuracyM != 0)
                        {
                            // Accuracy is copied only when it is nonzero and the standard
                            // deviation is absent or equal in latitude and longitude.
                            // GetCompletedLocation applies the same rule to the average.
                            if ((ReceivedLocation.Position.RT.StdDev == null) ||
                            (ReceivedLocation.Position.RT.StdDev?.LatitudeM ==
                            ReceivedLocation.Position.RT.StdDev?.LongitudeM))
                            {
                                GNSSLocationWithAlarm.Position.RT.HorizontalAccuracyM = ReceivedLocation.Position.RT.HorizontalAccuracyM;
                            }
                        }
                        if (ReceivedLocation.Position.RT.StdDev != null && !ReceivedLocation.Position.RT.StdDev.Empty)
                        {
                            GNSSLocationWithAlarm.Position.RT.StdDev = new StdDevItem(ReceivedLocation.Position.RT.StdDev.LatitudeM, ReceivedLocation.Position.RT.StdDev.LongitudeM, ReceivedLocation.Position.RT.StdDev.EllipsoidHeightM);
                        }
                        GNSSLocationWithAlarm.Position.RT.HorizontalAccuracyM = ReceivedLocation.Position.RT.HorizontalAccuracyM;

                        GNSSLocationWithAlarm.TimeStampAsDateTime = ReceivedLocation.TimeStampAsDateTime;
                        GNSSLocationWithAlarm.SessionGUID = Manager.MySelectedProject.CurrentSession.SessionGUID;

                        if (!CollectingStatusCurrentFeature.IsLineOrPolygon)
                        {
                            // For points, the copy stands for a single one-second observation with
                            // no valid averaged positions; lines and polygons instead pack their
                            // vertex data.
                            GNSSLocationWithAlarm.ValidPositionsCount = 0; //SimpleAveragePositionCalculator not used for Points
                            GNSSLocationWithAlarm.Duration = 1;

                            if (ReceivedLocation.Position.RT.DOPS != null && !ReceivedLocation.Position.RT.DOPS.Empty)
                            {
                                GNSSLocationWithAlarm.Position.RT.DOPS = new DopsItem(ReceivedLocation.Position.RT.DOPS.PDOP, ReceivedLocation.Position.RT.DOPS.HDOP);
                            }
                            GNSSLocationWithAlarm.Position.RT.NumberOfSatellites = ReceivedLocation.Position.RT.NumberOfSatellites;
                        }
                        else
                        {
                            GNSSLocationWithAlarm.PackVertices();
                        }

                        // GNSS week and second are copied only for drivers at or above
                        // ceDalnofenPP, and only as the start time.
                        if ((int)AppSettings.GNSS.DriverType >= (int)GNSSDriverReceiverType.ceDalnofenPP)
                        {
                            if (ReceivedLocation.GNSSTime != null && !ReceivedLocation.GNSSTime.Empty)
                            {
                                GNSSLocationWithAlarm.GNSSTime = new GNSSTimeSpan();
                                GNSSLocationWithAlarm.GNSSTime.Start.Week = ReceivedLocation.GNSSTime.Start.Week;
                                GNSSLocationWithAlarm.GNSSTime.Start.Second = ReceivedLocation.GNSSTime.Start.Second;
                            }
                        }

                        GNSSLocationWithAlarm.Position.RT.SolutionType = ReceivedLocation.Position.RT.SolutionType;

                        AttributeItem antennaHeightAttr = CurrentFeature.AttributesList.FirstOrDefault(x => x.AttrDef.HasMetadata && x.AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM);
                        GNSSLocationWithAlarm.AntennaHeightM = antennaHeightAttr != null && antennaHeightAttr.AttributeValue != null ? Convert.ToDouble(antennaHeightAttr.AttributeValue) : AppSettings.AntennaHeightMeters;

                        foreach (var item in CurrentFeature.AttributesList)
                        {
                            // Duration attributes count from the first averaged fix to this
                            // alarmed fix, plus one second. For example, a first fix at 10:00:00
                            // and this one at 10:00:04 give 5.
                            if (item.AttrDef.HasMetadata && item.AttrDef.Metadata.Info == MetadataInfo.Duration && AvgPosition.GetNumberOfPositions() > 0)
                            {
                                var cLocation = AvgPosition.GetLocationAtIndex(0);
                                item.AttributeValue = (GNSSLocationWithAlarm.TimeStampAsDateTime - cLocation.TimeStampAsDateTime).TotalSeconds + 1;
                            }
                        }

                        // Returns before AddPosition, so the alarmed fix neither counts towards
                        // progress nor completes the capture.
                        return;
                    }

                    // Every other fix in point or replace mode joins the average, including
                    // alarmed fixes in time-based collection.
                    AvgPosition.AddPosition(ReceivedLocation);

                    // Progress is set on the UI thread. Count mode divides valid positions by
                    // NbValidObsForPosition, so 3 of 10 gives 0.3; time mode divides the total
                    // duration by CaptureDuration.
                    Device.BeginInvokeOnMainThread(() => {
                        if(UseValidObsForPosition)
                        {//GNSS
                            CollectingStatusCurrentFeature.CollectProgress = (double)AvgPosition.GetNumberOfPositions(true) / NbValidObsForPosition;
                        }
                        else
                        {//Emlid time-based
                            CollectingStatusCurrentFeature.CollectProgress = AvgPosition.GetTotalDuration() / CaptureDuration;
                        }
                    });
                    

                    // Updating creation time from the first position collected
                    if (CurrentFeature.IsBeingCreated && AvgPosition.GetNumberOfPositions() > 0)
                    {
                        // Creation time is taken from the first averaged fix only while a new
                        // feature has no vertex yet, or a replaced one has exactly one, so later
                        // vertices of a line do not move it.
                        if ((CurrentFeature.LocationObject.Locations.Count == 0 && collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_NEW) || //first point to Collect New
                            (CurrentFeature.LocationObject.Locations.Count == 1 && collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_REPLACE)) //first point to Replace
                        {
                            CurrentFeature.CreatedUtcDateTime = AvgPosition.GetLocationAtIndex(0).TimeStamp;
                            CurrentFeature.UpdateCreatedTimeMetadata();
                        }
                    }

                    // Trigger new position/point if capture duration is reached
                    bool completedCapture = UseValidObsForPosition ? AvgPosition.GetNumberOfPositions(true) == NbValidObsForPosition : //GNSS
                                                                     AvgPosition.GetTotalDuration() >= CaptureDuration;//Emlid time-based

                    // Update metadata for current meassurement when there is at least one measurement done
                    if (AvgPosition.GetNumberOfPositions() > 1 && !completedCapture)
                    {
                        // While a capture is under way with at least two positions, metadata
                        // attributes get interim values from the running average.
                        if (CurrentFeature.AttributesList.Any(x => x.AttrDef.HasMetadata))
                        {
                            CurrentFeature.UpdateMetadataForPartialGeometry(AvgPosition);
                        }

                    }

                    // Count mode completes only at exactly NbValidObsForPosition valid positions,
                    // while time mode completes at or past CaptureDuration.
                    if (completedCapture)
                    {
                        // Merges every averaged fix into the single location that becomes the
                        // vertex.
                        LocationItem completedLocation = GetCompletedLocation(AvgPosition);

                        // Do metadata stuff here
                        if (this.FeatureGeometryType == GeometryType.Point)
                        {
                            // Points fill their metadata attributes from the finished capture,
                            // while line and polygon vertices pack their position data into the
                            // location.
                            CurrentFeature.UpdateMetadataAttributeValues();
                        }
                        else
                        {
                            // Save it to the package
                            completedLocation.PackVertices();
                        }

                        // The completed location is added as a new vertex or replaces the selected
                        // one, following the action read at the start.
                        if (collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_NEW)
                        {
                            EditPointInFeature(CollectingEditAction.collectingAddPoint, completedLocation);
                        }
                        else if (collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_REPLACE)
                        {
                            EditPointInFeature(CollectingEditAction.collectingReplacePoint, completedLocation);
                        }

                        // The success sound plays only when more than one fix was averaged.
                        if (AvgPosition.GetNumberOfPositions() > 1)
                        {
                            successPlayer.Play();
                        }

                        ShutUpAlarms();

                        // Confirm feature here
                        if (lastSelectedFeatureAction == FeatureAction.RETAKE_POSITION && 
                            CurrentFeature.JustScanned && 
                            FeatureGeometryType == GeometryType.Point)
                        {
                            // A point being retaken after a scan is confirmed as soon as its
                            // capture completes, and the handler awaits that confirmation.
                            await ConfirmFeature();
                        }
                    }
                }
                else if (collectingCurrentFeatureAction == CollectActionEnum.COLLECTING_CONTINUOUS)
                {
                    // Continuous collection ignores alarmed fixes entirely: no progress update and
                    // no vertex.
                    if (HasQualityAlarm)
                        return;

                    //AVL collection handling
                    var addToActivePolygon = true;

                    // Processing of continuous tracking
                    if (PreviousGNSSLocation != null)
                    {
                        // With distance frequency, the ratio of distance moved to the configured
                        // spacing is both the progress (capped at 1) and the test. For example, 3
                        // m against a 5 m spacing gives 0.6 and no vertex, while 6 m gives 1.2 and
                        // a vertex.
                        if (CurrentFeature.FeatureClass.RecordingParameters.AutoVertex.FrequencyType == AutoVertexFrequencyType.Distance)
                        {
                            // Calculate the distance to decide should the point be added
                            double distanceToPrevious = DistanceCalculator.DistanceBetweenPoints(
                                                                                                    PreviousGNSSLocation.Position.RT.LatitudeDD, 
                                                                                                    PreviousGNSSLocation.Position.RT.LongitudeDD, 
                                                                                                    ReceivedLocation.Position.RT.LatitudeDD,
                                                                                                    ReceivedLocation.Position.RT.LongitudeDD
                                                                                                  ) / CurrentFeature.FeatureClass.RecordingParameters.AutoVertex.Distance;
                            var progress = distanceToPrevious;
                            CollectingStatusCurrentFeature.CollectProgress = progress < 1 ? progress : 1;

                            if (distanceToPrevious < 1)
                            {
                                addToActivePolygon = false;
                            }
                        }
                        else
                        {
                            // Calculate the AVL to decide if the point should be added.
                            double TimeSpanFromLastPointInSeconds = Math.Round((ReceivedLocation.TimeStampAsDateTime - PreviousGNSSLocation.TimeStampAsDateTime).TotalSeconds, 2);
                            // Time frequency tests the gap to the previous vertex rounded to 0.01
                            // s, but shows progress from the gap rounded to whole seconds, without
                            // a cap. For example, 4.6 s of a 5 s interval gives 0.92 and no
                            // vertex, yet shows 1.0.
                            var progressWithDecimal = TimeSpanFromLastPointInSeconds / CurrentFeature.FeatureClass.RecordingParameters.AutoVertex.Seconds;
                            var progress = Math.Round(TimeSpanFromLastPointInSeconds) / CurrentFeature.FeatureClass.RecordingParameters.AutoVertex.Seconds;
                            CollectingStatusCurrentFeature.CollectProgress = progress;

                            if (progressWithDecimal < 1)
                            {
                                addToActivePolygon = false;
                            }
                        }
                    }

                    // With no previous vertex, the first fix without an alarm always becomes a
                    // vertex.
                    if (addToActivePolygon)
                    {
                        // The feature's creation time comes from its first vertex.
                        if (CurrentFeature.IsBeingCreated && CurrentFeature.LocationObject.Locations.Count == 0)
                        {
                            CurrentFeature.CreatedUtcDateTime = ReceivedLocation.TimeStamp;
                            CurrentFeature.UpdateCreatedTimeMetadata();
                        }

                        // Resets the calculator so each continuous vertex is built from this one
                        // fix alone; this also discards any average left over from point
                        // collection.
                        AvgPosition.Reset();
                        AvgPosition.AddPosition(ReceivedLocation);

                        LocationItem completedLocation = GetCompletedLocation(AvgPosition, true);

                        // Save it to the package
                        if (CollectingStatusCurrentFeature.IsLineOrPolygon)
                        {
                            completedLocation.PackVertices();
                        }
                        
                        // The new vertex becomes PreviousGNSSLocation, the reference for the next
                        // distance or time test.
                        EditPointInFeature(CollectingEditAction.collectingAddPoint, completedLocation);

                        // Updating the previous location
                        PreviousGNSSLocation = completedLocation;
                    }
                }
                else
                {
                    // For any other action the location is marked as not changing.
                    LocationMayChange = false;
                }
            }
        }

        /// <summary>
        /// Builds one location from the calculator's fixes. Coordinates, accuracy, standard
        /// deviation and solution type come from GetAverage; timestamp, DOP, satellites and GNSS
        /// start time come from the first fix; GNSS end time comes from the last. It returns null
        /// for an empty calculator, and otherwise reads CurrentSession and CurrentFeature.
        /// </summary>
        LocationItem GetCompletedLocation(SimpleAveragePositionCalculator avgLocationCalculator, bool isAutoVertex = false)
        {
            if (avgLocationCalculator.GetNumberOfPositions() == 0) { return null; }

            var isInternalGNSS = (AppSettings.GNSS.DriverType == GNSSDriverReceiverType.ceInternalAPI);

            // Computing and updating the accuracy
            var averagePosition = avgLocationCalculator.GetAverage();

            var completedLocation = Torvoza.Common.Location.LocationItem.CreateLocation(isInternalGNSS == true ? LocationSource.GNSSInternal : LocationSource.GNSSExternal,
                averagePosition.LongitudeDD, averagePosition.LatitudeDD, averagePosition.EllipsoidHeightM);

            // Accuracy is carried over only when it is nonzero and the standard deviation is
            // absent or equal in latitude and longitude; otherwise it stays as CreateLocation set
            // it.
            if (averagePosition.HorizontalAccuracyM != 0 )
            {
                if ( (averagePosition.StdDev == null) || 
                     (averagePosition.StdDev?.LatitudeM == averagePosition.StdDev?.LongitudeM))
                {
                        completedLocation.Position.RT.HorizontalAccuracyM = averagePosition.HorizontalAccuracyM;
                }
            }

            if (averagePosition.StdDev != null && !averagePosition.StdDev.Empty)
            {
                completedLocation.Position.RT.StdDev = new StdDevItem(averagePosition.StdDev);
            }

            // Filling in missing information in completedLocation
            var location = avgLocationCalculator.GetLocationAtIndex(0);

            // The capture is timestamped with its first fix, not its last.
            completedLocation.TimeStampAsDateTime = location.TimeStampAsDateTime;
            completedLocation.SessionGUID = Manager.MySelectedProject.CurrentSession.SessionGUID;

            // We do not need this for vertices of line(s)/polygon(s)/route(s)
            if (!CollectingStatusCurrentFeature.IsLineOrPolygon)
            {
                // Duration and the valid-position count are set for points only; line and polygon
                // vertices leave them as CreateLocation set them.
                completedLocation.Duration = avgLocationCalculator.GetTotalDuration();
                completedLocation.ValidPositionsCount = avgLocationCalculator.GetNumberOfPositions(true);

                if (location.Position.RT.DOPS != null && !location.Position.RT.DOPS.Empty)
                {
                    completedLocation.Position.RT.DOPS = new DopsItem(location.Position.RT.DOPS.PDOP, location.Position.RT.DOPS.HDOP);
                }

                completedLocation.Position.RT.NumberOfSatellites = location.Position.RT.NumberOfSatellites;
            }

            // For drivers at or above ceDalnofenPP a GNSSTimeSpan is always created, even when no
            // fix carries GNSS time. The end time is filled only when there are at least two
            // fixes.
            if ((int)AppSettings.GNSS.DriverType >= (int)GNSSDriverReceiverType.ceDalnofenPP)
            {
                completedLocation.GNSSTime = new GNSSTimeSpan();
                if (avgLocationCalculator.GetNumberOfPositions() > 1)
                {
                    var endLocation = avgLocationCalculator.GetLocationAtIndex(avgLocationCalculator.GetNumberOfPositions() - 1);
                    if (endLocation.GNSSTime != null && !endLocation.GNSSTime.Empty)
                    {
                        completedLocation.GNSSTime.End = new Torvoza.Common.GNSS.GNSSTime();
                        // The end time is taken from the last fix's Start fields, since each
                        // single fix carries its own time as a start.
                        completedLocation.GNSSTime.End.Week = endLocation.GNSSTime.Start.Week;
                        completedLocation.GNSSTime.End.Second = endLocation.GNSSTime.Start.Second;
                    }
                }

                if (location.GNSSTime != null && !location.GNSSTime.Empty)
                {
                    completedLocation.GNSSTime.Start.Week = location.GNSSTime.Start.Week;
                    completedLocation.GNSSTime.Start.Second = location.GNSSTime.Start.Second;
                }
            }

            completedLocation.Position.RT.SolutionType = averagePosition.SolutionType;
            AttributeItem antennaHeightAttr = CurrentFeature.AttributesList.FirstOrDefault(x => x.AttrDef.HasMetadata && x.AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM);

            // Uses the same antenna-height rule as alarmed fixes: the attribute value first, then
            // the app setting.
            completedLocation.AntennaHeightM = antennaHeightAttr != null && antennaHeightAttr.AttributeValue != null ? Convert.ToDouble(antennaHeightAttr.AttributeValue) : AppSettings.AntennaHeightMeters;

            return completedLocation;
        }

        // A number attribute value as a double (boxed int, double or text); NaN when it is no number
        private static double? ToNullableDouble(object value)
        {
            // Null and blank text both give null, so an empty field and a missing value compare as
            // equal. Text is parsed with the invariant culture, so "1.5" gives 1.5.
            if (value == null || (value is string text && string.IsNullOrWhiteSpace(text)))
                return null;
            try
            {
                return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Compares each attribute with its stored initial value and stops at the first difference,
        /// setting HasChanged on that attribute only. It then sets AttributeHasChanged and starts a
        /// backup of the feature. Attributes without a stored initial value are skipped.
        /// </summary>
        public void CheckIfAnyAttributeHasChanged()
        {
            Boolean hasChangedAttr = false;

            foreach (var item in CurrentFeature.AttributesList)
            {
                
                object savedValue;
                if (InitialAttributeValues.TryGetValue(item.Id, out savedValue))
                {
                    try
                    {
                        // Doubles are compared as numbers, so 5, 5.0 and "5" count as equal.
                        if (item.AttrDef.Format == AttributeFormat.Double)
                        {
                            if (ToNullableDouble(item.AttributeValue) != ToNullableDouble(savedValue))
                            {
                                hasChangedAttr = true;
                                item.HasChanged = hasChangedAttr;
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else if (item.AttrDef.Format == AttributeFormat.Bool)
                        {
                            // Bools are compared through Convert.ToBoolean, so the text "True" and
                            // the value true match.
                            if (Convert.ToBoolean(item.AttributeValue) != Convert.ToBoolean(savedValue))
                            {
                                hasChangedAttr = true;
                                item.HasChanged = hasChangedAttr;
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else if (item.AttrDef.Format == AttributeFormat.Metadata)
                        {
                            // Among metadata attributes only antenna height counts as a user
                            // change; other metadata is skipped.
                            if (item.AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM)
                            {
                                if (ToNullableDouble(item.AttributeValue) != ToNullableDouble(savedValue))
                                {
                                    hasChangedAttr = true;
                                    item.HasChanged = hasChangedAttr;
                                    break;
                                }
                            }
                            continue;
                        }

                        // Other formats compare as strings, where null converts to the empty
                        // string, so null and "" match.
                        if (Convert.ToString(item.AttributeValue) != Convert.ToString(savedValue))
                        {
                            hasChangedAttr = true;
                            item.HasChanged = hasChangedAttr;
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        // A conversion error ends the scan, leaving hasChangedAttr false, since
                        // any earlier change would already have broken out of the loop.
                        break;
                    }
                }
            }

            AttributeHasChanged = hasChangedAttr;

            if (hasChangedAttr)
            {
                // The backup runs on a thread-pool task that is not awaited, so this method
                // returns before the backup finishes.
                Task.Run(async () =>
                {
                    await BackupCurrentFeature(false);
                });
            }
            
        }

        public Boolean CheckIfAttributeChanged(int AttrID)
        {
            AttributeItem item = CurrentFeature.AttributesList.FirstOrDefault(x => x.Id == AttrID);

            if (item != null)
            {
                object savedValue;
                if (InitialAttributeValues.TryGetValue(AttrID, out savedValue))
                {
                    // One side null and the other not counts as a change before any conversion, so
                    // "" against null is reported here, unlike in the string comparison of the
                    // bulk check.
                    if (savedValue == null && item.AttributeValue != null || savedValue != null && item.AttributeValue == null)
                    {
                        return true;
                    }

                    if (item.AttrDef.Format == AttributeFormat.Double)
                    {
                        if (Convert.ToDouble(item.AttributeValue) != Convert.ToDouble(savedValue))
                        {
                            return !(Convert.ToDouble(item.AttributeValue) == Convert.ToDouble(savedValue));
                        }
                    }
                    else if (item.AttrDef.Format == AttributeFormat.Bool)
                    {
                        if (Convert.ToBoolean(item.AttributeValue) != Convert.ToBoolean(savedValue))
                        {
                            return !(Convert.ToBoolean(item.AttributeValue) == Convert.ToBoolean(savedValue));
                        }
                    }
                    else
                    {
                        if (Convert.ToString(item.AttributeValue) != Convert.ToString(savedValue))
                        {
                            return Convert.ToString(item.AttributeValue) != Convert.ToString(savedValue);
                        }
                    }
                }              
            }

            return false;          
        }

        /// <summary>
        /// Returns false at the first visible attribute that is not valid. Hidden attributes never
        /// fail, metadata other than antenna height is skipped, and an empty list gives true.
        /// </summary>
        public Boolean CheckIfAllAttributesAreValid()
        {
            Boolean isValid = true;

            foreach (var item in CurrentFeature.AttributesList)
            {
                if (item.AttrDef.Format == AttributeFormat.Metadata)
                {
                    // Among metadata fields, only the antenna height is validated
                    if (item.AttrDef.Metadata.Info != MetadataInfo.AntennaHeightM)
                    {
                        continue;
                    }
                }
                if (!item.IsValid && item.IsVisible)
                {
                    isValid = false;
                    break;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Builds a JSON object with up to three keys. AttributeValues maps attribute ids, as text,
        /// to their current values; Location is added when the location changed or forceLocation is
        /// set; FeatureFlags is added when the flags differ from m_InitialFeatureFlags. With
        /// nothing changed, an empty object is serialised.
        /// </summary>
        private string GetChangedValuesAsJson(Boolean forceLocation = false)
        {
            var changedAttrDictionary = new Dictionary<string, object>();
            var changedValsDictionary = new Dictionary<string, object>();

            foreach (var attributeItem in CurrentFeature.AttributesList)
            {
                //Metadata should not be updated, they are automatically generated
                if (attributeItem.AttrDef.HasMetadata)
                {
                        // This also leaves out antenna height, which CheckIfAnyAttributeHasChanged
                        // does count as a change.
                        continue;
                }

                object savedValue;
                if (InitialAttributeValues.TryGetValue(attributeItem.Id, out savedValue))
                {
                    // Going from null to an empty string is not recorded, and neither is going
                    // from an empty string to null, so clearing a blank field adds no entry.
                    if (savedValue == null && attributeItem.AttributeValue != null)
                    {
                        if (!(attributeItem.AttributeValue is string) || !((string)attributeItem.AttributeValue == ""))
                        {
                            if (attributeItem.AttributeValue != savedValue)
                                    changedAttrDictionary[attributeItem.Id.ToString()] = attributeItem.AttributeValue;
                        }
                    }
                    else if (savedValue != null && attributeItem.AttributeValue == null)
                    {
                        if (!(savedValue is string) || !((string)savedValue == ""))
                        {
                            changedAttrDictionary[attributeItem.Id.ToString()] = attributeItem.AttributeValue;
                        }
                    }
                    else if (attributeItem.AttrDef.Format == AttributeFormat.Double)
                    {
                        // Doubles and bools are converted before comparing, so 5 against 5.0 adds
                        // no entry; when a difference is found, the current raw value is what gets
                        // stored.
                        if (Convert.ToDouble(attributeItem.AttributeValue) != Convert.ToDouble(savedValue))
                        {
                            changedAttrDictionary[attributeItem.Id.ToString()] = attributeItem.AttributeValue;
                        }
                    }
                    else if (attributeItem.AttrDef.Format == AttributeFormat.Bool)
                    {
                        if (Convert.ToBoolean(attributeItem.AttributeValue) != Convert.ToBoolean(savedValue))
                        {
                            changedAttrDictionary[attributeItem.Id.ToString()] = attributeItem.AttributeValue;
                        }
                    }
                    else if (Convert.ToString(attributeItem.AttributeValue) != Convert.ToString(savedValue))
                    {
                        changedAttrDictionary[attributeItem.Id.ToString()] = attributeItem.AttributeValue;
                    }
                }
            }

            if (changedAttrDictionary.Count > 0)
            {
               changedValsDictionary.Add("AttributeValues",changedAttrDictionary);
            }

            // Creating location from completed vertices
            if (LocationHasChanged || forceLocation)
            {
                // The whole location object is written, not only the vertices that changed.
                changedValsDictionary.Add("Location",CurrentFeature.LocationObject);
            }

            if (CurrentFeature.FeatureFlags != m_InitialFeatureFlags)
            {
                changedValsDictionary.Add("FeatureFlags", CurrentFeature.FeatureFlags);
            }

            // The two converters are passed so that date and time values inside the dictionaries
            // are written with their formatting.
            return JsonConvert.SerializeObject(changedValsDictionary, new DateJSONConverter(), new TimeJSONConverter());
        }

        private void InitializeAntennaMetadata()
        {
            foreach (var item in CurrentFeature.AttributesList)
            {
                // Only empty antenna-height metadata attributes get the app's default height;
                // values already set are kept.
                if (item.AttrDef.HasMetadata && item.AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM && item.AttributeValue == null)
                {
                    item.AttributeValue = AppSettings.AntennaHeightMeters;
                }
            }
        }

        public override void OnStart()
        {
            // No GNSS fix is known at start
            this.GNSSAvailable = false;
        }

        public override void OnSleep()
        {

        }

    }


}
