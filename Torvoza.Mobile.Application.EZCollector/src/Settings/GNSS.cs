/*
 * Holds the GNSS receiver connection settings and exposes them to the GNSS driver through its
 * configuration, trace and playback interfaces. The constructor loads each persisted value from
 * Preferences through the base class. Enum settings are stored as their member names and parsed
 * back, falling back to a fixed member when the stored text does not parse. Persisted properties
 * share one lock and save only on change. The driver reads ConnectionParameters, which builds a
 * fresh device-info object for the current ConnectionType. Trace and playback properties live in
 * memory only and are set up anew on every construction.
 */
using System;
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Application.EZCollector.Settings
{
    public class GNSS: ApplicationSettingsBase,IGNSSDriverConfiguration,IGNSSDriverTraceConfig,IGNSSDriverPlaybackConfig
    {
        private GNSSDriverConnectionType m_ConnectionType;
        private GNSSDriverReceiverType m_DriverType;
        private GNSSDeviceModel m_DeviceModel;

        private string m_strBTName;
        private string m_strBTConnect;

        private string m_NetworkIP;
        private int m_NetworkPort;

        private bool m_RTK_Selected;

        private string m_SerialPortId;
        private int m_SerialPortBaudRate;

        /// <summary>
        /// Guards the persisted fields; it is separate from the lock in Application, so holding one
        /// does not block the other.
        /// </summary>
        private object m_threadLocker = new Object();

        public GNSS()
        {
            try
            {
                // Enum.Parse throws on text that names no member, such as a name saved before a
                // member was renamed, and the catch then uses ceInternalAPI. The stored text is
                // left unchanged until the setter saves a new value.
                m_ConnectionType = (GNSSDriverConnectionType)Enum.Parse(typeof(GNSSDriverConnectionType), LoadSetting(GNSSDriverConnectionType.ceInternalAPI.ToString(), nameof(ConnectionType)));
            }
            catch
            {
                m_ConnectionType = GNSSDriverConnectionType.ceInternalAPI;
            }

            try
            {
                //The default connection is the phone's receiver, which the driver reads only with its internal driver
                m_DriverType = (GNSSDriverReceiverType)Enum.Parse(typeof(GNSSDriverReceiverType), LoadSetting(GNSSDriverReceiverType.ceInternalAPI.ToString(), nameof(DriverType)));
            }
            catch
            {
                m_DriverType = GNSSDriverReceiverType.ceInternalAPI;
            }

            try
            {
                // Same parse-or-fallback scheme, with NMEACompatible as the fallback.
                m_DeviceModel = (GNSSDeviceModel)Enum.Parse(typeof(GNSSDeviceModel), LoadSetting(GNSSDeviceModel.NMEACompatible.ToString(), nameof(DeviceModel)));
            }
            catch
            {
                m_DeviceModel = GNSSDeviceModel.NMEACompatible;
            }

            // Connection details for every transport are loaded whatever the chosen
            // ConnectionType, so switching transport keeps the others' stored values.
            m_strBTName = LoadSetting("", nameof(BluetoothDeviceName));
            m_strBTConnect = LoadSetting("", nameof(BluetoothConnectString));
            m_RTK_Selected = LoadSetting(false, nameof(RTK_Selected));
            m_NetworkIP = LoadSetting("", nameof(NetworkIP));
            m_NetworkPort = LoadSetting(0, nameof(NetworkPort));


            m_SerialPortId = LoadSetting("", nameof(SerialPortId));
            m_SerialPortBaudRate = LoadSetting(57600, nameof(SerialPortBaudRate));

            //Playback reads the file at this rate, at 0 it delivers nothing
            PlaybackBytesPersSecond = 1000;
        }

        #region IGNSSDriverConfiguration
        /// <summary>
        /// Alias for ConnectionType; writes through it go through the locked setter and are
        /// persisted.
        /// </summary>
        public GNSSDriverConnectionType ConnectedThrough { get { return ConnectionType; } set { ConnectionType = value; } }
        public object ConnectionParameters { 
            // Builds a new object on each read from the current properties: name and connect
            // string for Bluetooth, address and port for network, or id and baud rate for serial.
            // Any other connection type, ceInternalAPI included, yields null, so the driver
            // receives no parameters in that case.
            get
            {
                if (ConnectionType == GNSSDriverConnectionType.ceBluetooth)
                {
                    return new BluetoothDeviceInfo() { Name = BluetoothDeviceName, ConnectID = BluetoothConnectString }; 
                }
                else if (ConnectionType == GNSSDriverConnectionType.ceNetwork)
                {
                    return new NetworkDeviceInfo() { ServerName = NetworkIP, Port = NetworkPort };
                }
                else if (ConnectionType == GNSSDriverConnectionType.ceSerial)
                {
                    return new SerialDeviceInfo() { Id = SerialPortId, BaudRate = SerialPortBaudRate };
                }
                else
                    return null;
            }
            set
            {
                // Always throws, so the write side of this interface member cannot be used;
                // parameters change through the individual properties, which persist them.
                throw new NotImplementedException("Setting the GNSS Driver parameters is not allowed through the \"ConnectionParameters\" attribute.");
            }
        }
        #endregion

        public GNSSDriverConnectionType  ConnectionType {
            get { lock (m_threadLocker) { return m_ConnectionType; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_ConnectionType != value)
                    {
                        m_ConnectionType = value;
                        // Saved as the member name through the string overload, matching the
                        // string load and Enum.Parse in the constructor. Both sides need to keep
                        // this text form.
                        SaveSetting(m_ConnectionType.ToString(), nameof(ConnectionType));
                    }
                }
            }
        }

        /// <summary>
        /// True only for Bluetooth, network and serial connections; ceInternalAPI and any other
        /// member count as internal. Each comparison reads ConnectionType through its own locked
        /// getter.
        /// </summary>
        public bool GNSSDriverConnectionTypeIsExternal 
        { get { return ConnectionType == GNSSDriverConnectionType.ceBluetooth || ConnectionType == GNSSDriverConnectionType.ceNetwork || ConnectionType == GNSSDriverConnectionType.ceSerial; } }

        public string BluetoothDeviceName
        {
            get { lock (m_threadLocker) { return m_strBTName; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_strBTName != value)
                    {
                        m_strBTName = value;
                        SaveSetting(m_strBTName, nameof(BluetoothDeviceName));
                    }
                }
            }
        }


        public string BluetoothConnectString
        {
            get { lock (m_threadLocker) { return m_strBTConnect; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_strBTConnect != value)
                    {
                        m_strBTConnect = value;
                        SaveSetting(m_strBTConnect, nameof(BluetoothConnectString));
                    }
                }
            }
        }

        public string NetworkIP
        {
            get { lock (m_threadLocker) { return m_NetworkIP; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_NetworkIP != value)
                    {
                        m_NetworkIP = value;
                        SaveSetting(m_NetworkIP, nameof(NetworkIP));
                    }
                }
            }
        }

        /// <summary>
        /// Loads as 0 when nothing is stored; the setter saves any int without a range check.
        /// </summary>
        public int NetworkPort
        {
            get { lock (m_threadLocker) { return m_NetworkPort; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_NetworkPort != value)
                    {
                        m_NetworkPort = value;
                        SaveSetting(m_NetworkPort, nameof(NetworkPort));
                    }
                }
            }
        }

        public GNSSDriverReceiverType DriverType
        {
            get { lock (m_threadLocker) { return m_DriverType; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_DriverType != value)
                    {
                        m_DriverType = value;
                        // Stored as text and parsed on load, like ConnectionType. It is kept
                        // separately from ConnectionType, and nothing here keeps the two
                        // consistent.
                        SaveSetting(m_DriverType.ToString(), nameof(DriverType));
                    }
                }
            }
        }
        public GNSSDeviceModel DeviceModel
        {
            get { lock (m_threadLocker) { return m_DeviceModel; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_DeviceModel != value)
                    {
                        m_DeviceModel = value;
                        SaveSetting(m_DeviceModel.ToString(), nameof(DeviceModel));
                    }
                }
            }
        }

        public bool RTK_Selected
        {
            get { lock (m_threadLocker) { return m_RTK_Selected; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_RTK_Selected != value)
                    {
                        m_RTK_Selected = value;
                        // Loads with default false; saved through the bool overload whenever it
                        // changes.
                        SaveSetting(m_RTK_Selected, nameof(RTK_Selected));
                    }
                }
            }
        }

        public string SerialPortId
        {
            get { lock (m_threadLocker) { return m_SerialPortId; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_SerialPortId != value)
                    {
                        m_SerialPortId = value;
                        SaveSetting(m_SerialPortId, nameof(SerialPortId));
                    }
                }
            }
        }

        /// <summary>
        /// Loads as 57600 when nothing is stored; like NetworkPort, any int is saved without a
        /// check.
        /// </summary>
        public int SerialPortBaudRate
        {
            get { lock (m_threadLocker) { return m_SerialPortBaudRate; } }
            set
            {
                lock (m_threadLocker)
                {
                    if (m_SerialPortBaudRate != value)
                    {
                        m_SerialPortBaudRate = value;
                        SaveSetting(m_SerialPortBaudRate, nameof(SerialPortBaudRate));
                    }
                }
            }
        }

        /// <summary>
        /// The trace and playback members below are plain auto-properties: not saved to
        /// Preferences, not locked, and reset on each construction. Only PlaybackBytesPersSecond is
        /// given a value in the constructor.
        /// </summary>
        public bool RecordTrace { get; set; }

        public string TraceSubFolderOverride { get; set; }

        public string TraceInFileOverride { get; set; }

        public string TraceOutFileOverrride { get; set; }
        public Torvoza.Mobile.Library.FileAccess.FileAccessor_FolderEnum PlaybackFolder { get; set; }
        public string PlaybackSubFolder { get; set; }
        public string PlaybackFile { get; set; }
        public int PlaybackBytesPersSecond { get; set; }
    }
}
