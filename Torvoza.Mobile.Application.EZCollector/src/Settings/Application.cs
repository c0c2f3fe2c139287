/*
 * Holds the app's user settings as one shared instance whose fields mirror values kept in
 * Xamarin.Essentials Preferences. The private constructor reads each value once through the base
 * class's LoadSetting, using the property name as key and a fallback default, and also builds the
 * GNSS settings object, which loads its own values. After that, reads come from the fields under a
 * single lock. Each setter writes the field and calls SaveSetting only when the new value differs,
 * so Preferences is written once per real change. Callers get the instance through Singleton(),
 * since the constructor is private.
 */
using System;
using System.Net.NetworkInformation;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Xamarin.Essentials;

namespace Torvoza.Mobile.Application.EZCollector.Settings
{
    public class Application : ApplicationSettingsBase
    {
        #region Singleton management

        /// <summary>
        /// Set on the first successful call to Singleton() and returned by every later call; stays
        /// null while construction keeps failing.
        /// </summary>
        static Application m_stSingleton;

        /// <summary>
        /// Lazily creates the instance on first use. If the constructor throws, the message goes to
        /// the console and null is returned, so callers must handle a null result. Because the
        /// field was never assigned, the next call tries to construct again.
        /// </summary>
        public static Application Singleton()
        {
            try
            {
                if (m_stSingleton == null)
                    m_stSingleton = new Application();
                return m_stSingleton;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Guards the fields below for both reads and writes. Each setter holds it for the whole
        /// compare, assign and save sequence, so setters on this object run one at a time. The GNSS
        /// object uses its own separate lock.
        /// </summary>
        private readonly object m_ThreadSafe = new object();
        /// <summary>
        /// Assigned once in the constructor and never replaced, which is why the GNSS accessor
        /// reads it without locking.
        /// </summary>
        private readonly GNSS m_GNSS;
        int m_BaseMap;
        /// <summary>
        /// These initializers are overwritten in the constructor. The value used when Preferences
        /// has nothing stored is the first argument of the matching LoadSetting call there. Several
        /// differ from the initializer; for example, UseCellularForMedia starts false here but
        /// loads with default true.
        /// </summary>
        bool m_UseCellularForOfflineMapsAndGeoids = false;
        bool m_UseCellularForMedia = false;
        bool m_DeleteMediaAfterSync = false;
        DateTime m_DateOfLastLogin;
        bool m_CollectTrace = true;
        bool m_AutoGNSSCollect = true;
        bool m_AutoGNSSCollectLinePoly = false;
        bool m_SpecialJpegNoCompressionMode = false;
        bool m_UseRemovableStorage = false;

        bool m_TraceVisibility = false;
        bool m_ZoomControlVisibility = false;
        bool m_MeasureToolVisibility = true;
        bool m_MapLabelsVisibility = true;
        double m_AntennaHeightMeters = 0;
        double m_LastFeatureLatitude = 0;
        double m_LastFeatureLongitude = 0;

        string m_LastRunVersion;
        string m_LastMinimalVersion;
        string m_LastServer;

        DateTime m_ServerMaintenanceStart;
        DateTime m_ServerMaintenanceEnd;
        DateTime m_ServerMaintenanceDisplay;

        string m_AppleProducts;
        ApplePurchaseStatusEnum m_LastApplePurchaseStatus;
        AppleReceiptStatusEnum m_LastAppleReceiptValidationStatus;

        bool m_DoNotShowPowerOptionsWarning = false;

        bool m_WriteNFCTagAfterSave = true;
        bool m_WriteNFCTagAfterSaveInEditMode = false;

        bool m_WriteBLETagAfterSave = false;
        bool m_WriteBLETagAfterSaveInEditMode = false;

        /// <summary>
        /// Each load passes nameof(Property) as the key, because LoadSetting's CallerMemberName
        /// would otherwise supply the constructor's name. The setter's SaveSetting uses the same
        /// nameof, so load and save meet on one key. Renaming a property therefore changes its key,
        /// and any previously stored value goes unread.
        /// </summary>
        Application()
        {
            // Built first; its own constructor loads the GNSS-related keys from Preferences,
            // separately from the loads below.
            m_GNSS = new GNSS();
            m_BaseMap = LoadSetting(5, nameof(BaseMap));
            m_UseCellularForOfflineMapsAndGeoids = LoadSetting(true, nameof(UseCellularForOfflineMapsAndGeoids));
            m_UseCellularForMedia = LoadSetting(true, nameof(UseCellularForMedia));
            m_DeleteMediaAfterSync = LoadSetting(true, nameof(DeleteMediaAfterSync));
            // DateTime.MinValue is what a fresh install reports as the last login, since nothing
            // has been saved yet.
            m_DateOfLastLogin = LoadSetting(DateTime.MinValue, nameof(DateOfLastLogin));
            m_CollectTrace = LoadSetting(true, nameof(CollectTrace));
            m_AutoGNSSCollect = LoadSetting(true, nameof(AutoGNSSCollect));
            m_AutoGNSSCollectLinePoly = LoadSetting(false, nameof(AutoGNSSCollectLinePoly));
            m_SpecialJpegNoCompressionMode = LoadSetting(false, nameof(SpecialJpegNoCompressionMode));
            m_TraceVisibility = LoadSetting(false, nameof(TraceVisibility));
            m_ZoomControlVisibility = LoadSetting(false, nameof(ZoomControlVisibility));
            m_MeasureToolVisibility = LoadSetting(true, nameof(MeasureToolVisibility));
            m_MapLabelsVisibility = LoadSetting(true, nameof(MapLabelsVisibility));
            // The 0d literal selects the double overload of LoadSetting. A plain 0 would bind to
            // the int overload and read the key as an int.
            m_AntennaHeightMeters = LoadSetting(0d, nameof(AntennaHeightMeters));
            m_LastFeatureLatitude = LoadSetting(0d, nameof(LastFeatureLatitude));
            m_LastFeatureLongitude = LoadSetting(0d, nameof(LastFeatureLongitude));
            m_UseRemovableStorage = LoadSetting(false, nameof(UseRemovableStorage));


            // When no value is stored, these three string settings start as String.Empty rather
            // than null.
            m_LastRunVersion = LoadSetting(String.Empty, nameof(LastRunVersion));
            m_LastMinimalVersion = LoadSetting(String.Empty, nameof(LastMinimalVersion));
            m_LastServer = LoadSetting(String.Empty, nameof(LastServer));

            m_ServerMaintenanceStart = LoadSetting(DateTime.MinValue, nameof(ServerMaintenanceStart));
            m_ServerMaintenanceEnd = LoadSetting(DateTime.MinValue, nameof(ServerMaintenanceEnd));
            m_ServerMaintenanceDisplay = LoadSetting(DateTime.MinValue, nameof(ServerMaintenanceDisplay));

            m_AppleProducts = LoadSetting(String.Empty, nameof(AppleProducts));
            // Enum settings are persisted as ints: loaded through the int overload and cast back.
            // The setter saves (int) as well, so both sides use the int type for this key.
            m_LastApplePurchaseStatus = (ApplePurchaseStatusEnum )LoadSetting(0, nameof(LastApplePurchaseStatus));
            // The -1 default is cast straight to the enum. C# allows the cast whether or not the
            // enum declares a member with that value, so on a fresh install this property holds
            // -1.
            m_LastAppleReceiptValidationStatus = (AppleReceiptStatusEnum )LoadSetting(-1, nameof(LastAppleReceiptValidationStatus));

            m_DoNotShowPowerOptionsWarning = LoadSetting(false, nameof(DoNotShowPowerOptionsWarning));

            m_WriteNFCTagAfterSave = LoadSetting(true, nameof(WriteNFCTagAfterSave));
            m_WriteNFCTagAfterSaveInEditMode = LoadSetting(false, nameof(WriteNFCTagAfterSaveInEditMode));

            m_WriteBLETagAfterSave = LoadSetting(false, nameof(WriteBLETagAfterSave));
            m_WriteBLETagAfterSaveInEditMode = LoadSetting(false, nameof(WriteBLETagAfterSaveInEditMode));
        }

       /// <summary>
       /// No lock needed because the field is readonly. Settings inside GNSS are guarded by that
       /// object's own lock, not by m_ThreadSafe.
       /// </summary>
       public GNSS GNSS { get { return m_GNSS; } }

        /// <summary>
        /// Same pattern as every persisted property below: the getter reads under the lock, and the
        /// setter compares, assigns and saves under the lock. Assigning an unchanged value causes
        /// no Preferences write.
        /// </summary>
        public int BaseMap { 
            get { 
                lock(m_ThreadSafe) 
                { 
                    return m_BaseMap; 
                } 
            } 
            set { 
                lock(m_ThreadSafe) 
                { 
                    if (m_BaseMap != value)
                    {
                        m_BaseMap = value;
                        // SaveSetting does not catch exceptions. If Preferences.Set throws, the
                        // field already holds the new value while storage keeps the old one, and
                        // the exception leaves the setter once the lock statement releases the
                        // lock.
                        SaveSetting(m_BaseMap, nameof(BaseMap));
                    }
                } 
            }
        }

        /// <summary>
        /// Loads with default true when no key is stored, unlike its false field initializer.
        /// </summary>
        public bool UseCellularForOfflineMapsAndGeoids
        {
            get { lock (m_ThreadSafe) { return m_UseCellularForOfflineMapsAndGeoids; } }
            set { lock (m_ThreadSafe)
                {
                    if(m_UseCellularForOfflineMapsAndGeoids != value)
                    {
                        m_UseCellularForOfflineMapsAndGeoids = value;
                        SaveSetting(m_UseCellularForOfflineMapsAndGeoids, nameof(UseCellularForOfflineMapsAndGeoids));
                    }
                }
            }
        }

        public bool UseCellularForMedia
        {
            get { lock (m_ThreadSafe) { return m_UseCellularForMedia; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_UseCellularForMedia != value)
                    {
                        m_UseCellularForMedia = value;
                        SaveSetting(m_UseCellularForMedia, nameof(UseCellularForMedia));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default true when no key is stored, unlike its false field initializer.
        /// </summary>
        public bool DeleteMediaAfterSync
        {
            get { lock (m_ThreadSafe) { return m_DeleteMediaAfterSync; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_DeleteMediaAfterSync != value)
                    {
                        m_DeleteMediaAfterSync = value;
                        SaveSetting(m_DeleteMediaAfterSync, nameof(DeleteMediaAfterSync));
                    }
                }
            }
        }

        public DateTime DateOfLastLogin
        {
            get { lock (m_ThreadSafe) { return m_DateOfLastLogin; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    // DateTime != compares ticks and ignores Kind. Assigning the same instant with
                    // a different Kind therefore counts as unchanged and is not saved.
                    if (m_DateOfLastLogin != value)
                    {
                        m_DateOfLastLogin = value;
                        SaveSetting(m_DateOfLastLogin, nameof(DateOfLastLogin));
                    }
                }
            }
        }

        public bool CollectTrace
        {
            get { lock (m_ThreadSafe) { return m_CollectTrace; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_CollectTrace != value)
                    {
                        m_CollectTrace = value;
                        SaveSetting(m_CollectTrace, nameof(CollectTrace));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default true when nothing is stored; the line and polygon variant below
        /// defaults to false.
        /// </summary>
        public bool AutoGNSSCollect
        {
            get { lock (m_ThreadSafe) { return m_AutoGNSSCollect; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_AutoGNSSCollect != value)
                    {
                        m_AutoGNSSCollect = value;
                        SaveSetting(m_AutoGNSSCollect, nameof(AutoGNSSCollect));
                    }
                }
            }
        }

        public bool AutoGNSSCollectLinePoly
        {
            get { lock (m_ThreadSafe) { return m_AutoGNSSCollectLinePoly; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_AutoGNSSCollectLinePoly != value)
                    {
                        m_AutoGNSSCollectLinePoly = value;
                        SaveSetting(m_AutoGNSSCollectLinePoly, nameof(AutoGNSSCollectLinePoly));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default false; the setter follows the same locked compare-and-save pattern.
        /// </summary>
        public bool SpecialJpegNoCompressionMode { get { lock (m_ThreadSafe) { return m_SpecialJpegNoCompressionMode; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_SpecialJpegNoCompressionMode != value)
                    {
                        m_SpecialJpegNoCompressionMode = value;
                        SaveSetting(m_SpecialJpegNoCompressionMode, nameof(SpecialJpegNoCompressionMode));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default false when no key is stored.
        /// </summary>
        public bool UseRemovableStorage
        {
            get { lock (m_ThreadSafe) { return m_UseRemovableStorage; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_UseRemovableStorage != value)
                    {
                        m_UseRemovableStorage = value;
                        SaveSetting(m_UseRemovableStorage, nameof(UseRemovableStorage));
                    }
                }
            }
        }


        /// <summary>
        /// Loads with default false, while MeasureToolVisibility and MapLabelsVisibility load with
        /// default true.
        /// </summary>
        public bool TraceVisibility
        {
            get { lock (m_ThreadSafe) { return m_TraceVisibility; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_TraceVisibility != value)
                    {
                        m_TraceVisibility = value;
                        SaveSetting(m_TraceVisibility, nameof(TraceVisibility));
                    }
                }
            }
        }

        public bool ZoomControlVisibility
        {
            get { lock (m_ThreadSafe) { return m_ZoomControlVisibility; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_ZoomControlVisibility != value)
                    {
                        m_ZoomControlVisibility = value;
                        SaveSetting(m_ZoomControlVisibility, nameof(ZoomControlVisibility));
                    }
                }
            }
        }

        public bool MeasureToolVisibility
        {
            get { lock (m_ThreadSafe) { return m_MeasureToolVisibility; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_MeasureToolVisibility != value)
                    {
                        m_MeasureToolVisibility = value;
                        SaveSetting(m_MeasureToolVisibility, nameof(MeasureToolVisibility));
                    }
                }
            }
        }

        public bool MapLabelsVisibility
        {
            get { lock (m_ThreadSafe) { return m_MapLabelsVisibility; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_MapLabelsVisibility != value)
                    {
                        m_MapLabelsVisibility = value;
                        SaveSetting(m_MapLabelsVisibility, nameof(MapLabelsVisibility));
                    }
                }
            }
        }

        public double AntennaHeightMeters
        {
            get { lock (m_ThreadSafe) { return m_AntennaHeightMeters; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    // Double != is an exact comparison, so a value differing only by rounding is
                    // saved again. NaN never equals itself, so assigning NaN writes to Preferences
                    // on every set.
                    if (m_AntennaHeightMeters != value)
                    {
                        m_AntennaHeightMeters = value;
                        SaveSetting(m_AntennaHeightMeters, nameof(AntennaHeightMeters));
                    }
                }
            }
        }

        /// <summary>
        /// Latitude and longitude are separate settings, each locked and saved by its own setter.
        /// Updating a position takes two calls, and a reader between them sees one new and one old
        /// coordinate. Both read as 0 before anything is stored.
        /// </summary>
        public double LastFeatureLatitude
        {
            get { lock (m_ThreadSafe) { return m_LastFeatureLatitude; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_LastFeatureLatitude != value)
                    {
                        m_LastFeatureLatitude = value;
                        SaveSetting(m_LastFeatureLatitude, nameof(LastFeatureLatitude));
                    }
                }
            }
        }

        public double LastFeatureLongitude
        {
            get { lock (m_ThreadSafe) { return m_LastFeatureLongitude; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_LastFeatureLongitude != value)
                    {
                        m_LastFeatureLongitude = value;
                        SaveSetting(m_LastFeatureLongitude, nameof(LastFeatureLongitude));
                    }
                }
            }
        }

        public string LastRunVersion
        {
            get { lock (m_ThreadSafe) { return m_LastRunVersion; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    // String != compares contents ordinally, so an equal string from another
                    // instance is not saved again. Null and String.Empty count as different
                    // values.
                    if (m_LastRunVersion != value)
                    {
                        m_LastRunVersion = value;
                        SaveSetting(m_LastRunVersion, nameof(LastRunVersion));
                    }
                }
            }
        }

        public string LastMinimalVersion
        {
            get { lock (m_ThreadSafe) { return m_LastMinimalVersion; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_LastMinimalVersion != value)
                    {
                        m_LastMinimalVersion = value;
                        SaveSetting(m_LastMinimalVersion, nameof(LastMinimalVersion));
                    }
                }
            }
        }

        /// <summary>
        /// Loads as String.Empty when no server has been stored.
        /// </summary>
        public string LastServer
        {
            get { lock (m_ThreadSafe) { return m_LastServer; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_LastServer != value)
                    {
                        m_LastServer = value;
                        SaveSetting(m_LastServer, nameof(LastServer));
                    }
                }
            }
        }

        /// <summary>
        /// Start, end and display times are three independent keys, each defaulting to
        /// DateTime.MinValue. This class does not relate them to each other, so callers set each
        /// one separately.
        /// </summary>
        public DateTime ServerMaintenanceStart
        {
            get { lock (m_ThreadSafe) { return m_ServerMaintenanceStart; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_ServerMaintenanceStart != value)
                    {
                        m_ServerMaintenanceStart = value;
                        SaveSetting(m_ServerMaintenanceStart, nameof(ServerMaintenanceStart));
                    }
                }
            }
        }

        public DateTime ServerMaintenanceEnd
        {
            get { lock (m_ThreadSafe) { return m_ServerMaintenanceEnd; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_ServerMaintenanceEnd != value)
                    {
                        m_ServerMaintenanceEnd = value;
                        SaveSetting(m_ServerMaintenanceEnd, nameof(ServerMaintenanceEnd));
                    }
                }
            }
        }

        public DateTime ServerMaintenanceDisplay
        {
            get { lock (m_ThreadSafe) { return m_ServerMaintenanceDisplay; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_ServerMaintenanceDisplay != value)
                    {
                        m_ServerMaintenanceDisplay = value;
                        SaveSetting(m_ServerMaintenanceDisplay, nameof(ServerMaintenanceDisplay));
                    }
                }
            }
        }

