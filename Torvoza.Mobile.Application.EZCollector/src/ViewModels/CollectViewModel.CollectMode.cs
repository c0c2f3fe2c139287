using DotSpatial.Projections;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Common.Project;
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Library.AudioRecorder;
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Timer = System.Timers.Timer;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    partial class CollectViewModel : ViewModelBase
    {

        /// <summary>
        /// Initialize() is called when the CollectPage appears
        /// </summary>
        /// <param name="navigateTo"></param>
        public void Initialize(ICollectorNavigation navigateTo)
        {
            // The 'as' casts give null when the navigator lacks an interface. JavaScript calls
            // fall back to s_NoMap, but m_AlertMessage and m_ActionSheet do not.
            m_Navigator = navigateTo;
            m_AlertMessage = navigateTo as ICollectorAlertMessage;
            m_ActionSheet = navigateTo as ICollectorActionSheet;

            m_JS = navigateTo as IJavaSriptCommand;

            // Cleared under m_FeatureListLock so that no reader sees a half-emptied list.
            lock (m_FeatureListLock)
            {
                CurrentFeatureList.Clear();
                HasFeatures = false;
                SearchResultFeatureList.Clear();
            }

            // in order to have the latest value after resuming from sleep
            this.Manager.UtcTimeOffsetGPSAndDevice = TimeSpan.Zero;
            // Reset together with the offset, so the first position after resume is handled as a
            // first position again.
            m_FirstPositionReceived = false;

            // we will receive the Initialize notification on page load
            // therefore JavaScript functions can be called (if necessary)
            WebPageHasInitialized = false;

            // Clears collecting state left from before the page disappeared.
            CollectingStatusCurrentFeature.Reset();
        }

        /// <summary>
        /// MySelectedProject_OnProjectDataRead is called when the project is read,
        /// it could be at start up or when changing project.
        /// </summary>
        public async void MySelectedProject_OnProjectDataRead(object sender, EventArgs e)
        {
            // Throws InvalidCastException if raised with other event args.
            bool bProjectChanged = ((ProjectReadEventArgs)e).ProjectChanged;

            if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceInternalAPI)
            {
                if (((this.Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == GNSSSourceRestrictionDefinition.External) ||
                     (this.Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == GNSSSourceRestrictionDefinition.ExternalWithPP)))
                {
                    // Connection of type bluetooth would make no sense because the projet wants driver type to be external
                    // This is in free-text mode where there is AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceInternalAPI
                    // and the settings/GNSS are not defined by project.
                    GNSSManager.Singleton().Stop();

                    // Reverting to defaults
                    AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceNone;
                    AppSettings.GNSS.DriverType = GNSSDriverReceiverType.ceNone;
                }
            }

            // Runs after the internal-API check above, so settings already reverted there keep
            // ceNone.
            if (AppSettings.GNSS.GNSSDriverConnectionTypeIsExternal && (int)AppSettings.GNSS.DriverType < 100 &&
                (this.Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == GNSSSourceRestrictionDefinition.ExternalWithPP))
            {
                // Reverting to defaults.  A driver in store and forward (class < 100 means it was not blue tooth) cannot be used with post processing.
                GNSSManager.Singleton().Stop();
                AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceNone;
                AppSettings.GNSS.DriverType = GNSSDriverReceiverType.ceNone;
            }

            // Rebuilt from the project's feature classes on every read.
            m_HiddenFormIds.Clear();

            // Stops retries and resets the counter left from the previous project before features
            // are loaded again.
            if (m_MapLoadFeaturesRetryTimer.IsRunning)
            {
                m_MapLoadFeaturesRetryTimer.Stop();
            }

            m_MapLoadFeaturesRetryNumber = 0;

            // Hide features in selectedFeatureClassList (where visible is false)
            foreach (var FC in Manager.MySelectedProject.FeatureClassesList)
            {
                if (!FC.Visible)
                {
                    m_HiddenFormIds.Add(FC.FeatureClassID);
                }
            }

            // Only a project change resets the filter, so a re-read of the same project keeps it.
            if (bProjectChanged)
            {
                ResetFilter();
            }

            // The backup is read before features are drawn. It is processed only after the map and
            // the list are loaded.
            FeatureBackupStructure backedUpHistory = await GetBackedUpHistory();


            if (backedUpHistory != null)
            {
                string textToDisplay = "";

                if (backedUpData.History.JValues["Location"] != null && backedUpData.History.JValues["Location"].HasValues)
                {
                    textToDisplay = Resources.Language.Alert_Backup_Recover;
                }
                else
                {
                    textToDisplay = Resources.Language.Alert_Backup_Recover2;
                }

                // Run this code on the UI thread
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>

                    // Inform users that there are features in backup
                    await this.m_AlertMessage.DisplayAlertMessage(Resources.Language.Alert_Backup_Recover_Title,
                    textToDisplay,
                    Resources.Language.Alert_GenericOK, null)
                );

            }

            // Map first, then list. The backed-up history is applied last.
            await AddFeaturesOnMap(false);


            LoadFeaturesInList();

            if (backedUpHistory != null)
            {
                await ProcessBackedUpHistory(backedUpHistory);
            }


            // Centers only when the new project has no features and GNSS can give a position.
            if (bProjectChanged && this.CurrentFeatureList.Count == 0 && this.GNSSAvailable)
            {
                // center the map on the user when there are no features present for the new project
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand("centerMapOnUser(15)", false);
            }

            // Runs on every read, not only on project change.
            await AddWmsAndOfflineMaps(true);
            if (AppSettings.MapLabelsVisibility)
            {
                await AddLabelsToMap(null);
            }

            // Set the datum shift list for the GNSS position:
            datumShiftModelForPosition.SetModel(Manager.DatumShiftList?.Get(Manager.MySelectedProject.ProjectParameters.Presentation.Mapping.DatumName));

        }

        /// <summary>
        /// MySelectedProject_PropertyChanged is called when the session of the selected project changes (opens or closes).
        /// </summary>
        private void MySelectedProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Matched by string, so renaming the SessionIsOpen property silently stops this
            // handler.
            if (e.PropertyName == "SessionIsOpen")
            {
                // To make sure another trace is not resumed (from earlier project -- on Android) when restarting the app.
                // when a project is selected the trace is shown and removed when the session is closed (by selection the same project again for example)
                m_JS?.EvalJavaScriptCommand("resetTrace()", false);

                // The sender must be a ProjectItem, or the cast throws.
                if (((ProjectItem)sender).SessionIsOpen)
                {
                    m_GNSSHelper.CurrentSessionGUID = Manager.MySelectedProject.CurrentSession.SessionGUID;
                    m_GNSSHelper.CurrentProjectId = Manager.MySelectedProject.ID;

                    // Drivers numbered 100 and above get their commands resent once a session
                    // exists.
                    if (AppSettings.GNSS.GNSSDriverConnectionTypeIsExternal && (int)AppSettings.GNSS.DriverType >= 100
                        && Manager.MySelectedProject.CurrentSession != null)
                    {
                        // So the RTK/PPK is initialized with UserID
                        GNSSManager.Singleton().ResendCommands();
                    }

                    if (AppSettings.TraceVisibility)
                        m_JS?.EvalJavaScriptCommand("showTrace()", false);

                    if (AppSettings.GNSS.GNSSDriverConnectionTypeIsExternal)
                    {
                        // Set only for external receivers. The Android background service started
                        // here is stopped in the branch below when the session closes.
                        m_GNSSHelper.ActiveWhileAsleep = true;
                        if (Device.RuntimePlatform == Device.Android)
                            DependencyService.Get<IBackgroundLocationService>().Start();
                        if (((int)AppSettings.GNSS.DriverType >= 100) &&
                            (AppSettings.GNSS.ConnectedThrough == GNSSDriverConnectionType.ceBluetooth) &&
                            (Device.RuntimePlatform == Device.iOS))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // NOTE: if, after the call to KeepScreenOn, device goes to sleep, it will wake up and start redrawing the outword
                                // circle (that mean CollectingStatusCurrentFeature.AvgPositionNbSamples changed) and it will attempt to connect
                                // to repeater
                                DeviceDisplay.KeepScreenOn = true;
                            });

                            // Keep the screen awake otherwise the App goes to sleep - this supersedes m_GNSSHelper.ActiveWhileAsleep = true;
                        }
                    }
                }
                else
                {
                    // Clears the session GUID before ProcessPPData(null, true) is called.
                    m_GNSSHelper.CurrentSessionGUID = null;
                    m_GNSSHelper.ProcessPPData(null, true);
                    m_JS?.EvalJavaScriptCommand("hideTrace()", false);

                    if (AppSettings.GNSS.GNSSDriverConnectionTypeIsExternal)
                    {
                        m_GNSSHelper.ActiveWhileAsleep = false;
                        if (Device.RuntimePlatform == Device.Android)
                            DependencyService.Get<IBackgroundLocationService>().Stop();
                    }

                    // Always reset, because the iOS branch above may have turned it on. Changed on
                    // the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DeviceDisplay.KeepScreenOn = false;
                    });
                }
            }
        }

        /// <summary>
        /// CollectNewFeature()
        /// Starts the collection of a new feature, either a main feature or a nested feature.
        /// </summary>
        public async Task CollectNewFeature(FeatureDefinition FC, bool _IsNestedFeature = false, HistoryItem backupLastHistory = null)
        {
            // Also clears a pause left from an earlier nested feature.
            IsNestedFeature = _IsNestedFeature;
            m_ContinuousModeIsPaused = false;
            IsSavingFeature = IsSavingNestedFeature = false;

            if (IsNestedFeature)
            {
                Manager.NestedFeatureClass = FC;

                // StopCollect reads this flag to restart GNSS auto capture after the nested
                // feature ends.
                if (CollectingStatusCurrentFeature.Action == CollectActionEnum.COLLECTING_CONTINUOUS)
                {
                    // Continuous collection of the main feature resumes when the nested feature is done
                    m_ContinuousModeIsPaused = true;
                }

                // Any geometry collection running for the main feature is cancelled, and the 1 s
                // wait happens before the nested feature replaces CurrentFeature.
                if (CollectingStatusCurrentFeature.IsCollectingGNSS ||
                    CollectingStatusCurrentFeature.Action == CollectActionEnum.WAITING_FOR_TAP ||
                    CollectingStatusCurrentFeature.Action == CollectActionEnum.MOVING)
                {
                    CancelGeometryCollect();
                    await Task.Delay(1000);
                }
            }
            else
            {
                Manager.SelectedFeatureClass = FC;
                Manager.NestedFeatureClass = null;
            }

            // To prevent closing of session
            Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndLock);

            // The session locked above is the one the new feature is created in.
            SessionItem currentSession = Manager.MySelectedProject.CurrentSession;

            if (IsNestedFeature)
            {
                // While editing, CurrentFeature is the deep copy made in StartFeatureEdition with
                // the same GUID. Keeping it preserves unsaved edits of the main feature.
                if (CurrentFeature.FeatureGUID == MyFeature.FeatureGUID)
                {
                    m_CurrentFeatureCopy = CurrentFeature;
                }
                else
                {
                    m_CurrentFeatureCopy = MyFeature;
                }

                MyNestedFeature = new FeatureItem(FC, currentSession, Manager.MySelectedProject)
                {
                    Label = Resources.Language.Collecting_Title_NewNestedFeature
                };
                CurrentFeature = MyNestedFeature;
                // The nested feature gets its own status object, so the main status stays intact
                // for the return in StopCollect.
                CollectingStatusCurrentFeature = CollectingStatusNestedFeature;
                CollectingStatusCurrentFeature.Reset();
                CollectingStatusCurrentFeature.IsLineOrPolygon = CurrentFeature.FeatureClass.Geometry == GeometryType.Line || CurrentFeature.FeatureClass.Geometry == GeometryType.Polygon;
                CollectingStatusCurrentFeature.FeatureIsReadOnly = CurrentFeature.ReadOnly;

                SetInitialParametersForNestedCollection();
            }
            else
            {
                MyFeature = new FeatureItem(FC, currentSession, Manager.MySelectedProject);
                CurrentFeature = MyFeature;
                CollectingStatusCurrentFeature = CollectingStatusMainFeature;
                CollectingStatusCurrentFeature.Reset();
                CollectingStatusCurrentFeature.IsLineOrPolygon = CurrentFeature.FeatureClass.Geometry == GeometryType.Line || CurrentFeature.FeatureClass.Geometry == GeometryType.Polygon;
                CollectingStatusCurrentFeature.FeatureIsReadOnly = CurrentFeature.ReadOnly;

                SetInitialParametersForCollection();
            }

            // CreatedUserID is 0 when there is no current session.
            CurrentFeature.CreatedSessionGUID = Manager.MySelectedProject.CurrentSession?.SessionGUID;
            CurrentFeature.CreatedUserID = Manager.MySelectedProject.CurrentSession?.UserID ?? 0;

            // Applied after the initial parameters have been snapshotted, so recovered values
            // count against the new-feature state.
            if (backupLastHistory != null)
            {
                // Recover the feature from the backed up history
                HistoryToFeatureHelper.EditFeatureWithHistoryInfo(CurrentFeature, backupLastHistory);
                CurrentFeature.DeserializeAttributes();
            }

            // Runs last so metadata reflects any recovered history.
            CurrentFeature.UpdateMetadataAttributeValues();

            CanCollectOrEdit = true;

            if (IsNestedFeature)
            {
                MessagingCenter.Send(this, "GoToNestedFeatureCollectMode");
            }
            else
            {
                MessagingCenter.Send(this, "GoToCollectMode");
            }
        }

        /// <summary>
        /// StartFeatureEdition() 
        /// Main point of entry when editing from main menu or by selecting a feature and editing; not when
        /// collecting for the first time or nested features.
        /// Called directly from code (SubmitAction()) in some cases as part of the retake position from within
        /// the Select Action and also from the webkit via bridge and a "SubmitAction".
        /// </summary>
        public void StartFeatureEdition()
        {
            // Nothing happens when no feature is selected.
            if (MyFeature != null)
            {
                MyFeature.DeserializeLocation();
                MyFeature.DeserializeAttributes();

                // Make a deep copy
                CurrentFeature = new FeatureItem(MyFeature, this.Manager.MySelectedProject);
                CollectingStatusCurrentFeature = CollectingStatusMainFeature;


                // NOTE: Don't start to collect position just yet - we are still waiting for an action from the user.
                CollectingStatusCurrentFeature.Action = CollectActionEnum.NONE;

                CollectingStatusCurrentFeature.VertexEditMode = false;

                // Unknown geometry leaves CollectedStatus unchanged, and CanCollectOrEdit is
                // turned off below.
                if (CurrentFeature.FeatureClass.Geometry == GeometryType.Point)
                {
                    CollectingStatusCurrentFeature.IsLineOrPolygon = false;
                    CollectingStatusCurrentFeature.CollectedStatus = CollectStatusEnum.COLLECTED_POINT;
                }
                else if (CurrentFeature.FeatureClass.Geometry == GeometryType.Line)
                {
                    CollectingStatusCurrentFeature.IsLineOrPolygon = true;
                    CollectingStatusCurrentFeature.CollectedStatus = CollectStatusEnum.COLLECTED_LINE;
                }
                else if (CurrentFeature.FeatureClass.Geometry == GeometryType.Polygon)
                {
                    CollectingStatusCurrentFeature.IsLineOrPolygon = true;
                    CollectingStatusCurrentFeature.CollectedStatus = CollectStatusEnum.COLLECTED_POLY;
                }

                CollectingStatusCurrentFeature.CanChangeOffset = false;

                // The offset shown is that of the first location.
                if (CurrentFeature.LocationObject.Locations.Count > 0)
                {
                    CollectingStatusCurrentFeature.Offset = CurrentFeature.LocationObject.Locations[0].Position.Offset;
                }

                bool ForceReadOnly = false;

                Manager.SelectedFeatureClass = CurrentFeature.FeatureClass;

                // NOTE: Adding this until the actual Readonly made it into the feature project.
                ForceReadOnly = Manager.MySelectedProject.ProjectParameters.FeatureClasses.FirstOrDefault(x => x.Id == CurrentFeature.FeatureClass.FeatureClassID)?.ReadOnly ?? true;

                // The next assignment will be ignored if the feature class is read only in the project file
                MyFeature.ReadOnly = ForceReadOnly;

                // Read only and unknown geometry both block editing.
                CanCollectOrEdit = MyFeature.ReadOnly == false;

                if(MyFeature.FeatureClass.Geometry == GeometryType.Unknown)
                {
                    CanCollectOrEdit = false;
                }

                CollectingStatusCurrentFeature.FeatureIsReadOnly = MyFeature.ReadOnly;

                // To prevent closing of session
                Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndLock);

                ShowSaveButton = (MyFeature.ReadOnly == false);

                SetInitialParametersForCollection();

                // RETAKE_POSITION sends the hidden variant, and SetInitialParametersForCollection
                // above has already started a new GNSS point.
                if (lastSelectedFeatureAction == FeatureAction.RETAKE_POSITION)
                {
                    // Skip over the usually visible user interface (cancel, control pop up)
                    MessagingCenter.Send(this, "GoToCollectModeHidden");
                }
                else
                {
                    MessagingCenter.Send(this, "GoToCollectMode");
                }
            }
        }

        /// <summary>
        /// Executed when a main feature is collected or edited.
        /// </summary>
        public void SetInitialParametersForCollection()
        {
            // not doing this here anymore, it's done at the end of CollectNewFeature or when editing an existing feature
            WillExitCollectMode = false;
            PreviousGNSSLocation = null;
            IsNestedFeature = false;
            IsInCollectMode = CollectingStatusCurrentFeature.IsInCollectMode = true;

            FeatureGeometryType = CurrentFeature.FeatureClass.Geometry;

            string Content = SVGSymbolGenerator.GenerateSVGContent(CurrentFeature.FeatureClass.Symbology, 0, 0, false, RGBCubeTypeEnum.None,CurrentFeature.SymbolFillOverride);

            CurrentFeatureIcon = SvgImageSource.FromSvgString(Content, 0, 0);

            // store the initial attribute values
            InitialAttributeValues.Clear();

            try
            {
                // The order keeps Min ≤ Max at every step. 3 locations give Min -1, Max 2, Min 0.
                // 1 location gives Min -1, Max 0, Min -1.
                VertexSliderMin = -1;
                VertexSliderMax = CurrentFeature.LocationObject.Locations.Count > 1 ? (CurrentFeature.LocationObject.Locations.Count - 1) : 0;
                VertexSliderMin = CurrentFeature.LocationObject.Locations.Count > 1 ? 0 : -1;
            }
            catch (Exception Ex)
            {
            }

            // -1 when the feature has no locations yet.
            CollectingStatusCurrentFeature.CurrentVertexIndex = CurrentFeature.LocationObject.Locations.Count - 1;

            VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                if (CollectingStatusCurrentFeature.CurrentVertexIndex > 0)
                {
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex - 1;
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
                }
            }


            NbVerticesCurrent = CurrentFeature.LocationObject.Locations.Count;

            foreach (AttributeItem AttributeItem in CurrentFeature.AttributesList)
            {
                object AttributeValue = AttributeItem.AttributeValue;
                InitialAttributeValues[AttributeItem.Id] = AttributeValue;
            }

            LocationHasChanged = false;
            LocationMayChange = false;
            AttributeHasChanged = false;

            // Flags at the start, kept apart from CurrentFeature.FeatureFlags.
            m_InitialFeatureFlags = CurrentFeature.FeatureFlags;

            // Without point averaging, one position of 1 s is used, and the valid-position count
            // then applies.
            CaptureDuration = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.Duration : 1;
            NbValidObsForPosition = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.ValidPositions : 1;
            UseValidObsForPosition = !CurrentFeature.FeatureClass.RecordingParameters.PointAverage || (CurrentFeature.FeatureClass.RecordingParameters.PointAverageType == PointAverageType.ValidPositions);

            SetFeatureToAddOrEditOnMap(Content);


            // Auto capture only starts for a feature with no locations yet.
            if (CurrentFeature.LocationObject.Locations.Count == 0)
            {
                // Collection from zero
                if (CurrentFeature.FeatureClass.Geometry == GeometryType.Point && AppSettings.AutoGNSSCollect)
                {
                    Task.Run(async () =>
                    {
                        // Ran asynchronously in order to let the function return while the javascript code is executed
                        // if not the pin is not exactly placed at the same location
                        await StartNewGNSSPoint();
                    });
                }
                else if ((CurrentFeature.FeatureClass.Geometry == GeometryType.Line || CurrentFeature.FeatureClass.Geometry == GeometryType.Polygon) &&
                    AppSettings.AutoGNSSCollectLinePoly)
                {
                    StartGNSSAutoCapture();
                }
            }
            else if(lastSelectedFeatureAction == FeatureAction.RETAKE_POSITION)
            {
                // Add new point at start
                Task.Run(async () =>
                {
                    // Ran asynchronously in order to let the function return while the javascript code is executed
                    // if not the pin is not exactly placed at the same location
                    await StartNewGNSSPoint();
                });
            }
        }

        /// <summary>
        /// Executed when a nested feature is collected.
        /// </summary>
        public void SetInitialParametersForNestedCollection()
        {
            // not doing this here anymore, it's done at the end of CollectNewFeature or when editing an existing feature
            WillExitCollectMode = false;

            // Must be set before the snapshot below, since StopCollect branches on it.
            IsNestedFeature = true;

            FeatureGeometryType = CurrentFeature.FeatureClass.Geometry;

            string Content = SVGSymbolGenerator.GenerateSVGContent(CurrentFeature.FeatureClass.Symbology);
            CurrentNestedFeatureIcon = SvgImageSource.FromSvgString(Content);

            try
            {
                VertexSliderMin = -1;
                VertexSliderMax = CurrentFeature.LocationObject.Locations.Count > 1 ? (CurrentFeature.LocationObject.Locations.Count - 1) : 0;
                VertexSliderMin = CurrentFeature.LocationObject.Locations.Count > 1 ? 0 : -1;
            }
            catch (Exception Ex)
            {
            }

            CollectingStatusCurrentFeature.CurrentVertexIndex = CurrentFeature.LocationObject.Locations.Count - 1;

            VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;

            NbVerticesCurrent = CurrentFeature.LocationObject.Locations.Count;

            // The main feature's edit-tracking state is saved before it is overwritten below.
            // RestoreParametersForMainFeature copies it back.
            StoredInitialAttributeValues = new Dictionary<int, object>(InitialAttributeValues);
            m_StoredLocationHasChanged = LocationHasChanged;
            m_StoredAttributeHasChanged = AttributeHasChanged;
            m_StoredInitialFeatureFlags = m_InitialFeatureFlags;
            m_StoredEditGeometryMode = CollectingStatusCurrentFeature.EditGeometryMode;

            // store the initial attribute values
            InitialAttributeValues.Clear();

            foreach (AttributeItem AttributeItem in CurrentFeature.AttributesList)
            {
                object AttributeValue = AttributeItem.AttributeValue;
                InitialAttributeValues[AttributeItem.Id] = AttributeValue;
            }

            LocationHasChanged = false;
            LocationMayChange = false;
            AttributeHasChanged = false;

            m_InitialFeatureFlags = CurrentFeature.FeatureFlags;

            CaptureDuration = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.Duration : 1;
            NbValidObsForPosition = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.ValidPositions : 1;
            UseValidObsForPosition = !CurrentFeature.FeatureClass.RecordingParameters.PointAverage || (CurrentFeature.FeatureClass.RecordingParameters.PointAverageType == PointAverageType.ValidPositions);

            // No symbol content is passed for a nested feature.
            SetFeatureToAddOrEditOnMap(null);

            // Unlike the main feature, nested auto capture also needs GNSS to be available.
            if (CurrentFeature.LocationObject.Locations.Count == 0 && GNSSAvailable && CurrentFeature.FeatureClass.Geometry == GeometryType.Point && AppSettings.AutoGNSSCollect)
            {
                Task.Run(async () =>
                {
                    // Ran asynchronously in order to let the function return while the javascript code is executed
                    // if not the pin is not exactly placed at the same location
                    await StartNewGNSSPoint();
                });
            }
        }

        /// <summary>
        /// Executed when a nested feature is cancelled, goes back to the main feature (e.g. dropping a vertex in a bus stop after drawing a road)
        /// </summary>
        public async Task RestoreParametersForMainFeature(string nestedFeatureCreatedDateTime)
        {
            // Not doing this here anymore, it's done at the end of CollectNewFeature or when editing an existing feature
            WillExitCollectMode = false;

            FeatureGeometryType = CurrentFeature.FeatureClass.Geometry;

            Manager.NestedFeatureClass = null;

            IsNestedFeature = false;

            try
            {
                VertexSliderMin = -1;
                VertexSliderMax = CurrentFeature.LocationObject.Locations.Count > 1 ? (CurrentFeature.LocationObject.Locations.Count - 1) : 0;
                VertexSliderMin = CurrentFeature.LocationObject.Locations.Count > 1 ? 0 : -1;
            }
            catch (Exception Ex)
            {
            }

            NbVerticesCurrent = CurrentFeature.LocationObject.Locations.Count;

            // Expects CollectingStatusCurrentFeature to be the main status again, as StopCollect
            // sets it before calling.
            VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                if (CollectingStatusCurrentFeature.CurrentVertexIndex > 0)
                {
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex - 1;
                    VertexSliderValue = CollectingStatusCurrentFeature.CurrentVertexIndex;
                }
            }

            // Copied so that later edits to InitialAttributeValues leave the stored snapshot
            // intact.
            InitialAttributeValues = new Dictionary<int, object>(StoredInitialAttributeValues);
            LocationHasChanged = m_StoredLocationHasChanged;
            AttributeHasChanged = m_StoredAttributeHasChanged;
            m_InitialFeatureFlags = m_StoredInitialFeatureFlags;
            CollectingStatusCurrentFeature.EditGeometryMode = m_StoredEditGeometryMode;

            CaptureDuration = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.Duration : 1;
            NbValidObsForPosition = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.ValidPositions : 1;
            UseValidObsForPosition = !CurrentFeature.FeatureClass.RecordingParameters.PointAverage || (CurrentFeature.FeatureClass.RecordingParameters.PointAverageType == PointAverageType.ValidPositions);

            // Update display of the main feature being edited
            await (m_JS ?? s_NoMap).EvalJavaScriptCommand(string.Format("setFeatureToAddOrEdit(\"{0}\")", CurrentFeature.FeatureGUID), false);

            if (CurrentFeature.LocationObject.Locations.Count > 0)
            {
                // refresh the location
                string Command = String.Format("setVertexMarker(\"{0}\",{1},{2})", CurrentFeature.FeatureGUID,
                    CollectingStatusCurrentFeature.CurrentVertexIndex,
                    CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false");
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand(Command, false);
            }

            // Restore deferred new points
            if (MyNestedFeature != null && MyNestedFeature.LocationObject.Locations.Count > 0 && nestedFeatureCreatedDateTime != null)
            {
                // An empty creation time is taken from the nested feature.
                if (CurrentFeature.CreatedUtcDateTime == "")
                {
                    CurrentFeature.CreatedUtcDateTime = nestedFeatureCreatedDateTime;
                    CurrentFeature.UpdateCreatedTimeMetadata();
                }

                // A copy is packed and added, leaving the nested feature's location untouched.
                LocationItem received = new LocationItem(MyNestedFeature.LocationObject.Locations[0]);
                received.PackVertices();
                EditPointInFeature(CollectingEditAction.collectingAddPoint, received);
            }

        }

        /// <summary>
        /// StopCollect, usually called from the Stop button to exit from a feature collection or edit.
        /// </summary>
        public async Task StopCollect(bool wasCancelled = false)
        {

            WillExitCollectMode = true;

            // Cancelling prompts only when something changed or the feature is new. Declining
            // returns before the mutex is taken.
            if (wasCancelled && (LocationHasChanged || AttributeHasChanged || CurrentFeature.IsBeingCreated))
            {
                string title = (CurrentFeature.Label == Resources.Language.Collecting_Title_NewFeature || CurrentFeature.Label == Resources.Language.Collecting_Title_NewNestedFeature) ?
                Resources.Language.Alert_Discard_Feature :
                Resources.Language.Alert_Discard_Changes;

                var cancelledFeature = await this.m_AlertMessage.DisplayAlertMessage(
                    title,
                    Resources.Language.Collecting_FeatureCancel_Msg, Resources.Language.Alert_Discard, Resources.Language.Alert_GenericCancel);

                if (!cancelledFeature)
                {
                    WillExitCollectMode = false;
                    return;
                }
            }

            // Serializes exit with feature saving. The finally releases it on every path.
            await m_MutexFeatureSave.WaitAsync();

            try
            {
                if (IsInCollectMode)
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand(String.Format("removeFeatureToAddOrEdit(\"{0}\")", CurrentFeature.FeatureGUID), false);

                this.CancelGeometryCollect();


                await FileMngr.DeleteAllCandidateAttributeFiles();

                if (IsNestedFeature)
                {
                    // remove the selected vertex (last added nested feature)
                    if (CurrentFeature.LocationObject.Locations.Count > 0)
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand(String.Format("deletePointInFeature(\"{0}\",{1})", MyFeature.FeatureGUID,
                            (CollectingStatusMainFeature.CurrentVertexIndex + 1)), false);

                    // Null on cancel, so the restore does not add the nested location.
                    string createdUtcDateTime = !wasCancelled ? CurrentFeature.CreatedUtcDateTime : null;

                    // Restore last write time from nested feature when the collect mode returns is restored to the parent feature.
                    var lastNFCWriteDate = CurrentFeature.LocationObject.NFCWrite?.DateTimeUTCAsDateTime;

                    // We don't need the nested feature anymore, revert to previous
                    CurrentFeature = (m_CurrentFeatureCopy != null) ? m_CurrentFeatureCopy : MyFeature;
                    CollectingStatusCurrentFeature = CollectingStatusMainFeature;
                    await RestoreParametersForMainFeature(createdUtcDateTime);

                    MyNestedFeature = null;

                    MessagingCenter.Send(this, "GoToParentFeatureCollectMode");

                    // Continuous capture of the main feature resumes here. On iOS with the higher
                    // driver types it starts 3 s later when the last write was under 5 s ago.
                    if (m_ContinuousModeIsPaused)
                    {
                        // Weakness in iOS keeping location updates from the BT receiver.
                        // Ensures that there is some delay between location updates.
                        if (Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.iOS &&
                            (int)AppSettings.GNSS.DriverType >= (int)GNSSDriverReceiverType.ceDalnofenPP &&
                            lastNFCWriteDate != null &&
                            (DateTime.UtcNow - lastNFCWriteDate) < TimeSpan.FromSeconds(5.0))
                        {
                            // Delay start
                            await Task.Delay(3000);
                        }

                        StartGNSSAutoCapture();
                    }

                    m_ContinuousModeIsPaused = false;
                }
                else
                {
                    // Leaving a main feature unlocks the session that CreateNewIfNeededAndLock
                    // locked.
                    IsInCollectMode = CollectingStatusCurrentFeature.IsInCollectMode = false;
                    this.ShutUpAlarms();
                    CollectingStatusCurrentFeature.IsCollectingGNSS = false;

                    Manager.MySelectedProject.UnlockSession();

                    MessagingCenter.Send(this, "LeaveCollectMode");
                }

                // Runs for both nested and main exits.
                AvgPosition.Reset();

                // If collection is aborted, history can be removed but if the history is saved it stays until the note is properly saved.
                await FileMngr.DeleteLastHistoryBackup(Manager.MySelectedProject.ID);
                backedUpData = null;

                if (recorderHelper.IsRecording)
                {
                    recorderHelper.StopAndDiscardRecording();
                }

                return;
            }
            catch (Exception Error)
            {
                return;
            }
            finally
            {
                m_MutexFeatureSave.Release();
            }
        }

    }
}
