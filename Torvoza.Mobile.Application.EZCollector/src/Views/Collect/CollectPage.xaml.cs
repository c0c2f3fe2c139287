/*
 * Hosts a web-view map and connects it to native project data, panels and toolbar buttons. The
 * constructor binds the view model and lists, registers the web view's JavaScript callback and
 * local request intercepts for features and tiles, and subscribes to MessagingCenter messages that
 * route view-model and popup events into collect-mode changes, ribbon rebuilds, map unit commands
 * and toasts. Map actions are sent as JavaScript strings through EvalJavaScriptCommand, awaited in
 * button commands and started with Task.Run in event handlers. When the selected project's data is
 * read, the page clears the queued JavaScript commands, rebuilds the ribbon, updates its labels
 * and scan button, and pushes the project's units to the map.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Library.FileAccess;
using FFImageLoading.Svg.Forms;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xam.Plugin.WebView.Abstractions;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage, ICollectorActionSheet
    {
        private string m_LastUrl = "";
        public FileManager FileMngr { get; } = FileManager.Instance();

        /// <summary>
        /// With an initial count of 1 this semaphore admits one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim semaphoreJS = new SemaphoreSlim(1);
        private readonly CollectManager Manager = CollectManager.Instance();
        private readonly WebServicesManager m_WebManager = WebServicesManager.Instance();
        private bool m_FirstTimeLoad = true;
        /// <summary>
        /// Collapsed height shared by the three sliding panels: 45 on phones and 60 otherwise. It
        /// is not readonly because the constructor raises it by 17 on UWP, giving 62 or 77.
        /// </summary>
        private double MINIMIZED_HEIGHT_FEATURE_LIST = Device.Idiom == TargetIdiom.Phone ? 45 : 60;
        /// <summary>
        /// First intermediate panel height: 130 on phones and 140 otherwise, or 147 and 157 after
        /// the UWP adjustment in the constructor.
        /// </summary>
        private double HEIGHT_FEATURE_LIST_RIBBON = Device.Idiom == TargetIdiom.Phone ? 130 : 140;
        /// <summary>
        /// Pending JavaScript commands, guarded by a lock on the list itself. The list is cleared
        /// whenever the selected project's data is read.
        /// </summary>
        private readonly List<String> m_JSCommandQueue = new List<string>();
        private readonly object m_lockObjectVectorTileAccess = new object();
        private readonly object m_lockObjectForFeatureSelection = new object();
        private readonly EZCollector.Settings.Application AppSettings = EZCollector.Settings.Application.Singleton();

        public CollectPage ()
		{
			InitializeComponent ();
            // The view model must exist and be initialized with this page before BindingContext
            // and the feature list's ItemsSource are assigned, because both read m_Model.
            m_Model = ViewModelManager.GetCollectViewModel(this);

            m_Model.Initialize(this);
			BindingContext = m_Model;

            // Both lists use FeatureListCell. In this code the search list gets its ItemsSource
            // only from the UWP handler for FeatureListChanged.
            FeatureListView.ItemTemplate = new DataTemplate(typeof(FeatureListCell));
            FeatureListView.ItemsSource = m_Model.CurrentFeatureList;

            SearchResultsListView.ItemTemplate = new DataTemplate(typeof(FeatureListCell));

            // The source and callbacks are set only when the web view has no source yet, so an
            // already loaded page is not reloaded and its handlers are not registered twice.
            if (m_webViewCollect.Source == null)
            {
                m_webViewCollect.Source = MAIN_PAGE_URL;
                // JavaScript calls SendDataToCSharp with a single string, which arrives in
                // OnDataReceivedFromJS.
                m_webViewCollect.AddLocalCallback("SendDataToCSharp", (Action<string>)OnDataReceivedFromJS);

                //IMPORTANT NOTE: URL SCHEME MUST BE LOWERED CASE!!!
                if (Device.RuntimePlatform== Device.iOS)
                {
                    // On iOS the intercepts use a custom scheme. Only feature JSON and raster tile
                    // requests are intercepted here; vector tiles have no intercept on this
                    // platform.
                    m_webViewCollect.AddLocalIntercept(new Uri("onpoz://127.0.0.1/features/?type=json"), OnFeaturesRequestByJS);
                    m_webViewCollect.AddLocalIntercept(new Uri("onpoz://127.0.0.1/mbtiles/?type=png"), OnMbTilesRequestedByJS);
                }
                else
                {
                    // Other platforms intercept plain http requests to the local host, and they
                    // also route vector tile requests to OnVectorTilesRequestedByJS.
                    m_webViewCollect.AddLocalIntercept(new Uri("http://127.0.0.1/features/?type=json"), OnFeaturesRequestByJS);
                    m_webViewCollect.AddLocalIntercept(new Uri("http://127.0.0.1/mbtiles/?type=png"), OnMbTilesRequestedByJS);
                    m_webViewCollect.AddLocalIntercept(new Uri("http://127.0.0.1/vttiles/?type=protobuf"), OnVectorTilesRequestedByJS);
                }
            }

            ShowLayersButton.Source = ImageSource.FromFile("button_Collect_Layers.png");
            // The button stays disabled until PushAsync completes, so repeated taps cannot push
            // several selector pages.
            ShowLayersButton.TappedCommand = new Command(async () =>
            {
                ShowLayersButton.IsEnabled = false;
                await Navigation.PushAsync(new MapsSelectorPage());
                ShowLayersButton.IsEnabled = true;
            });

            CenterToPositionButton.SourceOff = ImageSource.FromFile("button_Collect_Locate.png");
            CenterToPositionButton.SourceOn = ImageSource.FromFile("button_Collect_Locate_On.png");
            // IsOn reflects the state after the tap. Turning it on sets follow mode, centres the
            // map, turns on auto-centring and stops the measuring tool. The button is disabled
            // only while the centring call runs.
            CenterToPositionButton.TappedCommand = new Command(async () =>
            {
                if (CenterToPositionButton.IsOn)
                {
                    m_FollowUserMode = true;
                    CenterToPositionButton.IsEnabled = false;
                    await EvalJavaScriptCommand("centerMapOnUser(17,14,24)");
                    CenterToPositionButton.IsEnabled = true;
                    await EvalJavaScriptCommand("setAutoCenterOnUser()");
                    await EvalJavaScriptCommand("stopMeasuringTool()");
                }
                else
                {
                    // Turning it off clears the follow flag and tells the map to stop
                    // auto-centring.
                    m_FollowUserMode = false;
                    await EvalJavaScriptCommand("resetAutoCenterOnUser()");
                }


            });


            // on UWP since we don't have a flyout in the UI, we need to add 17
            // to add the height of the flyout
            // That way, we don't have to change the XAML and we can still offset the three expandable panels
            if (Device.RuntimePlatform == Device.UWP)
            {
                MINIMIZED_HEIGHT_FEATURE_LIST += 17;
                HEIGHT_FEATURE_LIST_RIBBON += 17;
            }


            // These assignments must come after the UWP adjustment. On a UWP phone, for example,
            // all three panels get a collapsed height of 62 and an intermediate height of 147.
            m_FeaturesListView.CollapsedHeight = MINIMIZED_HEIGHT_FEATURE_LIST;
            m_FeaturesListView.IntermediateHeight1 = HEIGHT_FEATURE_LIST_RIBBON;

            m_CurrentFeatureView.CollapsedHeight = MINIMIZED_HEIGHT_FEATURE_LIST;
            m_CurrentFeatureView.IntermediateHeight1 = HEIGHT_FEATURE_LIST_RIBBON;
            m_NestedFeatureView.CollapsedHeight = MINIMIZED_HEIGHT_FEATURE_LIST;
            m_NestedFeatureView.IntermediateHeight1 = HEIGHT_FEATURE_LIST_RIBBON;

            // The handler is attached to the object MySelectedProject returns at the time of
            // construction.
            Manager.MySelectedProject.OnProjectDataRead += MySelectedProject_OnProjectDataRead;

            // A form change only rebuilds the feature-class ribbon.
            Manager.OnFormChanged += (sender, e) =>
            {
                ConstructFeatureClassRibbon();
            };

            // Each panel passes itself to SlidingPanelSizeChanged, which moves the map's scale
            // control to stay above that panel.
            m_FeaturesListView.OnPanelStateChanged += (object sender, EventArgs e) =>
            {
                SlidingPanelSizeChanged(m_FeaturesListView);
            };

            m_CurrentFeatureView.OnPanelStateChanged += (object sender, EventArgs e) =>
            {
                SlidingPanelSizeChanged(m_CurrentFeatureView);
            };

            m_NestedFeatureView.OnPanelStateChanged += (object sender, EventArgs e) =>
            {
                SlidingPanelSizeChanged(m_NestedFeatureView);
            };

            AddGeometryEntry(false);
            AddGeometryEntry(true);

            SliderMinusButton.SvgSource = SvgImageSource.FromFile("button_Decrease.svg");
            SliderPlusButton.SvgSource = SvgImageSource.FromFile("button_Increase.svg");

            editVertexModeButton.SourceOff = ImageSource.FromFile("button_Collect_EditVertex.png");
            editVertexModeButton.SourceOn = ImageSource.FromFile("button_Collect_EditVertex_On.png");
            editVertexModeButton.BackgroundColor = Xamarin.Forms.Color.White;

            // The subscriptions are keyed on sender type and message name. The two MAIN messages
            // differ only in the boolean passed to GoToCollectMode, while PARENT and NESTED always
            // pass true.
            MessagingCenter.Subscribe<CollectViewModel>(this, "GoToCollectMode", async (CollectViewModel sender) =>
            {
                await GoToCollectMode(NestedModeEnum.MAIN, true);
            });

            MessagingCenter.Subscribe<CollectViewModel>(this, "GoToCollectModeHidden", async (CollectViewModel sender) =>
            {
                await GoToCollectMode(NestedModeEnum.MAIN, false);
            });

            MessagingCenter.Subscribe<CollectViewModel>(this, "GoToParentFeatureCollectMode", async (CollectViewModel sender) =>
            {
                await GoToCollectMode(NestedModeEnum.PARENT, true);
            });

            MessagingCenter.Subscribe<CollectViewModel>(this, "GoToNestedFeatureCollectMode", async (CollectViewModel sender) =>
            {
                await GoToCollectMode(NestedModeEnum.NESTED, true);
            });

            MessagingCenter.Subscribe<CollectViewModel>(this, "LeaveCollectMode", (CollectViewModel sender) =>
            {
                LeaveCollectMode();
            });

            // On platforms other than UWP this message does nothing. On UWP both ItemsSource
            // properties are set to null and then back on the main thread, which makes the lists
            // re-read their collections.
            MessagingCenter.Subscribe<CollectViewModel>(this, "FeatureListChanged", (CollectViewModel sender) =>
            {
                if (Device.RuntimePlatform == Device.UWP)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        //NOTE: BINDING CONTEXT DOESN'T GET UPDATED ON UWP!?
                        FeatureListView.ItemsSource = null;
                        FeatureListView.ItemsSource = m_Model.CurrentFeatureList;
                        SearchResultsListView.ItemsSource = null;
                        SearchResultsListView.ItemsSource = m_Model.SearchResultFeatureList;
                    });
                }
            });

            MessagingCenter.Subscribe<CollectViewModel>(this, "HighlightInvalidAttributes", async (sender) =>
            {
                await HighlightInvalidAttributes();
            });

            MessagingCenter.Subscribe<CollectViewModel>(this, "ScrollDownToShowMap", async (sender) =>
            {
                await ScrollDownToShowMap();
            });

            // Imperial and US survey units both map to setToImperial, and every other unit maps to
            // setToMetric. The area unit is then sent as its integer enum value. The project-data
            // handler applies the same mapping.
            MessagingCenter.Subscribe<MeasurementsView>(this, "MeasurementSettingsChanged", async (sender) =>
            {
                if(Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial
                   || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey)
                {
                    await EvalJavaScriptCommand("setToImperial()");
                }
                else
                {
                    await EvalJavaScriptCommand("setToMetric()");
                }

                await EvalJavaScriptCommand($"setAreaToUnit({((int)(Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit))})");
            });

            MessagingCenter.Subscribe<MapsSelectorPage, Dictionary<int,bool>>(this, "FormVisibilityChanged", (MapsSelectorPage sender, Dictionary<int, bool> arg) =>
            {
                ConstructFeatureClassRibbon();
            });

            // The selection is changed using the string from the popup. If no feature is selected
            // in the list afterwards, no actions are shown.
            MessagingCenter.Subscribe<MultiFeatureSelectorPopup, string>(this, "FeatureSelected", async (MultiFeatureSelectorPopup sender, string arg) =>
            {
                m_Model.ChangeSelection(arg);

                if (m_Model.SelectedFeatureInList == null) return;

                await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature, false);
            });

            MessagingCenter.Subscribe<CollectManager>(this, "SelectedProjectRemoved", (sender) =>
            {
                ConstructFeatureClassRibbon();
            });

            // A count of zero selects the no-result text. Any other count is formatted into the
            // result text, for example 5 becomes that message with 5 in place.
            MessagingCenter.Subscribe<CollectViewModel,int>(this, "NbOfResultsForFilter", (sender,nbFilteredFeatures) =>
            {

                string filterResultsLabel = nbFilteredFeatures == 0 ?
                    EZCollector.Resources.Language.Collect_FeatureList_FindNoResult
                    :
                    string.Format(EZCollector.Resources.Language.Collect_FeatureList_FindResult, nbFilteredFeatures);

                // The toast is shown on the main thread. UWP builds a styled ToastOptions, while
                // other platforms pass the text and a 3000 ms duration. Any exception is
                // swallowed, including the NullReferenceException raised when Parent is not a
                // MainView and the cast yields null.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        if (Device.RuntimePlatform == Device.UWP)
                        {
                            var toast = new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                            {
                                BackgroundColor = Xamarin.Forms.Color.DarkGray,
                                MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                                {
                                    Message = filterResultsLabel,
                                    Font = Font.OfSize("Arial", 20),
                                    Foreground = Color.White,
                                    Padding = new Thickness(16,5,00,5)
                                }
                            };
                            await (this.Parent as MainView).DisplayToastAsync(toast);
                        }
                        else
                        {
                            await (this.Parent as MainView).DisplayToastAsync(filterResultsLabel, 3000);
                        }
                    }
                    catch (Exception)
                    {
                    }


                });

            });

            // Main and nested collecting statuses share one handler, which checks the current
            // feature's status rather than the sender.
            m_Model.CollectingStatusMainFeature.OnEditGeometryModeChanged += CollectingStatusMainFeature_OnEditGeometryModeChanged;

            m_Model.CollectingStatusNestedFeature.OnEditGeometryModeChanged += CollectingStatusMainFeature_OnEditGeometryModeChanged;


            // The scroll runs on the main thread after a one-second wait on a background task. The
            // constructor does not wait for it.
            Task.Run(async () =>
            {
                //Delay to let the map get set up on iOS
                await Task.Delay(1000);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ScrollDownToShowMap();
                });
            });
        }

        /// <summary>
        /// Hidden panels are ignored. The scale control is lifted by the panel's visible height
        /// above its collapsed height, truncated to an int: 0 when collapsed, IntermediateHeight2
        /// minus CollapsedHeight in Intermediate2, and IntermediateHeight1 minus CollapsedHeight in
        /// every other state. On a phone that is 130 - 45 = 85. The JavaScript is started with
        /// Task.Run, so the event handler does not wait for it.
        /// </summary>
        private void SlidingPanelSizeChanged(SlidingPanel panel)
        {
            if (!panel.IsVisible) return;

            if (panel.PanelState == SlidingPanelStateEnum.Collapsed)
            {
                Task.Run(async () =>
                {
                    return await EvalJavaScriptCommand("shiftUpScaleControl(0)");
                });
            }
            else if (panel.PanelState == SlidingPanelStateEnum.Intermediate2)
            {
                int shiftValue = (int)(panel.IntermediateHeight2 - panel.CollapsedHeight);

                Task.Run(async () =>
                {
                    return await EvalJavaScriptCommand($"shiftUpScaleControl({shiftValue})");
                });
            }
            else
            {
                int shiftValue = (int)(panel.IntermediateHeight1 - panel.CollapsedHeight);

                Task.Run(async () =>
                {
                    return await EvalJavaScriptCommand($"shiftUpScaleControl({shiftValue})");
                });
            }
        }

        /// <summary>
        /// Resizes a panel only when it is visible.
        /// </summary>
        private async Task ResizeAsync(SlidingPanel panel)
        {
            if (panel.IsVisible) await panel.Resize();
        }

        /// <summary>
        /// On UWP, panels are resized only when the height actually changes, and lastHeight records
        /// that height. The three resize tasks are started without awaiting, so they can overlap.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (Device.RuntimePlatform == Device.UWP)
            {
                if (lastHeight != height)
                {
                    lastHeight = height;
                    ResizeAsync(m_FeaturesListView);
                    ResizeAsync(m_CurrentFeatureView);
                    ResizeAsync(m_NestedFeatureView);
                }
            }
        }

        /// <summary>
        /// Acts only while in collect mode, with the current feature in geometry edit mode and a
        /// line or polygon geometry. In that case it scrolls to show the map and, if follow mode is
        /// on, turns it off so the map stops auto-centring during editing.
        /// </summary>
        private void CollectingStatusMainFeature_OnEditGeometryModeChanged(object sender, EventArgs e)
        {
            if (IsInCollectMode)
            {
                if (m_Model.CollectingStatusCurrentFeature.EditGeometryMode)
                {
                    if (m_Model.FeatureGeometryType == GeometryType.Line ||
                        m_Model.FeatureGeometryType == GeometryType.Polygon)
                    {
                        Task.Run(async () =>
                        {
                            await ScrollDownToShowMap();
                        });

                        if (m_FollowUserMode)
                        {
                            // The chained assignment clears both the flag and the button's on
                            // state.
                            m_FollowUserMode = CenterToPositionButton.IsOn = false;
                            Task.Run(async () =>
                            {
                                return await EvalJavaScriptCommand("resetAutoCenterOnUser()");

                            });
                        }
                    }
                }
            }
        }

        private void MySelectedProject_OnProjectDataRead(object sender, EventArgs e)
        {
            // The queue is cleared under the same lock that guards it. Commands queued before the
            // new project's data was read are dropped.
            lock (m_JSCommandQueue)
            {
                m_JSCommandQueue.Clear();
            }

            ConstructFeatureClassRibbon();

            m_Model?.MySelectedProject_OnProjectDataRead(sender, e);

            Device.BeginInvokeOnMainThread(() =>
            {
                // The label is set on the main thread. An empty project shows the localized
                // no-project text instead of a name.
                textProjectName.Text = Manager.MySelectedProject.IsEmptyProject ? EZCollector.Resources.Language.Collect_NoProject_Label : Manager.MySelectedProject.Name;
            });

            // NFC search is never offered on UWP. Elsewhere it is offered when any feature class
            // has a non-deleted, non-hidden attribute with an NFCIndex above zero.
            projectHasNFCAttribute = Device.RuntimePlatform != Device.UWP &&
                Manager.MySelectedProject.FeatureClassesList.Any(x =>
                    x.Attributes.Any(y => !y.Deleted && !y.Hidden && y.NFCIndex > 0));

            // Attributes whose Text is null count as non-barcode through the null-coalescing
            // false.
            projectHasBarcodeAttribute = Manager.MySelectedProject.FeatureClassesList.Any(x =>
                    x.Attributes.Any(y => !y.Deleted && !y.Hidden && (y.Text?.Barcode ?? false)));

            projectHasBluetoothTagAttribute = false;

            // Counts the search methods that are available. If more than one applies, for example
            // barcode and NFC give 2, the generic find icon is used; exactly one selects that
            // method's icon, and none hides the button.
            if ((projectHasBarcodeAttribute ? 1 : 0) + (projectHasNFCAttribute ? 1 : 0) + (projectHasBluetoothTagAttribute ? 1 : 0) > 1)
            {
                ScanAndSearchButton.IsVisible = true;
                ScanAndSearchButton.Source = ImageSource.FromFile("button_Collect_Find.png");
            }
            else if (projectHasBarcodeAttribute)
            {
                ScanAndSearchButton.IsVisible = true;
                ScanAndSearchButton.Source = ImageSource.FromFile("button_Collect_FindBarcode.png");
            }
            else if (projectHasNFCAttribute)
            {
                ScanAndSearchButton.IsVisible = true;
                ScanAndSearchButton.Source = ImageSource.FromFile("button_Collect_FindNFC.png");
            }
            else if (projectHasBluetoothTagAttribute)
            {
                ScanAndSearchButton.IsVisible = true;
                ScanAndSearchButton.Source = ImageSource.FromFile("button_Collect_FindBeacon.png");
            }
            else
            {
                ScanAndSearchButton.IsVisible = false;
            }

            // The unit commands run as separate Task.Run tasks without awaiting, so the unit call
            // and setAreaToUnit can reach EvalJavaScriptCommand in either order.
            if (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial
                || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey)
            {
                Task.Run(async () =>
                {
                    return await EvalJavaScriptCommand("setToImperial()");
                });
            }
            else
            {
                Task.Run(async () =>
                {
                    return await EvalJavaScriptCommand("setToMetric()");
                });
            }

            Task.Run(async () =>
            {
                return await EvalJavaScriptCommand($"setAreaToUnit({((int)(Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit))})");
            });
        }
    }
}
