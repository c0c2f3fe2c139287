/*
 * Turns GNSS receiver callbacks into display strings, unit choices and alarm flags for a GNSS
 * status screen. OnStart picks units, blanks the counters and registers the instance with the GNSS
 * manager, which then calls the async handlers below. Time messages store the receiver's UTC and
 * the device clock offset, which timestamp the other data. Each later time message blanks
 * accuracy, DOP and satellite counts whose timestamps are more than 12 s away. Two cancellable
 * timers, started on a connected status, raise NoNMEAData or PPAnomaly when no time message
 * follows, and every alarm flag rolls up into HasAlarm and HasAlarmOrDataIssue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Torvoza.Common.GNSS;

using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;

using Torvoza.Mobile.Library.GNSSDriver;
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.Projection;

using Torvoza.Mobile.Include.Unit;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Application.EZCollector.Helpers;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels.GNSS
{
    /// <summary>
    /// Provides data-bound access to the <see cref="Views.GnssStatusView"/> class.
    /// </summary>
    public class GnssStatusViewModel : ViewModel_IGNSSClient_Base
    {
        /// <summary>
        /// Supplies the selected project, whose presentation units, alarm thresholds and geoid
        /// manager drive formatting and alarm checks.
        /// </summary>
        private readonly CollectManager Manager = CollectManager.Instance();
        private readonly EZCollector.Settings.Application AppSettings = EZCollector.Settings.Application.Singleton();

        /// <summary>
        /// Latest receiver time from either an RTK or a PP time message; it stays null until the
        /// first one arrives, and the mock-source and solution-type checks are skipped or fall back
        /// while it is null.
        /// </summary>
        private GNSSTime m_LastReceivedGNSSTime = null;
        /// <summary>
        /// These timestamps are kept in receiver time (device UtcNow minus the offset). At their
        /// default DateTime.MinValue they are far more than 12 s from any receiver time, so the
        /// first time message blanks the matching fields.
        /// </summary>
        private DateTime m_LastReceivedStdDevTimeStamp;
        private DateTime m_LastReceivedDOPSTimeStamp;
        private DateTime m_LastReceivedNbSatsTimeStamp;
        private DateTime m_LastReceivedMockExtrasTimeStamp;

        /// <summary>
        /// Device UtcNow minus the last receiver UTC, in seconds. If the device clock runs 3 s
        /// ahead, this is 3, and UtcNow.AddSeconds(-3) gives the receiver's current time.
        /// </summary>
        double m_DeviceTimeOffsetInSeconds = 0;
        private const double PPDATA_TIMEOUT_SECONDS = 25.0;
        private const double NMEA_TIMEOUT_SECONDS = 10.0;
        /// <summary>
        /// Seconds a stored accuracy, DOP or satellite-count timestamp may differ from the latest
        /// receiver time before the time handlers blank that field.
        /// </summary>
        private const double OLDVALUES_TIMEOUT = 12.0;

        /// <summary>
        /// Both timers are built in the constructor and started by StatusUpdateAsync according to
        /// driver type. The matching time handler stops them, and a non-connected status stops them
        /// too.
        /// </summary>
        private readonly CancellableTimer m_PPTimeTimeout;
        private readonly CancellableTimer m_RTKTimeTimeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssStatusViewModel"/> class.
        /// </summary>
        public GnssStatusViewModel()
        {
            // A measurement-settings message or a project data read both re-run unit and mapping
            // selection, so later formatting uses the new units.
            MessagingCenter.Subscribe<MeasurementsView>(this, "MeasurementSettingsChanged", (sender) => { if (this != null) SetMappingAndUnitSytem(); });
            Manager.MySelectedProject.OnProjectDataRead += (sender, e) => { if (this != null) SetMappingAndUnitSytem(); };
            // Fires after 10 s without a stop. It raises NoNMEAData and broadcasts "NoNMEAData"
            // only while the driver still reports connected. TimeReceivedAsync stops it and clears
            // the flag.
            m_RTKTimeTimeout = new CancellableTimer(TimeSpan.FromSeconds(NMEA_TIMEOUT_SECONDS), () =>
            {
                if (Torvoza.Mobile.Application.EZCollector.GNSS.GNSSManager.Singleton().LastStatus == GNSSDriverStatus.ceConnected)
                {
                    NoNMEAData = true;
                    MessagingCenter.Send(this, "NoNMEAData");
                }
            }, false, false);
            // Same pattern for post-processed drivers with a 25 s delay. TimePPReceivedAsync stops
            // it and clears PPAnomaly.
            m_PPTimeTimeout = new CancellableTimer(TimeSpan.FromSeconds(PPDATA_TIMEOUT_SECONDS), () =>
            {
                if (Torvoza.Mobile.Application.EZCollector.GNSS.GNSSManager.Singleton().LastStatus == GNSSDriverStatus.ceConnected)
                {
                    PPAnomaly = true;
                    MessagingCenter.Send(this, "PPAnomaly");
                }
            }, false, false);
        }

        /// <summary>
        /// Units are chosen first, then the DOP and satellite counters start blank until fresh data
        /// arrives.
        /// </summary>
        private void Initialize()
        {
            SetMappingAndUnitSytem();
            PDOPText = "";
            HDOPText = "";
            SatellitesUsed = "";
            SatellitesTotal = "";
        }

        /// <summary>
        /// Called when displaying the GnssStatusViewModel.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            Initialize();

            // Registration comes after Initialize, so units and blank fields are already set when
            // the manager starts delivering messages.
            GNSSManager.Singleton().AddClient(this);
        }

        /// <summary>
        /// Called when resuming the GnssStatusViewModel.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// Sets mapping and unit system.
        /// </summary>
        private void SetMappingAndUnitSytem()
        {
            MappingSystem = ProjectionManager.Singleton().CurrentMappingName;

            // The mapping name is formatted into the localized position caption.
            PositionMappingSystem = String.Format(Resources.Language.View_GNSSPosition_PositionWithMappingSystem, MappingSystem);

            if (Manager.MySelectedProject!= null)
            {
                // Imperial and US Survey projects show horizontal distances and accuracies in
                // feet. Any other unit, or no selected project, uses meters.
                if (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == Common.Project.MeasureUnitDefinition.Imperial || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == Common.Project.MeasureUnitDefinition.USSurvey)
                {
                    SetDistUnit(Unit_Length.Feet);
                }
                else
                {
                    SetDistUnit(Unit_Length.Meter);
                }
            }
            else
                SetDistUnit(Unit_Length.Meter);

            // Heights switch to feet only for Imperial. A US Survey height unit stays in meters
            // here.
            if (Manager.MySelectedProject != null && Manager.MySelectedProject.ProjectParameters.Presentation.HeightUnit == Common.Project.MeasureUnitDefinition.Imperial)
            {
                SetVerticalUnit(Unit_Length.Feet);
            }
            else
            {
                SetVerticalUnit(Unit_Length.Meter);
            }

            // CurrentMappingUnits is compared as meters per unit. 1 keeps meters, 0.3048
            // (international foot) gives Feet, and 0.304800609601 (US survey foot) gives
            // US_Survey_Feet. Any other factor keeps meters, and the 1e-12 tolerance absorbs
            // floating-point noise.
            SetProjectionUnit(Unit_Length.Meter);
            if (ProjectionManager.Singleton().CurrentMappingUnits != 1)
            {
                if (Math.Abs(ProjectionManager.Singleton().CurrentMappingUnits - 0.3048) <= 0.000000000001)
                {
                    SetProjectionUnit(Unit_Length.Feet);
                }
                else
                {
                    if (Math.Abs(ProjectionManager.Singleton().CurrentMappingUnits - 0.304800609601) <= 0.000000000001)
                    {
                        SetProjectionUnit(Unit_Length.US_Survey_Feet);
                    }
                }
            }

            // Only one coordinate block is visible at a time: latitude/longitude for a geographic
            // mapping, X/Y otherwise.
            if (ProjectionManager.Singleton().CurrentMappingIsGeo)
            {
                GNSSProjectedToGeoVisible = true;
                GNSSProjectedToXYVisible = false;
            }
            else
            {
                GNSSProjectedToGeoVisible = false;
                GNSSProjectedToXYVisible = true;
            }

            // The orthometric height row appears only when the selected project has a geoid
            // manager that can supply undulations.
            HeightOrthoVisible = (Manager.MySelectedProject != null && Manager.MySelectedProject.GeoidManager != null);
        }

        private void UpdateGNSSSource()
        {
            // This relies on enum ordering: every driver type at or after ceDalnofenPP counts as
            // post-processed, which adds " (PP)" to the source label and selects the PP timer.
            bool isCorrected = ((int)AppSettings.GNSS.DriverType >= (int)GNSSDriverReceiverType.ceDalnofenPP);
            switch (AppSettings.GNSS.ConnectedThrough)
            {
                case GNSSDriverConnectionType.ceInternalAPI:
                    {
                        // With the internal API, the source reads as mock when mock extras arrived
                        // within 2 s of the last receiver time. Before any time message it reads
                        // as internal.
                        if (m_LastReceivedGNSSTime != null && Math.Abs((m_LastReceivedMockExtrasTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) < 2.0)
                            SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_Mock;
                        else
                            SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_Internal;
                        break;
                    }

                case GNSSDriverConnectionType.ceBluetooth:
                    {
                        SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_Bluetooth + (isCorrected ? " (PP)" : "");
                        break;
                    }

                case GNSSDriverConnectionType.ceNetwork:
                    {
                        SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_Network + (isCorrected ? " (PP)" : "");
                        break;
                    }

                case GNSSDriverConnectionType.ceSerial:
                    {
                        SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_Serial + (isCorrected ? " (PP)" : "");
                        break;
                    }

                // Playback and unlisted connection types never get the " (PP)" suffix.
                case GNSSDriverConnectionType.cePlayback:
                    {
                        SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_Playback;
                        break;
                    }

                default:
                    SlnSource = Resources.Language.View_GNSSPosition_GNSSSource_None;
                    break;
            }
        }

        /// <summary>
        /// While false, the handlers skip most display updates. Time bookkeeping, timers,
        /// GNSSAvailable and the status flags still change.
        /// </summary>
        private bool m_IsPresentOnScreen = false;
        public bool IsPresentOnScreen { get => m_IsPresentOnScreen; set => SetProperty(ref m_IsPresentOnScreen, value); }

        private string m_strMappingSystem;
        public string MappingSystem
        {
            get => m_strMappingSystem;
            set => SetProperty(ref m_strMappingSystem, value);
        }

        private string m_PositionMappingSystem;

        public string PositionMappingSystem
        {
            get => m_PositionMappingSystem;

            set => SetProperty(ref m_PositionMappingSystem, value);
        }

        private bool m_GNSSAvailable = false;
        /// <summary>
        /// Clearing availability forces HasAlarm off, which also recomputes HasAlarmOrDataIssue.
        /// Setting it back to true does not restore HasAlarm until one of the individual alarm
        /// setters runs again.
        /// </summary>
        public bool GNSSAvailable { get => m_GNSSAvailable; set { SetProperty(ref m_GNSSAvailable, value); if (!m_GNSSAvailable) HasAlarm = false; } }

        private bool m_HasPDOPAlarm = false;
        /// <summary>
        /// Each individual alarm setter recomputes HasAlarm from all four alarm fields, masked by
        /// GNSSAvailable. A PDOP alarm raised while GNSS is unavailable therefore leaves HasAlarm
        /// false.
        /// </summary>
        public bool HasPDOPAlarm { get => m_HasPDOPAlarm; set { SetProperty(ref m_HasPDOPAlarm, value); HasAlarm = GNSSAvailable && (m_HasPDOPAlarm || m_HasHDOPAlarm || m_HasNbsatAlarm || m_HasHorizAccuracyAlarm); } }
        private bool m_HasHDOPAlarm = false;
        public bool HasHDOPAlarm { get => m_HasHDOPAlarm; set { SetProperty(ref m_HasHDOPAlarm, value); HasAlarm = GNSSAvailable && (m_HasPDOPAlarm || m_HasHDOPAlarm || m_HasNbsatAlarm || m_HasHorizAccuracyAlarm); } }
        private bool m_HasNbsatAlarm = false;
        public bool HasNbsatAlarm { get => m_HasNbsatAlarm; set { SetProperty(ref m_HasNbsatAlarm, value); HasAlarm = GNSSAvailable && (m_HasPDOPAlarm || m_HasHDOPAlarm || m_HasNbsatAlarm || m_HasHorizAccuracyAlarm); } }
        private bool m_HasHorizAccuracyAlarm = false;
        public bool HasHorizAccuracyAlarm { get => m_HasHorizAccuracyAlarm; set { SetProperty(ref m_HasHorizAccuracyAlarm, value); HasAlarm = GNSSAvailable && (m_HasPDOPAlarm || m_HasHDOPAlarm || m_HasNbsatAlarm || m_HasHorizAccuracyAlarm); } }

        private bool m_HasAlarm = false;
        /// <summary>
        /// HasAlarmOrDataIssue is true for any alarm, a PP anomaly, missing NMEA data, or GNSS
        /// available without a sky plot. Example: a position has arrived but no sky plot yet, so it
        /// is true.
        /// </summary>
        public bool HasAlarm { get => m_HasAlarm; set { SetProperty(ref m_HasAlarm, value); HasAlarmOrDataIssue = m_HasAlarm || PPAnomaly || NoNMEAData || (GNSSAvailable && !SkyPlotAvailable); } }

        private bool m_HasAlarmOrDataIssue = false;
        public bool HasAlarmOrDataIssue { get => m_HasAlarmOrDataIssue;  set => SetProperty(ref m_HasAlarmOrDataIssue, value); }

        private bool m_SkyPlotAvailable = false;
        /// <summary>
        /// The sky plot, PP and NMEA setters recompute the same combined flag, so a change to any
        /// input updates it immediately.
        /// </summary>
        public bool SkyPlotAvailable { get => m_SkyPlotAvailable; set { SetProperty(ref m_SkyPlotAvailable, value); HasAlarmOrDataIssue = m_HasAlarm || PPAnomaly || NoNMEAData || (GNSSAvailable && !SkyPlotAvailable); } }

        private bool m_PPAnomaly = false;
        public bool PPAnomaly { get => m_PPAnomaly; set { SetProperty(ref m_PPAnomaly, value); HasAlarmOrDataIssue = m_HasAlarm || PPAnomaly || NoNMEAData || (GNSSAvailable && !SkyPlotAvailable); } }

        private bool m_NoNMEAData = false;
        public bool NoNMEAData { get => m_NoNMEAData; set { SetProperty(ref m_NoNMEAData, value); HasAlarmOrDataIssue = m_HasAlarm || PPAnomaly || NoNMEAData || (GNSSAvailable && !SkyPlotAvailable); } }

        /// <summary>
        /// Coordinates get precision 4 when the last horizontal accuracy is below 1.0, otherwise 3.
        /// An exact 0 for any component is treated as missing and shown blank.
        /// </summary>
        private void SetGeoMapping(double dLat, double dLon, double dHgt)
        {
            int coordPrecision = 3;
            if (LastReceivedHorizonalAccuracy < 1.0)
                coordPrecision = 4;
            LatitudeMapping = dLat == 0 ? "" : CoordinateFormatHelper.DDToDMS_NS(dLat, coordPrecision);
            LongitudeMapping = dLon == 0 ? "" : CoordinateFormatHelper.DDToDMS_EW(dLon, coordPrecision);
            HeightMapping = dHgt == 0 ? "" : UnitFormatHelper.FormatLength(dHgt, m_VerticalUnit, 2, UnitFormatHelper.OutputType.ShortUnit);
        }
        private string m_strLatMapping;
        public string LatitudeMapping
        {
            get => m_strLatMapping;
            set => SetProperty(ref m_strLatMapping, value);
        }
        private string m_strLonMapping;
        public string LongitudeMapping
        {
            get => m_strLonMapping;
            set => SetProperty(ref m_strLonMapping, value);
        }
        private string m_strHgtMapping;
        public string HeightMapping
        {
            get => m_strHgtMapping;
            set => SetProperty(ref m_strHgtMapping, value);
        }
        /// <summary>
        /// X and Y use the projection unit while H uses the vertical unit. As elsewhere, an exact 0
        /// shows as blank.
        /// </summary>
        private void SetXYH(double dX, double dY, double dH)
        {
            XMapping = dX == 0 ? "" : UnitFormatHelper.FormatLength(dX, m_ProjectionUnit, 2, UnitFormatHelper.OutputType.ShortUnit);
            YMapping = dY == 0 ? "" : UnitFormatHelper.FormatLength(dY, m_ProjectionUnit, 2, UnitFormatHelper.OutputType.ShortUnit);
            HMapping = dH == 0 ? "" : UnitFormatHelper.FormatLength(dH, m_VerticalUnit, 2, UnitFormatHelper.OutputType.ShortUnit);
        }
        private string m_strX;
        public string XMapping
        {
            get => m_strX;
            set => SetProperty(ref m_strX, value);
        }
        private string m_strY;
        public string YMapping
        {
            get => m_strY;
            set => SetProperty(ref m_strY, value);
        }
        private string m_strH;
        public string HMapping
        {
            get => m_strH;
            set => SetProperty(ref m_strH, value);
        }
        /// <summary>
        /// Orthometric height is ellipsoidal height minus geoid undulation. For example, 120.0 with
        /// an undulation of 45.3 gives 74.7. It is blank when the height is 0, when there is no
        /// geoid manager, or when GetUndulation returns null.
        /// </summary>
        private void SetOrthoHeight(double latDegrees, double lonDegrees, double ellHeight)
        {
            if (ellHeight == 0)
            {
                HeightMSL = "";
                return;
            }
            if (Manager.MySelectedProject.GeoidManager != null)
            {
                double? undulation = Manager.MySelectedProject.GeoidManager.GetUndulation(latDegrees, lonDegrees);
                HeightMSL = (undulation != null) ? UnitFormatHelper.FormatLength(ellHeight - (double)undulation, m_VerticalUnit, 2, UnitFormatHelper.OutputType.ShortUnit) : "";
            }
            else
                HeightMSL = "";
        }
        private string m_strHgtMSL;
        public string HeightMSL
        {
            get => m_strHgtMSL;
            set => SetProperty(ref m_strHgtMSL, value);
        }
        /// <summary>
        /// Clears coordinates, orthometric height and accuracies. DOP and satellite counts are left
        /// for their own handlers.
        /// </summary>
        private void HideCoordinates()
        {
            LongitudeMapping = LatitudeMapping = HeightMapping = XMapping = YMapping = HMapping = HeightMSL = HAcc = VAcc = String.Empty;
        }
        private void SetAcc(double dH, double dV)
        {
            SetHAcc(dH);
            SetVAcc(dV);
        }
        /// <summary>
        /// Horizontal accuracy uses the distance unit, 2 decimals and a "±" prefix. It turns red
        /// and raises the alarm when above the project maximum. For example, with Max 0.5, 0.8
        /// alarms and 0.4 does not.
        /// </summary>
        private void SetHAcc(double dH)
        {
            HAcc = dH == 0 ? "" : "± " + UnitFormatHelper.FormatLength(dH, m_DistanceUnit, 2, UnitFormatHelper.OutputType.ShortUnit);
            if (dH > Manager.MySelectedProject.ProjectParameters.Alarms.HorizontalAccuracy.Max)
            {
                HorizontalAccuracyTextColor = Color.FromHex("#FF3333");
                HasHorizAccuracyAlarm = true;
            }
            else
            {
                HorizontalAccuracyTextColor = Color.Black;
                HasHorizAccuracyAlarm = false;
            }
        }
        /// <summary>
        /// Vertical accuracy uses the vertical unit with 1 decimal. No alarm is checked for it.
        /// </summary>
        private void SetVAcc(double dV)
        {
            VAcc = dV == 0 ? "" : "± " + UnitFormatHelper.FormatLength(dV, m_VerticalUnit, 1, UnitFormatHelper.OutputType.ShortUnit);
        }
        /// <summary>
        /// DOPs display with one decimal, and 0 shows blank. A threshold of 0 or a null DOP section
        /// disables the alarm. For example, with PDOPMax 6, a PDOP of 7.2 alarms. SetDOPS(0, 0)
        /// therefore blanks both values and clears both alarms.
        /// </summary>
        private void SetDOPS(double dPDOP, double dHDOP)
        {
            PDOPText = dPDOP == 0 ? "" : String.Format("{0:F1}", dPDOP);
            HDOPText = dHDOP == 0 ? "" : String.Format("{0:F1}", dHDOP);
            HasPDOPAlarm = Manager.MySelectedProject.ProjectParameters.Alarms.DOP != null && Manager.MySelectedProject.ProjectParameters.Alarms.DOP.PDOPMax != 0 && dPDOP > Manager.MySelectedProject.ProjectParameters.Alarms.DOP.PDOPMax;
            HasHDOPAlarm = Manager.MySelectedProject.ProjectParameters.Alarms.DOP != null && Manager.MySelectedProject.ProjectParameters.Alarms.DOP.HDOPMax != 0 && dHDOP > Manager.MySelectedProject.ProjectParameters.Alarms.DOP.HDOPMax;
        }
        private string m_strHAcc;
        public string HAcc
        {
            get => m_strHAcc;
            set => SetProperty(ref m_strHAcc, value);
        }
        private string m_strVAcc;
        public string VAcc
        {
            get => m_strVAcc;
            set => SetProperty(ref m_strVAcc, value);
        }

        private Color m_HorizontalAccuracyTextColor = Color.Black;
        public Color HorizontalAccuracyTextColor
        {
            get => m_HorizontalAccuracyTextColor;
            set => SetProperty(ref m_HorizontalAccuracyTextColor, value);
        }

        private string m_strSource;
        public string SlnSource
        {
            get => m_strSource;
            set => SetProperty(ref m_strSource, value);
        }
        private string m_strFixType;
        public string SlnFixType
        {
            get => m_strFixType;
            set => SetProperty(ref m_strFixType, value);
        }
        /// <summary>
        /// The initial 10.0 keeps coordinate precision at 3 until a positive horizontal accuracy
        /// arrives from StdDevReceivedAsync.
        /// </summary>
        private double LastReceivedHorizonalAccuracy = 10.0; // arbitrary
        private Unit_Length m_DistanceUnit;
        private Unit_Length m_ProjectionUnit;
        private Unit_Length m_VerticalUnit;
        /// <summary>
        /// The three unit setters only store the value. No property change is raised, so the new
        /// unit shows on the next formatted update.
        /// </summary>
        private void SetDistUnit(Unit_Length unit)
        {
            if (m_DistanceUnit != unit)
                m_DistanceUnit = unit;
        }
        private void SetProjectionUnit(Unit_Length unit)
        {
            if (m_ProjectionUnit != unit)
                m_ProjectionUnit = unit;
        }
        private void SetVerticalUnit(Unit_Length unit)
        {
            if (m_VerticalUnit != unit)
                m_VerticalUnit = unit;
        }

        private bool m_boGNSSProjectedToXYVisi;
        public bool GNSSProjectedToXYVisible
        {
            get => m_boGNSSProjectedToXYVisi;
            set => SetProperty(ref m_boGNSSProjectedToXYVisi, value);
        }

        private bool m_boGNSSProjectedToGeoVisi;
        public bool GNSSProjectedToGeoVisible
        {
            get => m_boGNSSProjectedToGeoVisi;
            set => SetProperty(ref m_boGNSSProjectedToGeoVisi, value);
        }

        private bool m_HeightOrthoVisible = false;
        public bool HeightOrthoVisible
        {
            get => m_HeightOrthoVisible;
            set => SetProperty(ref m_HeightOrthoVisible, value);
        }

        /// <summary>
        /// Guards the per-constellation counts and the constellation removals in the satellite-list
        /// and interruption handlers.
        /// </summary>
        private readonly object m_PRNListLock = new object();
        /// <summary>
        /// Used-satellite count per constellation. A new list resets only the constellations it
        /// covers, so the total sums the latest count of every constellation seen so far.
        /// </summary>
        private Dictionary<Constellation, int> m_SatCountPerConstel = new Dictionary<Constellation, int>();

        /// <summary>
        /// Master sky-plot list keyed by PRN plus constellation. SkyPlotList is a sorted display
        /// copy rebuilt from it.
        /// </summary>
        private ObservableCollection<SkyPlotInfo> m_SkyPlotListAll = new ObservableCollection<SkyPlotInfo>();

        /// <summary>
        /// The index only advances when nothing is removed, because RemoveAt shifts the next entry
        /// into the current slot.
        /// </summary>
        private void RemoveConstelFromSkyPlotList(Constellation constel)
        {
            int cpt = 0;
            while (cpt < m_SkyPlotListAll.Count)
            {
                if (m_SkyPlotListAll[cpt].Constel == constel)
                    m_SkyPlotListAll.RemoveAt(cpt);
                else
                    cpt++;
            }
        }

        /// <summary>
        /// SBAS satellites match by their SBAS grouping rather than by Constel, so only the entries
        /// in the same SBAS system are removed. Other constellations match on Constel.
        /// </summary>
        private void RemoveConstelFromSkyPlotList(SatelliteInfo satInfo)
        {
            int cpt = 0;
            while (cpt < m_SkyPlotListAll.Count)
            {
                if (satInfo.Constel == Constellation.SBAS)
                {
                    if (m_SkyPlotListAll[cpt].GetSBASConstellation() == satInfo.GetSBASConstellation())
                        m_SkyPlotListAll.RemoveAt(cpt);
                    else
                        cpt++;
                }
                else
                {
                    if (m_SkyPlotListAll[cpt].Constel == satInfo.Constel)
                        m_SkyPlotListAll.RemoveAt(cpt);
                    else
                        cpt++;
                }
            }
        }

        /// <summary>
        /// Counts only satellites above 0.1 degrees elevation. Zero visible satellites shows blank
        /// rather than "0".
        /// </summary>
        private void SetSatelliteTotalCount()
        {
            if (SkyPlotList != null)
            {
                int nbSat = 0;
                foreach (var Sat in SkyPlotList)
                {
                    if (Sat.ElevationDeg > 0.1)
                        nbSat++;
                }
                if (nbSat == 0)
                    SatellitesTotal = "";
                else
                    SatellitesTotal = nbSat.ToString();
            }
        }

        /// <summary>
        /// A count of 0 shows blank and never alarms. Otherwise the alarm fires when the count is
        /// below the project minimum, for example 4 used with Min 5.
        /// </summary>
        private void SetSatelliteUsedCount(int satUsed)
        {
            if (satUsed == 0)
                SatellitesUsed = "";
            else
                SatellitesUsed = satUsed.ToString();
            HasNbsatAlarm = Manager.MySelectedProject.ProjectParameters.Alarms.Satellites != null && satUsed > 0 && satUsed < Manager.MySelectedProject.ProjectParameters.Alarms.Satellites.Min;
        }

        private ObservableCollection<SkyPlotInfo4Display> m_SkyPlotList = new ObservableCollection<SkyPlotInfo4Display>();
        public ObservableCollection<SkyPlotInfo4Display> SkyPlotList
        {
            get => m_SkyPlotList;
            set => SetProperty(ref m_SkyPlotList, value);
        }

        private string m_SatellitesUsed;
        public string SatellitesUsed
        {
            get => m_SatellitesUsed;
            set => SetProperty(ref m_SatellitesUsed, value);
        }

        private string m_SatellitesTotal;
        public string SatellitesTotal
        {
            get => m_SatellitesTotal;
            set => SetProperty(ref m_SatellitesTotal, value);
        }

        private string m_dPDOPText;
        public string PDOPText
        {
            get => m_dPDOPText;
            set => SetProperty(ref m_dPDOPText, value);
        }
        private string m_dHDOPText;
        public string HDOPText
        {
            get => m_dHDOPText;
            set => SetProperty(ref m_dHDOPText, value);
        }

        #region IGNSSClient Handling

        override public Task PositionReceivedAsync(DecodedPosition Data)
        {
            if (IsPresentOnScreen)
            {
                // Antenna height is subtracted before projection. For example, 105.0 with a 2.0
                // antenna height gives 103.0.
                double ellipsoideHeight = Data.EllipsoidalHeight - AppSettings.AntennaHeightMeters;
                // An all-zero position is treated as no fix. It hides the coordinates and returns
                // before GNSSAvailable is set back to true.
                if (Data.LatitudeDegree == 0 && Data.LongitudeDegree == 0 && Data.EllipsoidalHeight == 0)
                {
                    HideCoordinates();
                    GNSSAvailable = false;
                    return Task.CompletedTask;
                }

                try
                {
                    // If the transform returns null, the previous strings stay on screen.
                    MappingSystemCoordinate currentCoordinates = ProjectionManager.Singleton().ITRF2000ToCurrentMapping(Data.LatitudeDegree, Data.LongitudeDegree, ellipsoideHeight);
                    if (currentCoordinates != null)
                    {
                        if (currentCoordinates.IsLatLon)
                        {
                            SetGeoMapping(currentCoordinates.Latitude, currentCoordinates.Longitude, currentCoordinates.EllipsHeight);
                            SetOrthoHeight(currentCoordinates.Latitude, currentCoordinates.Longitude, currentCoordinates.EllipsHeight);
                        }
                        else
                        {
                            // The geoid lookup uses the original latitude and longitude, because
                            // the projected result carries X/Y instead of geographic coordinates.
                            SetXYH(currentCoordinates.X, currentCoordinates.Y, currentCoordinates.EllipsHeight);
                            SetOrthoHeight(Data.LatitudeDegree, Data.LongitudeDegree, currentCoordinates.EllipsHeight);
                        }
                    }
                }
                catch
                {
                    // If projection throws, the raw latitude, longitude and antenna-corrected
                    // height are shown, and X/Y/H are blanked.
                    SetGeoMapping(Data.LatitudeDegree, Data.LongitudeDegree, ellipsoideHeight);
                    SetOrthoHeight(Data.LatitudeDegree, Data.LongitudeDegree, ellipsoideHeight);
                    SetXYH(0, 0, 0);
                }
            }
            // This runs even when the screen is hidden, so availability still tracks incoming
            // positions.
            GNSSAvailable = true;
            return Task.CompletedTask;
        }
        override public Task StdDevReceivedAsync(DecodedStdDev Data)
        {
            // The device clock is converted to receiver time and snapped to the exact receiver UTC
            // when within 1 s. This gives the timestamp later compared against OLDVALUES_TIMEOUT.
            DateTime lastKnownGPSTime = DateTime.UtcNow.AddSeconds(-m_DeviceTimeOffsetInSeconds);
            if (m_LastReceivedGNSSTime != null)
            {
                if (Math.Abs((lastKnownGPSTime - m_LastReceivedGNSSTime.UTC).TotalSeconds) < 1.0)
                    lastKnownGPSTime = m_LastReceivedGNSSTime.UTC;
            }
            if (IsPresentOnScreen)
            {
                // Horizontal accuracy is the root sum square of the latitude and longitude
                // deviations. For example, 0.3 and 0.4 give 0.5. Only a positive result updates
                // the coordinate-precision input.
                double horizontalAccuracy = Data.Latitude * Data.Latitude + Data.Longitude * Data.Longitude;
                if (horizontalAccuracy > 0)
                    horizontalAccuracy = Math.Sqrt(horizontalAccuracy);
                if (horizontalAccuracy > 0)
                    LastReceivedHorizonalAccuracy = horizontalAccuracy;
                SetAcc(horizontalAccuracy, Data.Height);
            }
            m_LastReceivedStdDevTimeStamp = lastKnownGPSTime;
            return Task.CompletedTask;
        }

        override public Task SolutionTypeReceivedAsync(DecodedSolutionType Data)
        {
            // The solution type is ignored while mock extras arrived within 2 s of receiver time,
            // since LocationExtrasReceivedAsync sets it from the extras then. Nothing updates
            // before the first time message.
            if (IsPresentOnScreen && m_LastReceivedGNSSTime != null)
            {
                if (Math.Abs((m_LastReceivedMockExtrasTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > 2.0)
                {
                    UpdateSolutionType(Data.SolutionType);
                }
            }
            return Task.CompletedTask;
        }

        override public Task DOPsReceivedAsync(DecodedDOPs Data)
        {
            DateTime lastKnownGPSTime = DateTime.UtcNow.AddSeconds(-m_DeviceTimeOffsetInSeconds);
            if (m_LastReceivedGNSSTime != null)
            {
                if (Math.Abs((lastKnownGPSTime - m_LastReceivedGNSSTime.UTC).TotalSeconds) < 1.0)
                    lastKnownGPSTime = m_LastReceivedGNSSTime.UTC;
            }
            if (IsPresentOnScreen)
            {
                SetDOPS(Data.PDOP, Data.HDOP);
            }
            m_LastReceivedDOPSTimeStamp = lastKnownGPSTime;
            return Task.CompletedTask;
        }

        override public Task SatellitesListReceivedAsync(DecodedSatellitesList Data)
        {
            if (IsPresentOnScreen)
            {
                int SatUsedAsPosition = 0;
                lock (m_PRNListLock)
                {
                    // dealing with satellites by constel because when an external source
                    // is sending the GSA/GSV, ex. : QGNSS might be returning
                    // GSA with 22,80 as Used PRNs and GGV with GPS,(QZSS,GLONASS) for satellites in view
                    IEnumerable<Constellation> constelsFromSatList = Data.Satellites.Select(x => x.Constel).Distinct();
                    Constellation detectedConstel = GNSSConstellationHelper.GuessWhichConstellation(Data.Satellites, m_SkyPlotListAll); // if a mapping problem occurs, the guess will be used
                    if (detectedConstel == Constellation.Unknown)
                    {
                        foreach (Constellation cst in constelsFromSatList)
                            m_SatCountPerConstel[cst] = 0;
                    }
                    else
                        m_SatCountPerConstel[detectedConstel] = 0;

                    foreach (SatelliteInfo sat in Data.Satellites)
                    {
                        if (sat.Constel != Constellation.Unknown)
                        {
                            // When a constellation was guessed, all satellites in the list count
                            // under it whatever their own tag is. Satellites tagged Unknown are
                            // never counted.
                            Constellation realConstel = (detectedConstel != Constellation.Unknown) ? detectedConstel : sat.Constel;
                            m_SatCountPerConstel[realConstel]++;
                        }
                    }
                    // For example, GPS still holds 8 from an earlier list and this list brings 5
                    // GLONASS, so the used total is 13.
                    foreach (KeyValuePair<Constellation, int> nbperconstel in m_SatCountPerConstel)
                    {
                        SatUsedAsPosition += nbperconstel.Value;
                    }
                }
                DateTime lastKnownGPSTime = DateTime.UtcNow.AddSeconds(-m_DeviceTimeOffsetInSeconds);
                if (m_LastReceivedGNSSTime != null)
                {
                    if (Math.Abs((lastKnownGPSTime - m_LastReceivedGNSSTime.UTC).TotalSeconds) < 1.0)
                        lastKnownGPSTime = m_LastReceivedGNSSTime.UTC;
                }
                SetSatelliteUsedCount(SatUsedAsPosition);
                m_LastReceivedNbSatsTimeStamp = lastKnownGPSTime;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each received satellite updates or adds its entry and refreshes LastReceived. Entries
        /// unseen for more than 10 s are then dropped, and a new sorted collection replaces
        /// SkyPlotList so the binding sees the change.
        /// </summary>
        override public Task SkyPlotReceivedAsync(DecodedSkyPlot Data)
        {
            if (IsPresentOnScreen)
            {
                SkyPlotAvailable = true;
                foreach (var infoReceived in Data.Satellites)
                {
                    // match on both PRN and constellation, since PRNs may repeat between constellations
                    var infoFound = m_SkyPlotListAll.FirstOrDefault(x => x.PRN == infoReceived.PRN && x.Constel == infoReceived.Constel);
                    if (infoFound == null)
                    {
                        infoReceived.LastReceived = DateTime.UtcNow;
                        m_SkyPlotListAll.Add(infoReceived);
                    }
                    else
                    {
                        infoFound.AzimuthDegree = infoReceived.AzimuthDegree;
                        infoFound.ElevationDegree = infoReceived.ElevationDegree;
                        infoFound.SNR = infoReceived.SNR;
                        infoFound.Status = infoReceived.Status;
                        infoFound.LastReceived = DateTime.UtcNow;
                    }
                }
                // The loop runs backwards so RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = m_SkyPlotListAll.Count - 1; i >= 0; i--)
                {
                    if (DateTime.UtcNow - m_SkyPlotListAll[i].LastReceived > TimeSpan.FromSeconds(NMEA_TIMEOUT_SECONDS))
                        m_SkyPlotListAll.RemoveAt(i);
                }
                var resp = new List<SkyPlotInfo4Display>();
                foreach(var obj in m_SkyPlotListAll)
                {
                    resp.Add(new SkyPlotInfo4Display() { Info = obj });
                }
                SkyPlotList = new ObservableCollection<SkyPlotInfo4Display>(resp.OrderBy(x => x.OrderKey));
                SetSatelliteTotalCount();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Extras are used only when the parser accepts them. Their timestamp, in receiver time, is
        /// what marks the source as mock and suppresses SolutionTypeReceivedAsync.
        /// </summary>
        override public Task LocationExtrasReceivedAsync(MockLocationExtraData Data)
        {
            if (Data.ExtraData != null)
            {
                MockLocationExtraParser mockExtraParser = new MockLocationExtraParser();
                if (mockExtraParser.Initialize(Data.ExtraData))
                {
                    m_LastReceivedMockExtrasTimeStamp = DateTime.UtcNow.AddSeconds(-m_DeviceTimeOffsetInSeconds);
                    if (IsPresentOnScreen)
                    {
                        double dHz = mockExtraParser.GetHorizontalAccuracy();
                        double dVt = mockExtraParser.GetVerticalAccuracy();
                        // A zero horizontal accuracy keeps the last shown value unless the field
                        // is still blank.
                        if (HAcc == "" || dHz != 0)
                            SetHAcc(dHz);
                        SetVAcc(dVt);
                        // Stamping these with the extras time keeps the time handlers from
                        // blanking values that came from the extras.
                        m_LastReceivedStdDevTimeStamp = m_LastReceivedMockExtrasTimeStamp;

                        double dHdop = mockExtraParser.GetHdop();
                        double dPdop = mockExtraParser.GetPdop();
                        SetDOPS(dPdop, dHdop);
                        m_LastReceivedDOPSTimeStamp = m_LastReceivedMockExtrasTimeStamp;

                        int nbUsedSat = mockExtraParser.GetNbUsedSatellites();
                        SetSatelliteUsedCount(nbUsedSat);
                        m_LastReceivedNbSatsTimeStamp = m_LastReceivedMockExtrasTimeStamp;

                        var solutionType = mockExtraParser.GetSolutionType();
                        UpdateSolutionType(solutionType);
                    }
                }
            }
            return Task.CompletedTask;
        }

        override public Task TimeReceivedAsync(DecodedRTKTime Data)
        {
            // The device offset is recomputed on every time message. Stale fields are then blanked
            // against this fresh receiver UTC.
            m_LastReceivedGNSSTime = Data.Time;
            m_DeviceTimeOffsetInSeconds = (DateTime.UtcNow - m_LastReceivedGNSSTime.UTC).TotalSeconds;
            if (IsPresentOnScreen)
            {
                DateTime lastReceived = m_LastReceivedStdDevTimeStamp;
                // For example, an accuracy stamped 15 s before receiver time exceeds 12 s and is
                // cleared.
                if (Math.Abs((m_LastReceivedStdDevTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > OLDVALUES_TIMEOUT)
                    SetAcc(0, 0);
                lastReceived = m_LastReceivedDOPSTimeStamp;
                if (Math.Abs((m_LastReceivedDOPSTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > OLDVALUES_TIMEOUT)
                {
                    SetDOPS(0, 0);
                }
                lastReceived = m_LastReceivedNbSatsTimeStamp;
                if (Math.Abs((m_LastReceivedNbSatsTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > OLDVALUES_TIMEOUT)
                    SetSatelliteUsedCount(0);
                UpdateGNSSSource();
            }
            // The NMEA timer is only stopped here. A connected status update must start it again
            // before NoNMEAData can be raised a second time.
            if ((m_RTKTimeTimeout != null) && (m_RTKTimeTimeout.IsRunning))
                m_RTKTimeTimeout.Stop();
            NoNMEAData = false;
            return Task.CompletedTask;
        }

        override public Task TimePPReceivedAsync(DecodedPPTime Data)
        {
            // The PP timer is stopped and the anomaly cleared before the timestamp bookkeeping,
            // which mirrors TimeReceivedAsync.
            if ((m_PPTimeTimeout != null) && (m_PPTimeTimeout.IsRunning))
                m_PPTimeTimeout.Stop();
            PPAnomaly = false;

            m_LastReceivedGNSSTime = Data.Time;
            m_DeviceTimeOffsetInSeconds = (DateTime.UtcNow - m_LastReceivedGNSSTime.UTC).TotalSeconds;
            if (IsPresentOnScreen)
            {
                DateTime lastReceived = m_LastReceivedStdDevTimeStamp;
                if (Math.Abs((m_LastReceivedStdDevTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > OLDVALUES_TIMEOUT)
                    SetAcc(0, 0);
                lastReceived = m_LastReceivedDOPSTimeStamp;
                if (Math.Abs((m_LastReceivedDOPSTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > OLDVALUES_TIMEOUT)
                {
                    SetDOPS(0, 0);
                }
                lastReceived = m_LastReceivedNbSatsTimeStamp;
                if (Math.Abs((m_LastReceivedNbSatsTimeStamp - m_LastReceivedGNSSTime.UTC).TotalSeconds) > OLDVALUES_TIMEOUT)
                    SetSatelliteUsedCount(0);
                UpdateGNSSSource();
            }
            return Task.CompletedTask;
        }

        override public Task StatusUpdateAsync(GNSSDriverStatus _status)
        {
            // A connected status starts one timer on the main thread, chosen by driver type: PP
            // drivers wait for PP time, others wait for RTK time.
            if (_status == GNSSDriverStatus.ceConnected)
            {
                if ((int)AppSettings.GNSS.DriverType >= (int)GNSSDriverReceiverType.ceDalnofenPP)
                {
                    if (!m_PPTimeTimeout.IsRunning)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            m_PPTimeTimeout.Start();
                        });
                    }
                }
                if ((int)AppSettings.GNSS.DriverType < (int)GNSSDriverReceiverType.ceDalnofenPP)
                {
                    if (!m_RTKTimeTimeout.IsRunning)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            m_RTKTimeTimeout.Start();
                        });
                    }
                }
            }
            else
            {
                // Any other status clears availability first, which drops HasAlarm. It then clears
                // the data-issue flags and individual alarms and stops both timers.
                GNSSAvailable = false;
                NoNMEAData = false;
                SkyPlotAvailable = false;
                PPAnomaly = false;
                HasPDOPAlarm = HasHDOPAlarm = HasNbsatAlarm = HasHorizAccuracyAlarm = false;
                if ((m_PPTimeTimeout != null) && (m_PPTimeTimeout.IsRunning))
                    m_PPTimeTimeout.Stop();
                if ((m_RTKTimeTimeout != null) && (m_RTKTimeTimeout.IsRunning))
                    m_RTKTimeTimeout.Stop();
            }
            // The source label and the connected/disconnected fix text refresh for every status,
            // which replaces any solution-type text.
            UpdateGNSSSource();

            SlnFixType = GetStatusText(_status);
            return Task.CompletedTask;
        }
        
        override public Task GNSSDataInterruptedAsync()
        {
            HideCoordinates();
            SetDOPS(0, 0);
            SetAcc(0, 0);
            SetSatelliteUsedCount(0);
            SlnFixType = Resources.Language.Setting_GNSS_Disconnected;
            lock (m_PRNListLock)
            {
                // Removing every constellation empties the master sky-plot list, and the
                // per-constellation counts are reset under the same lock.
                foreach (Constellation constel in Enum.GetValues(typeof(Constellation)))
                    RemoveConstelFromSkyPlotList(constel);
                m_SatCountPerConstel.Clear();
            }
            SkyPlotList = new ObservableCollection<SkyPlotInfo4Display>();
            SatellitesTotal = "";
            SatellitesUsed = "";
            GNSSAvailable = false;
            SkyPlotAvailable = false;
            return base.GNSSDataInterruptedAsync();
        }

        override public Task GNSSDataResumedAsync()
        {
            // Only the fix text changes here. Values return as new messages arrive.
            SlnFixType = Resources.Language.Setting_GNSS_Connected;
            return base.GNSSDataResumedAsync();
        }

        override public Task GNSSSkyPlotInterruptedAsync()
        {
            // With GNSS still available, this makes HasAlarmOrDataIssue true.
            SkyPlotAvailable = false;
            return Task.CompletedTask;
        }
        #endregion
        private string GetStatusText(GNSSDriverStatus _status)
        {
            if (_status == GNSSDriverStatus.ceConnected)
                return Resources.Language.Setting_GNSS_Connected;
            else
                return Resources.Language.Setting_GNSS_Disconnected;
        }

        private void UpdateSolutionType(GNSSSolutionTypeEnum solutionType)
        {
            // Each solution type maps to a localized label, and any unlisted value shows as
            // unknown.
            switch (solutionType)
            {
                case GNSSSolutionTypeEnum.ceNoPositionFix:
                    SlnFixType = Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_SlnType_NoPosFix;
                    break;

                case GNSSSolutionTypeEnum.ceGNSS:
                    SlnFixType = Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_SlnType_GNSS;
                    break;

                case GNSSSolutionTypeEnum.ceDGNSS:
                    SlnFixType = Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_SlnType_DGNSS;
                    break;

                case GNSSSolutionTypeEnum.ceRTKFixed:
                    SlnFixType = Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_SlnType_RTKFixed;
                    break;

                case GNSSSolutionTypeEnum.ceRTKFloat:
                    SlnFixType = Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_SlnType_RTKFloat;
                    break;

                default:
                    SlnFixType = Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_SlnType_Unknown;
                    break;
            }
        }
    }
}
