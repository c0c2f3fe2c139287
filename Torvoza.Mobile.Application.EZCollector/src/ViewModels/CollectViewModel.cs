/*
 * Holds the state and event wiring of the collect screen's view model. There are two feature
 * slots, main and nested, each with its own collecting-status object, plus audio players, manager
 * singletons and filter state. The constructor points the current feature and status at the main
 * slot, then loads the embedded sounds and the HTML map template. It subscribes to status events
 * that drive the geometry label, the no-GNSS alarm, progress visibility, background location and
 * vertex selection, and builds the commands. It also subscribes to manager and MessagingCenter
 * messages, which become JavaScript calls on the map, list refreshes or session-close timing.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Views;
using Torvoza.Mobile.Application.EZCollector.Views.Collect;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Library.GNSSDriver;
using GeoJSON.Net.Geometry;
using Plugin.SimpleAudioPlayer;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    partial class CollectViewModel : ViewModelBase
    {
        /// <summary>
        /// Both attribute dictionaries start empty, so readers never meet a null dictionary before
        /// the first feature is loaded.
        /// </summary>
        private Dictionary<int, object> InitialAttributeValues { get; set; } = new Dictionary<int, object>();
        private Dictionary<int, object> StoredInitialAttributeValues { get; set; } = new Dictionary<int, object>();

        /// <summary>
        /// The two feature slots; the constructor makes CurrentFeature refer to MyFeature, so the
        /// main slot is the active one at start.
        /// </summary>
        public FeatureItem MyFeature { get; set; } = new FeatureItem();
        public FeatureItem MyNestedFeature { get; set; } = new FeatureItem();

        /// <summary>
        /// Each slot has its own status object and both get near-identical handlers, but several
        /// handlers read CollectingStatusCurrentFeature rather than their own sender, so an event
        /// from one slot can react to the other slot's state.
        /// </summary>
        public CollectingStatusItem CollectingStatusMainFeature { get; set; } = new CollectingStatusItem();
        public CollectingStatusItem CollectingStatusNestedFeature { get; set; } = new CollectingStatusItem();
        /// <summary>
        /// Form ids hidden through the FormVisibilityChanged message; the IndexOf checks keep it
        /// free of duplicates, and showing a form removes its id again.
        /// </summary>
        readonly List<int> m_HiddenFormIds = new List<int>();

        bool m_ShowSaveButton = true;
        bool m_SnapModeIsOn = true;

        private int CaptureDuration { get; set; } = 1;
        private int NbValidObsForPosition { get; set; } = 1;

        /// <summary>
        /// The three players are created here, and the constructor loads them: both alarms loop
        /// until stopped and the success sound plays once. If loading throws, the players stay
        /// without a sound.
        /// </summary>
        Plugin.SimpleAudioPlayer.ISimpleAudioPlayer alarmPlayerNoGNSS = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
        Plugin.SimpleAudioPlayer.ISimpleAudioPlayer alarmPlayerBadQuality = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
        Plugin.SimpleAudioPlayer.ISimpleAudioPlayer successPlayer = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();

        internal SoundRecorderHelper recorderHelper = new SoundRecorderHelper();

        private readonly CollectManager Manager = CollectManager.Instance();

        /// <summary>
        /// Filled from the embedded HTML resource in the constructor; it keeps its initial value if
        /// reading the resource throws.
        /// </summary>
        string htmlTemplate = "";

        private DatumShiftModelForPosition datumShiftModelForPosition = new DatumShiftModelForPosition();

        private readonly FileManager FileMngr = FileManager.Instance();

        private readonly WebServicesManager webMng = WebServicesManager.Instance();

        Color m_GeometryValidTextColor = Color.Black;
        Color m_NestedGeometryValidTextColor = Color.Black;

        private string m_FilterStatus = Torvoza.Mobile.Application.EZCollector.Resources.Language.Collect_FeatureFilter_TapToFilter;
        private string m_SearchResultsLabel = "";
        private string m_WebViewNavigatingUrl = "";
        /// <summary>
        /// Replaced on each FeaturesFiltered message by the received features, ordered newest
        /// LastUtcDateTime first.
        /// </summary>
        private List<FeatureItem> filteredFeatures = new List<FeatureItem>();

        #region command

        private string m_CollectStatusMessage = "";
        private string m_CollectNestedStatusMessage = "";

        private bool m_CanCollectOrEdit = true;

        private double m_VertexSliderMin = -1;

        #endregion

        /// <summary>
        /// navigateTo is cast with "as" to the alert, action sheet and JavaScript interfaces, so
        /// any interface it does not implement leaves that field null. Map calls then fall back to
        /// s_NoMap through the "??" operator.
        /// </summary>
        public CollectViewModel(ICollectorNavigation navigateTo)
        {
            m_GNSSHelper = GNSSHelperClient.Singleton();

            m_Navigator = navigateTo;
            m_AlertMessage = navigateTo as ICollectorAlertMessage;
            m_ActionSheet = navigateTo as ICollectorActionSheet;

            m_JS = navigateTo as IJavaSriptCommand;

            AppSettings = EZCollector.Settings.Application.Singleton();

            CurrentFeatureList = new ObservableCollectionFast<FeatureItem>();
            SearchResultFeatureList = new ObservableCollectionFast<FeatureItem>();

            // The current feature and current status must start on the main slot, because the
            // status handlers and several commands below read the "current" members.
            CurrentFeature = MyFeature;
            this.CollectingStatusCurrentFeature = this.CollectingStatusMainFeature;
            // Each tick calls AddFeaturesOnMap(false) while the retry counter is below 10 and
            // increments it; once the counter reaches 10, the next tick stops the timer. Starting
            // from 0, this gives ten load attempts. The timer is only created here, not started.
            this.m_MapLoadFeaturesRetryTimer = new CancellableTimer(TimeSpan.FromSeconds(1), async () =>
            {
                if (this.m_MapLoadFeaturesRetryNumber < 10)
                {
                    await AddFeaturesOnMap(false);
                    ++m_MapLoadFeaturesRetryNumber;
                }
                else
                {
                    this.m_MapLoadFeaturesRetryTimer.Stop();
                }
            }, true); // repeats every second so as to wait for map to be initialized.

            // Fires once after 10 seconds. It re-checks that the app is not collecting and the
            // session is still open, because either can change during the wait. The timer is
            // started on GNSS disconnection and stopped on reconnection in the
            // GNSSReceiverStatusUpdate handler.
            this.m_CloseSessionTimer = new CancellableTimer(TimeSpan.FromSeconds(10), () =>
            {
                if (!this.IsInCollectMode && this.Manager.MySelectedProject.CurrentSession != null && !Manager.MySelectedProject.CurrentSession.Closed)
                {
                    this.Manager.MySelectedProject.CloseSession();
                }
            });

            // All four resources are loaded inside one try block, so an exception at any step
            // skips the remaining ones. For example, a failure loading alarm2 leaves the success
            // sound and the HTML template unloaded, and the exception is swallowed.
            try
            {
                // the different sound for the alarm (GNSS is off / bad accuracy)
                Assembly assembly = typeof(CollectPage).GetTypeInfo().Assembly;
                Stream audioStream = assembly.GetManifestResourceStream("Torvoza.Mobile.Application.EZCollector.Resources.alarm1.wav");
                this.alarmPlayerNoGNSS.Load(audioStream);
                this.alarmPlayerNoGNSS.Volume = 1;
                this.alarmPlayerNoGNSS.Loop = true;


                // alarm when GNSS accuracy is bad, e.g. GPS only is and RTK
                // mode and still collecting with GPS only..
                Stream audioStreamBad = assembly.GetManifestResourceStream("Torvoza.Mobile.Application.EZCollector.Resources.alarm2.wav");
                this.alarmPlayerBadQuality.Load(audioStreamBad);
                this.alarmPlayerBadQuality.Volume = 1;
                this.alarmPlayerBadQuality.Loop = true;


                // the different sound when the GNSS feature is collected
                Stream successAudioStream = assembly.GetManifestResourceStream("Torvoza.Mobile.Application.EZCollector.Resources.success1.wav");
                this.successPlayer.Load(successAudioStream);
                this.successPlayer.Volume = 1;
                this.successPlayer.Loop = false;


                // read main template for the web view
                using (StreamReader sr = new StreamReader(assembly.GetManifestResourceStream("Torvoza.Mobile.Application.EZCollector.Resources.html.OnPOZTemplate.html")))
                {
                    this.htmlTemplate = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }


            // Refreshes the label, then plays the looping alarm only when GNSS is unavailable,
            // collect mode is on and the current status is collecting GNSS. The IsPlaying check
            // avoids restarting a sound that is already looping, and any other state stops it.
            this.CollectingStatusMainFeature.OnActionChanged += (sender, e) =>
            {
                this.UpdateGeometryStatusLabel();

                if (!this.m_GNSSAvailable && this.IsInCollectMode && this.CollectingStatusCurrentFeature.IsCollectingGNSS)
                {
                    if (!this.alarmPlayerNoGNSS.IsPlaying)
                    {
                        this.alarmPlayerNoGNSS.Play();
                    }
                }
                else
                {
                    if (this.alarmPlayerNoGNSS.IsPlaying)
                    {
                        this.alarmPlayerNoGNSS.Stop();
                    }
                }
            };

            // Same logic as the main-slot handler. It also tests CollectingStatusCurrentFeature,
            // so whichever slot is current decides the alarm.
            this.CollectingStatusNestedFeature.OnActionChanged += (sender, e) =>
            {
                this.UpdateGeometryStatusLabel();

                if (!this.m_GNSSAvailable && this.IsInCollectMode && this.CollectingStatusCurrentFeature.IsCollectingGNSS)
                {
                    if (!this.alarmPlayerNoGNSS.IsPlaying)
                    {
                        this.alarmPlayerNoGNSS.Play();
                    }
                }
                else
                {
                    if (this.alarmPlayerNoGNSS.IsPlaying)
                    {
                        this.alarmPlayerNoGNSS.Stop();
                    }
                }
            };

            // Toggling edit-geometry mode on either slot only needs the status label refreshed.
            this.CollectingStatusMainFeature.OnEditGeometryModeChanged += (sender, e) =>
            {
                this.UpdateGeometryStatusLabel();
            };

            this.CollectingStatusNestedFeature.OnEditGeometryModeChanged += (sender, e) =>
            {
                this.UpdateGeometryStatusLabel();
            };

            // The progress indicator is shown only while a GNSS point is being captured and the
            // current feature class uses point averaging. When capture ends, it is hidden from a
            // background task after a 1-second delay, so it stays visible briefly after the
            // capture.
            this.CollectingStatusMainFeature.OnCollectingGNSSPointChanged += (sender, e) =>
            {
                if (this.CollectingStatusMainFeature.IsCollectingGNSSPoint && this.CurrentFeature.FeatureClass.RecordingParameters.PointAverage)
                {
                    this.CollectProgressIsVisible = true;
                }
                else
                {
                    if (this.CollectProgressIsVisible)
                    {
                        Task.Run(async () =>
                        {
                            await Task.Delay(1000);
                            this.CollectProgressIsVisible = false;
                        });
                    }
                }
            };

            // Unlike the main slot, the nested ring is shown whenever a GNSS point is being
            // captured, with no point-averaging check, and is hidden with the same 1-second delay.
            this.CollectingStatusNestedFeature.OnCollectingGNSSPointChanged += (sender, e) =>
            {
                if (this.CollectingStatusNestedFeature.IsCollectingGNSSPoint)
                {
                    this.CollectRingNestedIsVisible = true;
                }
                else
                {
                    if (this.CollectRingNestedIsVisible)
                    {
                        Task.Run(async () =>
                        {
                            await Task.Delay(1000);
                            this.CollectRingNestedIsVisible = false;
                        });
                    }
                }
            };

            // Both slots share one handler, which finds the right status object by casting the
            // sender.
            this.CollectingStatusMainFeature.OnCollectingGNSSChanged += this.CollectingStatusCurrentFeature_OnCollectingGNSSChanged;
            this.CollectingStatusNestedFeature.OnCollectingGNSSChanged += this.CollectingStatusCurrentFeature_OnCollectingGNSSChanged;

            // Leaving vertex edit mode turns off edit-geometry mode and selects the last vertex,
            // for example index 2 when there are 3 locations; with no locations, no vertex is
            // selected. Entering it sets edit-geometry mode on the current status and reselects
            // its current vertex index.
            this.CollectingStatusMainFeature.OnEditVertexModeChanged += (sender, e) =>
            {
                bool editVertex = this.CollectingStatusMainFeature.VertexEditMode;
                if (!editVertex)
                {
                    this.CollectingStatusMainFeature.EditGeometryMode = false;
                    if (this.CurrentFeature.LocationObject.Locations.Count > 0)
                    {
                        this.SetVertexAtIndex(this.CurrentFeature.LocationObject.Locations.Count - 1);
                    }
                }
                else
                {
                    this.CollectingStatusCurrentFeature.EditGeometryMode = true;
                    this.SetVertexAtIndex(this.CollectingStatusCurrentFeature.CurrentVertexIndex);
                }
            };

            // Nested counterpart. It still counts vertices from CurrentFeature's locations and
            // reads the vertex index from the current status.
            this.CollectingStatusNestedFeature.OnEditVertexModeChanged += (sender, e) =>
            {
                bool editVertex = this.CollectingStatusNestedFeature.VertexEditMode;
                if (!editVertex)
                {
                    this.CollectingStatusNestedFeature.EditGeometryMode = false;
                    if (this.CurrentFeature.LocationObject.Locations.Count > 0)
                    {
                        this.SetVertexAtIndex(this.CurrentFeature.LocationObject.Locations.Count - 1);
                    }
                }
                else
                {
                    this.CollectingStatusNestedFeature.EditGeometryMode = true;
                    this.SetVertexAtIndex(this.CollectingStatusCurrentFeature.CurrentVertexIndex);
                }
            };

            // Both add commands call CollectNewFeature, and the boolean chooses between the nested
            // and the main slot.
            AddFeatureCommand = new Command<FeatureDefinition>(async (FeatureDefinition FeatureClass) =>
            {
                await CollectNewFeature(FeatureClass, false, null);
            });

            AddNestedFeatureCommand = new Command<FeatureDefinition>(async (FeatureDefinition FeatureClass) =>
            {
                await CollectNewFeature(FeatureClass, true, null);
            });

            CommandStartGNSSAuto = new Command(async () =>
            {
                await StartGNSSAutoCaptureClicked();
            });

            CommandStartNewGNSSPoint = new Command(async () =>
            {
                await this.StartNewGNSSPoint();
            });

            CommandRecaptureGNSSPoint = new Command(async () =>
            {
                await this.RecaptureGNSSPoint();
            });

            // These commands bind directly to methods, with no extra guarding.
            CommandTapMap = new Command(this.StartWaitingForMapTap);

            CommandToggleEditMode = new Command(() =>
            {
                this.CollectingStatusCurrentFeature.EditGeometryMode = !this.CollectingStatusCurrentFeature.EditGeometryMode;
            });

            CommandDeletePoint = new Command(this.DeletePoint);

            this.CommandEditCoordinates = new Command(this.ShowCoordinateInputPopup);
            this.CommandAddOffset = new Command(this.ShowOffsetInputPopup);

            CommandMoveVertexMinus = new Command(this.MoveVertexMinus);
            CommandMoveVertexPlus = new Command(this.MoveVertexPlus);
            CommandConfirmFeature = new Command(async () => await this.ConfirmFeature());

            this.CommandNoGNSS = new Command(this.NoGNSSTapped);
            this.CommandSliderDragCompleted = new Command(this.SliderValueChangedByDragging);

            // Runs only when none of the three tap flags is set, then sets its own flag. Any
            // exception from CancelOrKeepGeometry is swallowed, and the finally block clears the
            // flag only after 500 ms, so repeated taps within that window are ignored.
            CommandCancelGeometryCollectWhileInAlarm = new Command(async () =>
            {
                if (!this.m_UserTappedCancelOrKeepPoint && !this.m_UserTappedCollectGNSSManual && !this.m_UserTappedRecollectGNSSManual)
                {
                    this.m_UserTappedCancelOrKeepPoint = true;

                    try
                    {
                        await this.CancelOrKeepGeometry(false);
                    }
                    catch
                    {

                    }
                    finally
                    {
                        await Task.Delay(500);
                        this.m_UserTappedCancelOrKeepPoint = false;
                    }
                }
            });

            this.CommandGoToGNSSStatus = new Command(() =>
            {
                this.m_Navigator.NavigateTo("GNSSStatus", null);
            });

            this.CommandCloseDistanceToMode = new Command(this.CloseDistanceToFeatureMode);

            this.CommandOpenFeatureFilterPage = new Command(() =>
            {
                this.m_Navigator.NavigateTo("FeatureFilterPage", null);
            });

            this.ResetFilterCommand = new Command(this.ResetFilter);

            // subscribe to some event of the data set manager
            this.Manager.OnFormChanged += async (sender, e) =>
            {
                SymbologyChangedEventArgs args = e as SymbologyChangedEventArgs;
                await this.ChangeFormInMap(args.FormId);
            };

            this.Manager.MySelectedProject.PropertyChanged += this.MySelectedProject_PropertyChanged;

            #region Messaging Center Subscriptions 

            // wms or base map changed notifications
            MessagingCenter.Subscribe<MapsSelectorPage>(this, "WmsOrOfflineMapChanged",   async (sender) =>
            {
                // WMS or offline map changes re-add those layers through
                // AddWmsAndOfflineMaps(false).
                await this.AddWmsAndOfflineMaps(false);
            });

            MessagingCenter.Subscribe<MapsSelectorPage>(this, "BaseMapChanged",  async (sender) =>
            {
                // The base map setting is cast to BaseMapProvider, and its member name is passed
                // quoted as the argument of setTileProvider.
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand(String.Format("setTileProvider('{0}')", Enum.GetName(typeof(BaseMapProvider), (BaseMapProvider)AppSettings.BaseMap)));
            });


            // changes in visibility of trace, or certain tools
            MessagingCenter.Subscribe<MapsSelectorPage, bool>(this, "TraceVisibilityChanged", async (sender, arg) =>
            {
                if (arg)
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("showTrace()");
                }
                else
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("hideTrace()");
                }
            });

            MessagingCenter.Subscribe<MapsSelectorPage, bool>(this, "ZoomControlVisibilityChanged", async (sender, arg) =>
            {
                if (arg)
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("addZoomControl()");
                }
                else
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("removeZoomControl()");
                }
            });

            MessagingCenter.Subscribe<MapsSelectorPage, bool>(this, "MeasureToolVisibilityChanged", async (sender, arg) =>
            {
                if (arg)
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("addMeasureTool()");
                }
                else
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("removeMeasureTool()");
                }
            });


            // on/off feature labels
            MessagingCenter.Subscribe<MapsSelectorPage, bool>(this, "MapLabelsVisibilityChanged", async (sender, arg) =>
            {
                // Turning labels on re-adds them through AddLabelsToMap(null), while turning them
                // off clears them all with one JavaScript call.
                if (arg)
                {
                    await this.AddLabelsToMap(null);
                }
                else
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("removeAllLabels()");
                }
            });

            // change map back to its state before last collect of a feature
            MessagingCenter.Subscribe<MainView>(this, "CancelCollect", async (sender) =>
            {
                await this.StopCollect(true);
            });

            MessagingCenter.Subscribe<Views.Project.ProjectPage>(this, "CancelCollect", async (sender) =>
            {
                await this.StopCollect(true);
            });
            
            // location is received from GNSSHelper in background
            MessagingCenter.Subscribe<LocationItem>(this, "ReceivedLocation", this.LocationReceived);

            // GNSS interruption
            MessagingCenter.Subscribe<GNSSHelperClient>(this, "GNSSDataInterrupted", async (sender) =>
            {
                this.GNSSAvailable = false;

                // no more position
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand("removeUserMarker()");
            });

            // symbology visibility (forms)
            MessagingCenter.Subscribe<MapsSelectorPage, Dictionary<int, bool>>(this, "FormVisibilityChanged", async (sender, arg) =>
            {
                foreach (KeyValuePair<int, bool> kvp in arg)
                {
                    int formId = kvp.Key;
                    if (kvp.Value)
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand(String.Format("showForm({0})", formId));

                        // Remove this form id from the list of hidden forms
                        int index = m_HiddenFormIds.IndexOf(formId);
                        if (index != -1)
                        {
                            m_HiddenFormIds.RemoveAt(index);
                        }
                    }
                    else
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand(String.Format("hideForm({0})", formId));

                        // Add this form id to the list of hidden forms
                        if (m_HiddenFormIds.IndexOf(formId) == -1)
                        {
                            m_HiddenFormIds.Add(formId);
                        }
                    }
                }

                // Apply features filtering
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadFeaturesInList();
                });
            });


            // GNSS device status updates.
            MessagingCenter.Subscribe<GNSSHelperClient, GNSSDriverStatus>(this, "GNSSReceiverStatusUpdate", (sender, status) =>
            {
                // if device got disconnected, close current session - but only if app is in background (not in collect). 
                if (status == GNSSDriverStatus.ceDriverStopped || status == GNSSDriverStatus.ceError_UnableToConnect || status == GNSSDriverStatus.ceDisconnected)
                {
                    if (!this.IsInCollectMode && this.Manager.MySelectedProject.CurrentSession != null && !Manager.MySelectedProject.CurrentSession.Closed)
                    {
                        if (!this.m_CloseSessionTimer.IsRunning)
                        {
                            this.m_CloseSessionTimer.Start();
                        }
                    }
                }

                // If device is reconnected - then stop timer. will close project if not in collection mode. 
                if (status == GNSSDriverStatus.ceConnected)
                {
                    this.m_CloseSessionTimer.Stop();
                }
            });

            // The background service has either been cancelled or stopped for some reason, so respect that and ignore GNSS.
            MessagingCenter.Subscribe<GNSSHelperClient>(this, "BackgroundProcessTerminated", (sender) =>
            {
                this.m_GNSSHelper.ActiveWhileAsleep = false;

                if (Device.RuntimePlatform == Device.Android)
                {
                    DependencyService.Get<IBackgroundLocationService>().Stop();
                }

                this.ShutUpAlarms();
            });


            // on/off measurement units and settings
            MessagingCenter.Subscribe<MeasurementsView>(this, "MeasurementSettingsChanged", sender =>
            {
                this.SetVertexAtIndex(this.CollectingStatusCurrentFeature.CurrentVertexIndex);

                this.NavData.IsImperial = (this.Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial || this.Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey);
                this.datumShiftModelForPosition.SetModel(this.Manager.DatumShiftList?.Get(this.Manager.MySelectedProject.ProjectParameters.Presentation.Mapping.DatumName));

            });



            // View feature filter
            MessagingCenter.Subscribe<FeatureFilterPage, IEnumerable<FeatureItem>>(this, "FeaturesFiltered", (sender, filteredFeatures) =>
            {
                this.filteredFeatures = filteredFeatures.OrderByDescending(x => x.LastUtcDateTime).ToList();
                this.ApplyFilteredFeatures();
                MessagingCenter.Send(this, "NbOfResultsForFilter", this.SearchResultFeatureList.Count);
            });

            // View feature filter
            MessagingCenter.Subscribe<FeatureFilterPage>(this, "FeaturesFilterIsReset", sender =>
            {
                this.ResetFilter();
            });

            #endregion
        }

        /// <summary>
        /// Shared handler for both slots. Only when the GNSS connection type is not external, it
        /// keeps the helper active while asleep, and on Android runs the background location
        /// service, for as long as GNSS is being collected. CheckWiFiIOSCase runs in every case,
        /// including external connections.
        /// </summary>
        private void CollectingStatusCurrentFeature_OnCollectingGNSSChanged(object sender, EventArgs e)
        {
            CollectingStatusItem collectingStatus = (CollectingStatusItem)sender;

            if (!this.AppSettings.GNSS.GNSSDriverConnectionTypeIsExternal)
            {
                if (collectingStatus.IsCollectingGNSS)
                {
                    this.m_GNSSHelper.ActiveWhileAsleep = true;

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        DependencyService.Get<IBackgroundLocationService>().Start();
                    }
                }
                else
                {
                    this.m_GNSSHelper.ActiveWhileAsleep = false;

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        DependencyService.Get<IBackgroundLocationService>().Stop();
                    }
                }
            }

            this.CheckWiFiIOSCase();
        }

        #region Dynamic Properties
        private readonly LatLonHItem m_PreviousLocation = new LatLonHItem();

        /// <summary>
        /// Its IsImperial flag is updated whenever measurement settings change.
        /// </summary>
        private NavigationDistanceStructure m_NavData = new NavigationDistanceStructure();      // Parameters for navigation/distance to feature. 

        private Torvoza.Mobile.Application.EZCollector.Utilities.SimpleAveragePositionCalculator AvgPosition { get; set; } = new Torvoza.Mobile.Application.EZCollector.Utilities.SimpleAveragePositionCalculator();

        TraceItem m_LastTracePositionEntry = new TraceItem();

        #endregion
    }
}
