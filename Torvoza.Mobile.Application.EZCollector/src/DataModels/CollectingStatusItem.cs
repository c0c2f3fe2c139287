using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public class CollectingStatusItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The empty delegate subscription keeps PropertyChanged non-null, so OnPropertyChanged can
        /// invoke it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        //Action and collected statuses

        ///Current collect action
        private CollectActionEnum m_Action;
        public CollectActionEnum Action
        {
            get { return m_Action; }
            // The derived GNSS flags are updated before Action's own notification and before
            // OnActionChanged, so handlers of either already see matching IsCollectingGNSSPoint
            // and IsCollectingGNSS values.
            set
            {
                bool actionChanged = m_Action != value;
                m_Action = value;
                // Example: COLLECTING_NEW or COLLECTING_REPLACE makes both flags true,
                // COLLECTING_CONTINUOUS gives IsCollectingGNSSPoint false but IsCollectingGNSS
                // true, and NONE, WAITING_FOR_TAP or MOVING makes both false.
                IsCollectingGNSSPoint = m_Action == CollectActionEnum.COLLECTING_NEW || m_Action == CollectActionEnum.COLLECTING_REPLACE;
                IsCollectingGNSS = Action == CollectActionEnum.COLLECTING_NEW || Action == CollectActionEnum.COLLECTING_REPLACE || Action == CollectActionEnum.COLLECTING_CONTINUOUS;


                // Action is announced on every assignment, even when the value is unchanged; only
                // OnActionChanged is gated on a real change.
                OnPropertyChanged(nameof(Action));

                if (actionChanged)
                {
                    OnActionChanged?.Invoke(this, null);
                }

                // The calculated properties below are read-only, so bindings re-read them only
                // when they are announced here.
                OnPropertyChanged(nameof(IsCollectingGNSSContinuous));
                OnPropertyChanged(nameof(IsWaitingForTap));
                OnPropertyChanged(nameof(IsCollectingGeometry));

                OnPropertyChanged(nameof(CanCollectNewGNSS));
                OnPropertyChanged(nameof(CanRecollectGNSS));
                OnPropertyChanged(nameof(CanCollectContinuous));
                OnPropertyChanged(nameof(CanEditTap));
                OnPropertyChanged(nameof(CanEditCoordinatesForPoint));
                OnPropertyChanged(nameof(CanEditGeometryForLineOrPoly));
                OnPropertyChanged(nameof(CanEnterVertexEditMode));
                OnPropertyChanged(nameof(CanShowVertexSlider));
                OnPropertyChanged(nameof(HasAlarmWhileCollectingGNSSContinuous));
                OnPropertyChanged(nameof(NoGNSSWhileCollectingGNSSContinuous));
                OnPropertyChanged(nameof(CanShowOffset));
            }
        }



        ///CollectStatus (Point, line or polygon). Chages according to number of points
        private CollectStatusEnum m_CollectedStatus;

        public CollectStatusEnum CollectedStatus
        {
            get { return m_CollectedStatus; }
            set
            {
                // Unlike Action, the value is stored and announced without checking whether it
                // actually changed.
                m_CollectedStatus = value;
                OnPropertyChanged(nameof(CollectedStatus));
                OnPropertyChanged(nameof(CanEditTap));
                OnPropertyChanged(nameof(CanDeletePoint));
                OnPropertyChanged(nameof(CanEditGeometryForLineOrPoly));
                OnPropertyChanged(nameof(CanEnterVertexEditMode));
                OnPropertyChanged(nameof(CanShowVertexSlider));

                // Example: a not read-only feature reaching COLLECTED_POINT switches
                // EditGeometryMode on, which raises OnEditGeometryModeChanged if it was off; a
                // read-only point, or COLLECTED_LINE/POLY/INCOMPLETE, leaves the mode as it was,
                // while NOT_COLLECTED always turns it off.
                if(CollectedStatus == CollectStatusEnum.NOT_COLLECTED)
                {
                    //Exit edit mode.
                    EditGeometryMode = false;
                }

                if(!FeatureIsReadOnly && CollectedStatus == CollectStatusEnum.COLLECTED_POINT)
                {
                    //Automatically enter edit mode..
                    EditGeometryMode = true;
                }
            }
        }

        /// <summary>
        /// -1 is the starting value and the one Reset restores; the setter raises no property
        /// notification.
        /// </summary>
        private int m_CurrentVertexIndex = -1;

        public int CurrentVertexIndex
        {
            get { return this.m_CurrentVertexIndex; }
            set { m_CurrentVertexIndex = value; }
        }

        /// <summary>
        /// Accepts indices from -1 up to Count - 1 of the feature's location list: with 3
        /// locations, -1, 0, 1 and 2 pass, while 3 and -2 fail. currentFeature and its
        /// LocationObject are dereferenced without null checks.
        /// </summary>
        public bool IsValidVertexIndex(FeatureItem currentFeature)
        {
            if(CurrentVertexIndex >= currentFeature.LocationObject.Locations.Count)
            {
                return false;
            }

            if(CurrentVertexIndex < -1)
            {
                return false;
            }

            return true;
        }

        /// ProgressBar value
        private double m_CollectProgress;
        /// <summary>
        /// Announced on every set; no range is enforced here.
        /// </summary>
        public double CollectProgress
        {
            get { return m_CollectProgress; }
            set { m_CollectProgress = value; OnPropertyChanged(nameof(CollectProgress)); }
        }

        /// Edit mode
        private bool m_EditGeometryMode;

        public bool EditGeometryMode
        {
            get { return m_EditGeometryMode; }
            // EditGeometryMode is announced first, the event fires only on a real change, and then
            // the calculated Can* properties that depend on edit mode are refreshed.
            set { bool edModeChanged = m_EditGeometryMode != value; m_EditGeometryMode = value; OnPropertyChanged(nameof(EditGeometryMode));

                if (edModeChanged)
                    OnEditGeometryModeChanged?.Invoke(this, null);

                OnPropertyChanged(nameof(CanCollectTap));
                OnPropertyChanged(nameof(CanCollectNewGNSS));
                OnPropertyChanged(nameof(CanRecollectGNSS));
                OnPropertyChanged(nameof(CanCollectContinuous));
                OnPropertyChanged(nameof(CanEditTap));
                OnPropertyChanged(nameof(CanDeletePoint));
                OnPropertyChanged(nameof(CanEnterVertexEditMode));
                OnPropertyChanged(nameof(CanShowVertexSlider));
            }
        }

        //Boolean for the GNSS availability
        private bool m_GNSSAvailable;
        public bool GNSSAvailable
        {
            get { return m_GNSSAvailable; }
            set
            {
                bool gnssAvailabilityChanged = m_GNSSAvailable != value;
                
                m_GNSSAvailable = value;
                
                if(!m_GNSSAvailable)
                {
                    //If it set to false, it could not trigger further property changed.
                    HasQualityAlarm = false;
                }

                // Notifications go out only when availability flips, so repeated identical GNSS
                // updates do not re-trigger bindings; the HasQualityAlarm reset above raises its
                // own notifications through its setter.
                if (gnssAvailabilityChanged)
                {
                    OnPropertyChanged(nameof(GNSSAvailable));
                    OnPropertyChanged(nameof(NoGNSSWhileCollectingGNSSPoint));
                    OnPropertyChanged(nameof(NoGNSSWhileCollectingGNSSContinuous));
                }
            }
        }

        //Boolean for the GNSS quality
        private bool m_HasQualityAlarm;

        public bool HasQualityAlarm
        {
            get { return m_HasQualityAlarm; }
            set
            {
                bool qualityAlarmChanged = m_HasQualityAlarm != value;
                
                m_HasQualityAlarm = value;
                
                // Only a real change announces the alarm and the two calculated alarm properties
                // that combine it with the collecting state.
                if (qualityAlarmChanged)
                {
                    OnPropertyChanged(nameof(HasQualityAlarm));
                    OnPropertyChanged(nameof(HasAlarmWhileCollectingGNSSPoint));
                    OnPropertyChanged(nameof(HasAlarmWhileCollectingGNSSContinuous));
                }
            }
        }

        private bool m_IsInCollectMode;
        /// <summary>
        /// Only the two vertex-edit calculated properties are announced; IsInCollectMode itself
        /// raises no notification.
        /// </summary>
        public bool IsInCollectMode
        {
            get { return m_IsInCollectMode; }
            set
            {
                m_IsInCollectMode = value;

                OnPropertyChanged(nameof(CanEnterVertexEditMode));
                OnPropertyChanged(nameof(CanShowVertexSlider));

            }
        }

        private bool m_FeatureIsReadOnly;
        /// <summary>
        /// Read-only status feeds the Can* and offset properties announced below; FeatureIsReadOnly
        /// itself raises no notification.
        /// </summary>
        public bool FeatureIsReadOnly
        {
            get { return m_FeatureIsReadOnly; }
            set
            {
                m_FeatureIsReadOnly = value;
                OnPropertyChanged(nameof(CanCollectTap));
                OnPropertyChanged(nameof(CanCollectNewGNSS));
                OnPropertyChanged(nameof(CanRecollectGNSS));
                OnPropertyChanged(nameof(CanCollectContinuous));
                OnPropertyChanged(nameof(CanEditCoordinatesForPoint));
                OnPropertyChanged(nameof(CanEditGeometryForLineOrPoly));
                OnPropertyChanged(nameof(CanEditTap));
                OnPropertyChanged(nameof(CanDeletePoint));
                OnPropertyChanged(nameof(CanShowOffset));
            }
        }


        private bool m_IsLineOrPolygon;
        /// <summary>
        /// The geometry type is not announced itself, only the calculated properties that read it.
        /// </summary>
        public bool IsLineOrPolygon
        {
            get { return m_IsLineOrPolygon; }
            set
            {
                m_IsLineOrPolygon = value;
                OnPropertyChanged(nameof(CanCollectContinuous));
                OnPropertyChanged(nameof(CanEditCoordinatesForPoint));

                OnPropertyChanged(nameof(CanEnterVertexEditMode));
                OnPropertyChanged(nameof(CanShowVertexSlider));
                OnPropertyChanged(nameof(CanShowOffset));
            }
        }

        ///Vertexeditmode for slider..
        private bool m_VertexEditMode;

        public bool VertexEditMode
        {
            get { return m_VertexEditMode; }
            set
            {
                m_VertexEditMode = value;
                OnPropertyChanged(nameof(VertexEditMode));
                OnPropertyChanged(nameof(CanEnterVertexEditMode));
                OnPropertyChanged(nameof(CanShowVertexSlider));

                // Unlike the other events, OnEditVertexModeChanged fires on every set, even when
                // the value is unchanged.
                OnEditVertexModeChanged?.Invoke(this, null);
      
            }
        }

        ///Offset
        private Torvoza.Common.Location.LocationOffset m_Offset;
        public Torvoza.Common.Location.LocationOffset Offset
        {
            get { return m_Offset; }
            set
            {
                // HasOffset reads Offset.Empty, and CanShowOffset reads HasOffset, so both are
                // refreshed whenever the offset is replaced.
                m_Offset = value;
                OnPropertyChanged(nameof(CanShowOffset));
                OnPropertyChanged(nameof(HasOffset));
            }
        }

        private bool m_CanChangeOffset;
        public bool CanChangeOffset
        {
            get { return m_CanChangeOffset; }
            set
            {
                m_CanChangeOffset = value;
                OnPropertyChanged(nameof(CanShowOffset));
                OnPropertyChanged(nameof(HasOffset));
            }
        }


        /// <summary>
        /// Each event is raised with the sender and null event args, so handlers must read the
        /// properties they need from the sender.
        /// </summary>
        public event EventHandler OnActionChanged;
        public event EventHandler OnCollectingGNSSPointChanged;
        public event EventHandler OnCollectingGNSSChanged;
        public event EventHandler OnEditGeometryModeChanged;
        public event EventHandler OnEditVertexModeChanged;

        #region properties calculated
        //Boolean for the GNSS point Collect
        private bool m_IsCollectingGNSSPoint;
        public bool IsCollectingGNSSPoint
        {
            get { return m_IsCollectingGNSSPoint; }
            // The setter is private, so only the Action setter changes this flag; the event fires
            // only when the value actually flips.
            private set
            {
                //This should be automatic depending on the action property.
                bool gnssPointCollectingStatusChanged = m_IsCollectingGNSSPoint != value;
                m_IsCollectingGNSSPoint = value;
                OnPropertyChanged(nameof(IsCollectingGNSSPoint));
                OnPropertyChanged(nameof(HasAlarmWhileCollectingGNSSPoint));
                OnPropertyChanged(nameof(NoGNSSWhileCollectingGNSSPoint));

                if (gnssPointCollectingStatusChanged)
                {
                    OnCollectingGNSSPointChanged?.Invoke(this, null);
                }
            }
        }

        //Boolean for any GNSS Collect
        private bool m_IsCollectingGNSS;
        public bool IsCollectingGNSS
        {
            get { return m_IsCollectingGNSS; }
            // The setter is public, but every assignment to Action overwrites this value.
            set
            {
                bool gnssCollectingStatusChanged = m_IsCollectingGNSS != value;
                m_IsCollectingGNSS = value;
                OnPropertyChanged(nameof(IsCollectingGNSS));

                if (gnssCollectingStatusChanged)
                {
                    OnCollectingGNSSChanged?.Invoke(this, null);
                }
            }
        }

        //Calculated
        public bool IsCollectingGNSSContinuous { get { return Action == CollectActionEnum.COLLECTING_CONTINUOUS; } }
        /// <summary>
        /// WAITING_FOR_TAP and MOVING both count as waiting for a tap.
        /// </summary>
        public bool IsWaitingForTap { get { return Action == CollectActionEnum.WAITING_FOR_TAP ||  Action == CollectActionEnum.MOVING ; } }
        /// <summary>
        /// True for the three GNSS actions and the two tap actions; false for NONE and any other
        /// value.
        /// </summary>
        public bool IsCollectingGeometry { get { return Action == CollectActionEnum.COLLECTING_NEW || Action == CollectActionEnum.COLLECTING_REPLACE || Action == CollectActionEnum.COLLECTING_CONTINUOUS || Action == CollectActionEnum.WAITING_FOR_TAP || Action == CollectActionEnum.MOVING; } }
        public bool CanCollectTap { get { return !FeatureIsReadOnly && !EditGeometryMode; } }
        public bool CanCollectNewGNSS { get { return !FeatureIsReadOnly && !EditGeometryMode; } }
        /// <summary>
        /// On an editable feature, edit mode chooses between recollecting (CanRecollectGNSS) and
        /// collecting new (CanCollectNewGNSS); exactly one of the two is true.
        /// </summary>
        public bool CanRecollectGNSS { get { return !FeatureIsReadOnly && EditGeometryMode; } }
        public bool CanCollectContinuous { get { return !FeatureIsReadOnly && !EditGeometryMode && IsLineOrPolygon; } }
        /// <summary>
        /// Coordinate editing for points requires no action in progress and a non-line, non-polygon
        /// feature.
        /// </summary>
        public bool CanEditCoordinatesForPoint { get { return !FeatureIsReadOnly && Action == CollectActionEnum.NONE && !IsLineOrPolygon; } }
        public bool CanEditGeometryForLineOrPoly { get { return !FeatureIsReadOnly && Action == CollectActionEnum.NONE && ( CollectedStatus == CollectStatusEnum.COLLECTED_LINE || CollectedStatus == CollectStatusEnum.COLLECTED_POLY || CollectedStatus == CollectStatusEnum.COLLECTED_INCOMPLETE ); } }
        public bool CanEditTap { get { return !FeatureIsReadOnly && EditGeometryMode; } }
        /// <summary>
        /// COLLECTED_INCOMPLETE counts alongside line and polygon, so vertices can be deleted
        /// before a shape is complete.
        /// </summary>
        public bool CanDeletePoint { get { return !FeatureIsReadOnly && EditGeometryMode && ( CollectedStatus == CollectStatusEnum.COLLECTED_LINE || CollectedStatus == CollectStatusEnum.COLLECTED_POLY || CollectedStatus == CollectStatusEnum.COLLECTED_INCOMPLETE ); } }

        /// <summary>
        /// Depends on collect mode, an idle action, a line or polygon type and collected vertices;
        /// it does not read FeatureIsReadOnly or EditGeometryMode.
        /// </summary>
        public bool CanEnterVertexEditMode { get { return IsInCollectMode && Action == CollectActionEnum.NONE && IsLineOrPolygon  && ( CollectedStatus == CollectStatusEnum.COLLECTED_LINE || CollectedStatus == CollectStatusEnum.COLLECTED_POLY || CollectedStatus == CollectStatusEnum.COLLECTED_INCOMPLETE ); } }

        /// <summary>
        /// The slider needs both the entry conditions and VertexEditMode switched on.
        /// </summary>
        public bool CanShowVertexSlider { get { return CanEnterVertexEditMode && VertexEditMode; } }


        public bool HasAlarmWhileCollectingGNSSPoint { get { return HasQualityAlarm && IsCollectingGNSSPoint; } }
        public bool HasAlarmWhileCollectingGNSSContinuous { get { return HasQualityAlarm && IsCollectingGNSSContinuous; } }
        public bool NoGNSSWhileCollectingGNSSPoint { get { return !GNSSAvailable && IsCollectingGNSSPoint; } }
        public bool NoGNSSWhileCollectingGNSSContinuous { get { return !GNSSAvailable && IsCollectingGNSSContinuous; } }
        /// <summary>
        /// Limited to editable point features with no action running, and then only when the offset
        /// may be changed or one is already set.
        /// </summary>
        public bool CanShowOffset { get { return !FeatureIsReadOnly && Action == CollectActionEnum.NONE && !IsLineOrPolygon && ( CanChangeOffset || HasOffset ); } }
  
        /// <summary>
        /// False both for a null Offset and for one whose Empty flag is set.
        /// </summary>
        public bool HasOffset { get { return Offset != null && !Offset.Empty; } }
        #endregion

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Reset()
        {
            // Action is reset first so the GNSS flags clear and OnActionChanged fires; setting
            // NOT_COLLECTED then turns EditGeometryMode off through the CollectedStatus setter.
            // GNSSAvailable is left untouched.
            Action = CollectActionEnum.NONE;
            CanChangeOffset = false;
            CollectedStatus = CollectStatusEnum.NOT_COLLECTED;
            CurrentVertexIndex = -1;

            CollectProgress = 0;
            FeatureIsReadOnly = false;
            HasQualityAlarm = false;
            IsLineOrPolygon = false;
            IsInCollectMode = false;
            Offset = null;
            VertexEditMode = false;
        }
    }
}