        /// <summary>
        /// Loads as String.Empty when nothing has been stored.
        /// </summary>
        public string AppleProducts
        {
            get { lock (m_ThreadSafe) { return m_AppleProducts; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_AppleProducts != value)
                    {
                        m_AppleProducts = value;
                        SaveSetting(m_AppleProducts, nameof(AppleProducts));
                    }
                }
            }
        }

        public ApplePurchaseStatusEnum LastApplePurchaseStatus
        {
            get { lock (m_ThreadSafe) { return m_LastApplePurchaseStatus; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_LastApplePurchaseStatus != value)
                    {
                        m_LastApplePurchaseStatus = value;
                        // Cast to int so the int overload stores it, matching the int load and
                        // cast in the constructor.
                        SaveSetting((int)m_LastApplePurchaseStatus, nameof(LastApplePurchaseStatus));
                    }
                }
            }
        }

        public AppleReceiptStatusEnum LastAppleReceiptValidationStatus
        {
            get { lock (m_ThreadSafe) { return m_LastAppleReceiptValidationStatus; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_LastAppleReceiptValidationStatus != value)
                    {
                        m_LastAppleReceiptValidationStatus = value;
                        // Stored as int like the purchase status; before any save, the loaded
                        // value is the -1 default.
                        SaveSetting((int)m_LastAppleReceiptValidationStatus, nameof(LastAppleReceiptValidationStatus));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default false, so the warning is not suppressed until something sets this to
        /// true.
        /// </summary>
        public bool DoNotShowPowerOptionsWarning
        {
            get { lock (m_ThreadSafe) { return m_DoNotShowPowerOptionsWarning; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_DoNotShowPowerOptionsWarning != value)
                    {
                        m_DoNotShowPowerOptionsWarning = value;
                        SaveSetting(m_DoNotShowPowerOptionsWarning, nameof(DoNotShowPowerOptionsWarning));
                    }
                }
            }
        }


        /// <summary>
        /// Default true when nothing is stored. The other three tag-writing flags load with default
        /// false.
        /// </summary>
        public bool WriteNFCTagAfterSave
        {
            get { lock (m_ThreadSafe) { return m_WriteNFCTagAfterSave; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_WriteNFCTagAfterSave != value)
                    {
                        m_WriteNFCTagAfterSave = value;
                        SaveSetting(m_WriteNFCTagAfterSave, nameof(WriteNFCTagAfterSave));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default false when no key is stored.
        /// </summary>
        public bool WriteNFCTagAfterSaveInEditMode
        {
            get { lock (m_ThreadSafe) { return m_WriteNFCTagAfterSaveInEditMode; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_WriteNFCTagAfterSaveInEditMode != value)
                    {
                        m_WriteNFCTagAfterSaveInEditMode = value;
                        SaveSetting(m_WriteNFCTagAfterSaveInEditMode, nameof(WriteNFCTagAfterSaveInEditMode));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default false when no key is stored, unlike the NFC flag above.
        /// </summary>
        public bool WriteBLETagAfterSave
        {
            get { lock (m_ThreadSafe) { return m_WriteBLETagAfterSave; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_WriteBLETagAfterSave != value)
                    {
                        m_WriteBLETagAfterSave = value;
                        SaveSetting(m_WriteBLETagAfterSave, nameof(WriteBLETagAfterSave));
                    }
                }
            }
        }

        /// <summary>
        /// Loads with default false; like every persisted property here, it saves only when the
        /// value changes.
        /// </summary>
        public bool WriteBLETagAfterSaveInEditMode
        {
            get { lock (m_ThreadSafe) { return m_WriteBLETagAfterSaveInEditMode; } }
            set
            {
                lock (m_ThreadSafe)
                {
                    if (m_WriteBLETagAfterSaveInEditMode != value)
                    {
                        m_WriteBLETagAfterSaveInEditMode = value;
                        SaveSetting(m_WriteBLETagAfterSaveInEditMode, nameof(WriteBLETagAfterSaveInEditMode));
                    }
                }
            }
        }
    }
}
