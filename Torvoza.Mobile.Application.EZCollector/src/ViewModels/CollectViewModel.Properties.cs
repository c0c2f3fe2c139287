using DotSpatial.Projections;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using FFImageLoading.Svg.Forms;
using Newtonsoft.Json;
using Plugin.SimpleAudioPlayer;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    internal partial class CollectViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// Control and object used to navigate to a different page
        /// </summary>
        private ICollectorNavigation m_Navigator;
        private ICollectorAlertMessage m_AlertMessage;
        private ICollectorActionSheet m_ActionSheet;
        /// <summary>
        /// m_GNSSHelper and AppSettings are readonly and can only be assigned in a constructor.
        /// </summary>
        private readonly GNSSHelperClient m_GNSSHelper;
        private IJavaSriptCommand m_JS;
        private readonly EZCollector.Settings.Application AppSettings;

        //Members to keep track of changes in the form
        private int m_InitialFeatureFlags;
        private bool m_StoredLocationHasChanged;
        private bool m_StoredAttributeHasChanged;

        int m_StoredInitialFeatureFlags;

        private bool m_ContinuousModeIsPaused;
        private FeatureBackupStructure backedUpData;

        #endregion

        #region List
        /// <summary>
        /// This is a plain auto-property and raises no change notification, unlike the bound
        /// properties around it.
        /// </summary>
        public bool WebPageHasInitialized { get; set; }

        /// <summary>
        /// List of features displayed in the Attribute page. 
        /// This observable collection is populated by the GetFeatures method.
        /// It contains a list of features, with attributes in string format.
        /// Various formating as been applied to the corresponding Number values.
        /// </summary>
        public ObservableCollectionFast<FeatureItem> CurrentFeatureList { get; private set; }

        /// <summary>
        /// List of features after applying a search filter
        /// </summary>
        public ObservableCollectionFast<FeatureItem> SearchResultFeatureList { get; private set; }

        private bool m_FeaturesAreFiltered;
        /// <summary>
        /// Status of whether features have been filtered on Attribute screen
        /// </summary>
        public bool FeaturesAreFiltered
        {
            get => m_FeaturesAreFiltered;
            set => SetProperty(ref m_FeaturesAreFiltered, value);
        }

        private bool m_HasFeatures;
        public bool HasFeatures
        {
            get => m_HasFeatures;
            set => SetProperty(ref m_HasFeatures, value);
        }

        private FeatureItem m_SelectedFeatureInList; 
        /// <summary>
        /// Currently selected feature in list of features
        /// This item should be mutated only by the Attribute List page
        /// </summary>
        public FeatureItem SelectedFeatureInList
        {
            get => m_SelectedFeatureInList;
            // The public setter does not limit who assigns it; any caller with a reference to this
            // view model can change the selection.
            set => SetProperty(ref m_SelectedFeatureInList, value);
        }

        private SvgImageSource m_CurrentFeatureIcon;
        /// <summary>
        /// The icon for the feature being added or edited.
        /// </summary>
        public SvgImageSource CurrentFeatureIcon
        {
            get => m_CurrentFeatureIcon;
            set => SetProperty(ref m_CurrentFeatureIcon, value);
        }

        private SvgImageSource m_CurrentNestedFeatureIcon; 
        public SvgImageSource CurrentNestedFeatureIcon
        {
            get => m_CurrentNestedFeatureIcon;
            set => SetProperty(ref m_CurrentNestedFeatureIcon, value);
        }

        /// <summary>
        /// Currently selected feature (any type, single or connected).
        /// </summary>
        public FeatureItem CurrentFeature { get; set;  }

        /// <summary>
        /// readout of collecting status. Geometry type should not be changed once item is instantiated.
        /// </summary>
        public CollectingStatusItem CollectingStatusCurrentFeature { get; set; }

        private FeatureItem m_CurrentFeatureCopy;

        private bool m_IsNestedFeature; 
        /// <summary>
        /// If true, this indicates that we are editing a feature to be attached to an existing feature
        /// </summary>
        public bool IsNestedFeature
        {
            get => m_IsNestedFeature;
            set => SetProperty(ref m_IsNestedFeature, value);
        }

        private GeometryType m_FeatureGeometryType; 
        public GeometryType FeatureGeometryType
        {
            get => m_FeatureGeometryType;
            set => SetProperty(ref m_FeatureGeometryType, value);
        }

        /// <summary>
        /// Whether the current location (used in the map web page) has been changed since the beginning of the editing (to prevent losing changes if leaving the page before saving)
        /// </summary>
        private bool m_LocationHasChanged; 
        public bool LocationHasChanged
        {
            get => m_LocationHasChanged;
            // The setter is private, so only this view model can set or clear the flag.
            private set => SetProperty(ref m_LocationHasChanged, value);
        }

        /// <summary>
        /// True if the point has been collected once in guided mode or the use has tapped the map in guided mode
        /// </summary>
        private bool m_LocationMayChange;
        public bool LocationMayChange
        {
            get => m_LocationMayChange;
            // The setter is private, so only this view model can set or clear the flag.
            private set => SetProperty(ref m_LocationMayChange, value);
        }

        private bool m_AttributeHasChanged; 
        /// <summary>
        /// Whether any attribute change has been commited in the Attribute page
        /// </summary>
        public bool AttributeHasChanged
        {
            get => m_AttributeHasChanged;
            set => SetProperty(ref m_AttributeHasChanged, value);
        }

        private bool m_IsSavingFeature;
        /// <summary>
        /// Whether the feature is being saved on the main portion of the add/edit feature operation
        /// </summary>
        public bool IsSavingFeature
        {
            get => m_IsSavingFeature;
            set
            {
                SetProperty(ref m_IsSavingFeature, value);
                // ShowSaveButton has a private setter, and this file changes it only here. It is
                // kept as the inverse of IsSavingFeature so the save button is hidden while a save
                // is running, and a second save cannot be started meanwhile.
                ShowSaveButton = !value;
            }
        }

        private bool m_IsSavingNestedFeature;
        /// <summary>
        /// Whether the feature is being saved on the nested portion of the add/edit feature operation
        /// </summary>
        public bool IsSavingNestedFeature
        {
            get => m_IsSavingNestedFeature;
            set
            {
                SetProperty(ref m_IsSavingNestedFeature, value);
                // ShowSaveButtonNested has no backing field and is computed from
                // IsSavingNestedFeature. Its change must be raised here by hand, or controls bound
                // to it keep showing the old value.
                OnPropertyChanged(nameof(ShowSaveButtonNested));
            }
        }

        /// <summary>
        /// To prevent further save commands when the async function is saving the feature, and the save function is re-called in the meantime
        /// </summary>
        public bool ShowSaveButton
        {
            get => m_ShowSaveButton;
            private set => SetProperty(ref m_ShowSaveButton, value);
        }

        /// <summary>
        /// Because this is computed, it needs no setter. Its value is true whenever no nested save
        /// is in progress.
        /// </summary>
        public bool ShowSaveButtonNested => !IsSavingNestedFeature;

        /// <summary>
        /// If true, snap is on
        /// </summary>
        public bool SnapModeIsOn
        {
            get => m_SnapModeIsOn;
            set => SetProperty(ref m_SnapModeIsOn, value);
        }

        private bool m_DistanceToFeatureMode;
        /// <summary>
        /// If true, display navigation screen
        /// </summary>
        public bool DistanceToFeatureMode
        {
            get => m_DistanceToFeatureMode;
            set => SetProperty(ref m_DistanceToFeatureMode, value);
        }

        public NavigationDistanceStructure NavData
        {
            get => m_NavData;
            set => SetProperty(ref m_NavData, value);
        }

        private FeatureAction lastSelectedFeatureAction;

        #endregion

        #region Commands
        /// <summary>
        /// Command issued to add a new feature, when the "auto" icon is tapped on the map.
        /// </summary>
        public ICommand AddFeatureCommand { get; private set; }

        /// <summary>
        /// Command issued when add feature command is issued while editing a feature 
        /// and the nested geometry must dbe saved
        /// </summary>
        public ICommand AddNestedFeatureCommand { get; private set; }

        /// <summary>
        /// Command to start receiving GNSS points and start automatical feature collection.
        /// </summary>
        public ICommand CommandStartGNSSAuto { get; private set; }

        private bool m_UserTappedCollectGNSSManual;

        /// <summary>
        /// User is asking to start manual collection
        /// </summary>
        public ICommand CommandStartNewGNSSPoint { get; private set; }

        /// <summary>
        /// Command to replace an existing GNSS point in a collected line
        /// </summary>
        public ICommand CommandRecaptureGNSSPoint { get; private set; }

        private bool m_UserTappedRecollectGNSSManual;

        /// <summary>
        /// Indicates whether the user has asked to start GNSS autocollecting
        /// </summary>
        private bool m_UserTappedCollectGNSSAuto;

        /// <summary>
        /// Command to start  tap map collection
        /// </summary>
        public ICommand CommandTapMap { get; private set; }

        /// <summary>
        /// Whether the user requested to enter in tap map collection mode. At the end of the page stabilization, CollectTapMapMode will be requested
        /// </summary>
        private bool m_UserTappedCollectTapMap;

        /// <summary>
        /// Whether the user has just tapped the "pencil" icon to move an existing TapMap feature or an existing vertex
        /// </summary>
        private bool m_UserTappedMoveTapMap;

        /// <summary>
        /// Indicates whether the user has just tapped the check button to stop tap map collecting (smart or forced)
        /// We wait for it to end before enabling the user to cancel or confirm the feature
        /// </summary>
        private bool m_UserTappedCancelOrKeepPoint;

        /// <summary>
        /// Command to toggle edit mode
        /// </summary>
        public ICommand CommandToggleEditMode { get; private set; }

        /// <summary>
        /// Command to delete point
        /// </summary>
        public ICommand CommandDeletePoint { get; private set; }

        /// <summary>
        /// Command to edit coordinates
        /// </summary>
        public ICommand CommandEditCoordinates { get; private set; }

        /// <summary>
        /// Command to add user-defined offset to coordinates
        /// </summary>
        public ICommand CommandAddOffset { get; private set; }

        /// <summary>
        /// Command to cancel geometry collect while in alarm state (store in alarm, or cancel editing)
        /// </summary>
        public ICommand CommandCancelGeometryCollectWhileInAlarm { get; private set; }


        /// <summary>
        /// Command when user ask to move the last collect tap map vertex upstep
        /// </summary>
        public ICommand CommandMoveVertexMinus { get; private set; }

        /// <summary>
        /// Command when user ask to move the last collect tap map vertex downstep
        /// </summary>
        public ICommand CommandMoveVertexPlus { get; private set; }

        /// <summary>
        /// Command to confirm feature
        /// </summary>
        public ICommand CommandConfirmFeature { get; private set; }

        /// <summary>
        /// Command to cancel feature
        /// </summary>
        public ICommand CommandNoGNSS { get; private set; }

        /// <summary>
        /// Command to go the GNSS status page
        /// </summary>
        public ICommand CommandGoToGNSSStatus { get; private set; }

        /// <summary>
        /// Command when slider has completed its drag
        /// </summary>
        public ICommand CommandSliderDragCompleted {get; private set; }


        /// <summary>
        /// Command to close distance-to-feature mode
        /// </summary>
        public ICommand CommandCloseDistanceToMode { get; private set; }

        /// <summary>
        /// Command to open the search/filter attributes page
        /// </summary>
        public ICommand CommandOpenFeatureFilterPage { get; private set; }

        /// <summary>
        /// Command to reset filter (when filter is label)
        /// </summary>
        public ICommand ResetFilterCommand { get; private set; }

        /// <summary>
        /// Status of the filter displayed in the subtitle
        /// </summary>
        public string FilterStatus
        {
            get => m_FilterStatus;
            set => SetProperty(ref m_FilterStatus, value);
        }

        /// <summary>
        /// Status of the search (number of actual results after search)
        /// </summary>
        public string SearchResultsLabel
        {
            get => m_SearchResultsLabel;
            set => SetProperty(ref m_SearchResultsLabel, value);
        }
        #endregion
        /// <summary>
        /// Returns the URL of the last page visited by the WebView (Javascript command interpreter). 
        /// Setting the value of this member triggers a call to the ExecuteCommandFromWebView method, which executes the command held by value within the url.
        /// </summary>
        public string WebViewNavigatingUrl
        {
            get => m_WebViewNavigatingUrl;
            set
            {
                SetProperty(ref m_WebViewNavigatingUrl, value);
                // ExecuteCommandFromWebView runs on every assignment, including a repeat of the
                // same URL. The result of SetProperty is not checked before the call, so assigning
                // one URL twice executes its command twice.
                ExecuteCommandFromWebView(m_WebViewNavigatingUrl);
            }
        }

        /// <summary>
        /// UseValidObsForPosition is private and raises no change notification, so it can only be
        /// read and written inside this class.
        /// </summary>
        private bool UseValidObsForPosition { get; set; }


        #region Properties bound to UI

        #region Location and GNSS

        public Xamarin.Forms.Color GeometryValidTextColor
        {
            get => m_GeometryValidTextColor;
            set => SetProperty(ref m_GeometryValidTextColor, value);
        }

        public Xamarin.Forms.Color NestedGeometryValidTextColor
        {
            get => m_NestedGeometryValidTextColor;
            set => SetProperty(ref m_NestedGeometryValidTextColor, value);
        }

        /// <summary>
        /// When in collect mode, modify screen when user changes mode
        /// </summary>
        private bool IsInCollectMode
        {
            get => Manager.IsInCollectMode;
            // Collect-mode state is held by Manager, not by this view model. No change
            // notification is raised from here, which is why this property is private and not
            // bound to the UI.
            set => Manager.IsInCollectMode = value;
        }

        /// <summary>
        /// Whether we must show the "we will exit collect" user prompt.
        /// </summary>
        private bool m_WillExitCollectMode;
        public bool WillExitCollectMode
        {
            get => m_WillExitCollectMode;
            set => SetProperty(ref m_WillExitCollectMode, value);
        }

        /// <summary>
        /// Text displayed in the collect status message
        /// </summary>
        public string CollectStatusMessage
        {
            get => m_CollectStatusMessage;
            set => SetProperty(ref m_CollectStatusMessage, value); 
        }

        /// <summary>
        /// Text displayed in the nested collect status message
        /// </summary>
        public string CollectNestedStatusMessage
        {
            get => m_CollectNestedStatusMessage;
            set => SetProperty(ref m_CollectNestedStatusMessage, value);
        }

        /// <summary>
        /// True when the message is in the exhaustive collect state, meaning that the user
        /// must resolve the issue before being able to collect a new point (i.e., cancel, or keep)
        /// </summary>
        public bool CanCollectOrEdit
        {
            get => m_CanCollectOrEdit;
            set => SetProperty(ref m_CanCollectOrEdit, value);
        }

        /// <summary>
        /// Visibility of the progress bar listet to Bluetooth manager
        /// Turned on when we emit the collection query package, turned off when we receive the response
        /// </summary>
        private bool m_CollectProgressIsVisible;
        public bool CollectProgressIsVisible
        {
            get => m_CollectProgressIsVisible;
            set => SetProperty(ref m_CollectProgressIsVisible, value);
        }

        /// <summary>
        /// Visibility of the Gray ring cue listet to Bluetooth manager
        /// Turned on when we emit the collection query package, turned off when we receive the response
        /// </summary>
        private bool m_CollectRingNestedIsVisible;
        public bool CollectRingNestedIsVisible
        {
            get => m_CollectRingNestedIsVisible;
            set => SetProperty(ref m_CollectRingNestedIsVisible, value);
        }

        /// <summary>
        /// Status of the distance-to-feature mode.
        /// We need to hold it because we must temporary deactivate it (e.g., when in auto-collect mode)
        /// </summary>
        private bool m_StoredEditGeometryMode;

        /// <summary>
        /// Both timers are readonly and can only be created in a constructor. Their references
        /// never change afterwards, though the timers themselves may still be started and
        /// cancelled.
        /// </summary>
        private readonly Utilities.CancellableTimer m_MapLoadFeaturesRetryTimer;
        private readonly Utilities.CancellableTimer m_CloseSessionTimer;
        private int m_MapLoadFeaturesRetryNumber;

        private bool m_HasQualityAlarm;
        /// <summary>
        /// Whether gnss quality is above the alarm threshold
        /// </summary>
        public bool HasQualityAlarm
        {
            get => m_HasQualityAlarm;
            set
            {
                SetProperty(ref m_HasQualityAlarm, value);
                // CollectingStatusCurrentFeature must be assigned before this setter is first
                // used, otherwise this line throws a NullReferenceException. The alarm state is
                // copied on every assignment, so the collecting status always matches this
                // property.
                CollectingStatusCurrentFeature.HasQualityAlarm = m_HasQualityAlarm;
                // The bad-quality alarm sounds only while all three hold: alarm raised, collect
                // mode on, and GNSS collection in progress. Any other combination stops it, so
                // leaving collect mode or stopping GNSS collection silences it on the next
                // assignment of HasQualityAlarm.
                if (HasQualityAlarm && IsInCollectMode && CollectingStatusCurrentFeature.IsCollectingGNSS)
                {
                    // Checking IsPlaying stops repeated assignments of true from restarting the
                    // sound from the beginning.
                    if (!alarmPlayerBadQuality.IsPlaying)
                    { 
                        alarmPlayerBadQuality.Play();
                    }
                }
                else
                {
                    // Stop is called only when the sound is playing, so assigning false while it
                    // is silent has no effect on the player.
                    if (alarmPlayerBadQuality.IsPlaying)
                    {
                        alarmPlayerBadQuality.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Number of vertices currently collected.
        /// Updating this value refreshes the geometry status label.
        /// </summary>
        private int m_NbVerticesCurrent;
        public int NbVerticesCurrent
        {
            get => m_NbVerticesCurrent;
            set
            { 
                SetProperty(ref m_NbVerticesCurrent, value);
                // The geometry status label is refreshed on every assignment, even when the count
                // is unchanged.
                UpdateGeometryStatusLabel();
            }
        }

        private double m_VertexSliderMax;
        /// <summary>
        /// Max number of vertices collectable with tap map. MAximum of this slider
        /// </summary>
        public double VertexSliderMax
        {
            get => m_VertexSliderMax;
            set => SetProperty(ref m_VertexSliderMax, value);
        }

        private double m_VertexSliderValue;
        /// <summary>
        /// Value to position the slider (while collecting points with Tap map)
        /// </summary>
        public double VertexSliderValue
        {
            get => m_VertexSliderValue;
            // No clamping is applied. The value is stored as given, whatever VertexSliderMin and
            // VertexSliderMax hold.
            set => SetProperty(ref m_VertexSliderValue, value);
        }

        public double VertexSliderMin
        {
            get => m_VertexSliderMin;
            set => SetProperty(ref m_VertexSliderMin, value); 
        }
        #endregion
        #endregion

        #region Location properties
        /// <summary>
        /// The current location displayed on the map 
        /// </summary>
        public LatLonHItem CurrentLocation
        {
            get => m_CurrentLocation;
            set
            {
                // Only a different object replaces the stored one. No property-change notification
                // is raised, so bindings on CurrentLocation are not refreshed by this setter.
                if (!ReferenceEquals(m_CurrentLocation, value))
                {
                    m_CurrentLocation = value;
                }
            }
        }
        private LatLonHItem m_CurrentLocation;

        /// <summary>
        /// Previous GNSS location for node-to-node distance check
        /// </summary>
        private LocationItem PreviousGNSSLocation { get; set; }

        /// <summary>
        /// Location that starts time counter for alarm status when displayed inside threshold area
        /// </summary>
        private LocationItem GNSSLocationWithAlarm { get; set; }

        /// <summary>
        /// Whether GNSS fix is available 
        /// </summary>
        public bool GNSSAvailable
        {
            get => m_GNSSAvailable;
            set
            {
                SetProperty(ref m_GNSSAvailable, value);
                // Like HasQualityAlarm, this requires CollectingStatusCurrentFeature to be
                // non-null whenever GNSSAvailable is assigned.
                CollectingStatusCurrentFeature.GNSSAvailable = m_GNSSAvailable;

                // Assigning HasQualityAlarm here also runs its setter, which stops the bad-quality
                // sound. While the fix is lost, only the no-GNSS alarm below can play.
                if (!m_GNSSAvailable)
                {
                    // when gnss quality drops, we indicate this by a red screen frame, but the quality is not "measurable"
                    // per se in this state
                    HasQualityAlarm = false;
                }

                // The no-GNSS alarm follows the same rule as the quality alarm. It plays only with
                // no fix, in collect mode and while collecting GNSS, and it stops in every other
                // case, including when the fix comes back.
                if (!m_GNSSAvailable && IsInCollectMode && CollectingStatusCurrentFeature.IsCollectingGNSS)
                {
                    if (!alarmPlayerNoGNSS.IsPlaying)
                    {
                        alarmPlayerNoGNSS.Play();
                    }
                }
                else
                {
                    if (alarmPlayerNoGNSS.IsPlaying)
                    {
                        alarmPlayerNoGNSS.Stop();
                    }
                }
            }
        }
        private bool m_FirstPositionReceived;
        private bool m_GNSSAvailable;

        /// <summary>
        /// Counter number of consecutive position anomalies
        /// </summary>
        private int m_PPAnomalyCounter;

        #endregion
    }
}
