/*
 * Manages one GNSS receiver connection described by a configuration. It checks the receiver type
 * against the connection type, creates the matching transport (Bluetooth, network, serial,
 * internal API or an in-memory playback file) and a protocol driver, then runs a background loop.
 * The loop connects, repeatedly hands a stream object to the driver's ProcessRawDataAsync, and
 * reconnects until a disconnect is requested. The stream object is this manager (through
 * ReceiveAsync and SendAsync), the internal access object or the playback stream. Decoded logs
 * from the driver go to DataEvent, and every Status change goes to StatusEvent. Connect starts at
 * most one loop at a time, Disconnect only sets a flag the loop polls, and the loop's finally
 * block clears both flags so Connect can run again.
 */
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver.Dalnofen;
using Torvoza.Mobile.Library.GNSSDriver.Internal;
using Torvoza.Mobile.Library.GNSSDriver.NMEA;
using Torvoza.Mobile.Library.GNSSDriver.Novatel;
using Torvoza.Mobile.Library.GNSSDriver.Septentrio;
using Torvoza.Mobile.Library.GNSSDriver.Ubx;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver {
    internal class GNSSDriverManager : IGNSSDriverManager, IGNSSDataStream {
        /// <summary>
        /// Guards the active and disconnect-requested flags as a pair for Connect, Disconnect and
        /// the loop's finally block; the loop itself reads m_boDisconnectRequested without taking
        /// the lock.
        /// </summary>
        private object m_DriverStatusLock = new object();

        /// <summary>
        /// Default trace location under the data-files root; CreateTraceFiles uses each of these
        /// names unless the trace configuration supplies a non-empty override.
        /// </summary>
        private const FileAccessor_FolderEnum m_stTraceRoot = FileAccessor_FolderEnum.ceDataFiles;
        private const string m_cstrCommTraceFolder = "DriverTrace";
        private const string m_cstrCommInFileName = "CommIN0.bin";
        private const string m_cstrCommOutFileName = "CommOUT0.bin";

        private InternalGNSSAccess m_InternalGNSS;
        /// <summary>
        /// Created on first read and reused afterwards, so it never returns null. ReceiveAsync and
        /// SendAsync read it for every non-Bluetooth connection type, so it is created in those
        /// cases too.
        /// </summary>
        private InternalGNSSAccess GNSSInternalToDevice {
            get {
                if (m_InternalGNSS == null) {
                    m_InternalGNSS = new InternalGNSSAccess();
                }
                return m_InternalGNSS;
            }
        }

        private IGNSSDriverConfiguration m_Config;
        private IGNSSDriverConfiguration Config {
            get {
                return m_Config;
            }
            set {
                m_Config = value;
            }
        }

        /// <summary>
        /// True from the moment Connect starts the loop until the loop's finally block ends; while
        /// it is set, a second Connect returns at once.
        /// </summary>
        private bool m_boDriverThreadActive;
        /// <summary>
        /// Set only by Disconnect while the loop runs; the outer and inner loops test it between
        /// steps, and the finally block clears it.
        /// </summary>
        private bool m_boDisconnectRequested;

        /// <summary>
        /// Protocol driver chosen by CreateAccessors from Config.DriverType; its DecodedInfo event
        /// is wired to DecodedLogReceived.
        /// </summary>
        private GNSSDriverAbstract m_ActualDriver;

        public GNSSDriverStatus Status {
            get {
                return m_CurrentStatus;
            }
            private set {
                // Only a real change raises an event, so assigning the current value again sends
                // nothing. For example, if Disconnect already set ceDisconnectRequested, the
                // loop's later assignment of the same value is silent, and only ceDisconnecting
                // produces the next event.
                if (m_CurrentStatus != value) {
                    m_CurrentStatus = value;
                    UpdateStatus(m_CurrentStatus);
                }
            }
        }

        private bool UsingInternalReceiver {
            get {
                // Requires both the receiver type and the connection type to be the internal API,
                // while the other Using checks look only at the connection type.
                return Config.DriverType == GNSSDriverReceiverType.ceInternalAPI && Config.ConnectedThrough == GNSSDriverConnectionType.ceInternalAPI;
            }
        }

        private bool UsingBluetoothReceiver {
            get {
                return Config.ConnectedThrough == GNSSDriverConnectionType.ceBluetooth;
            }
        }

        private bool UsingNetworkReceiver {
            get {
                return Config.ConnectedThrough == GNSSDriverConnectionType.ceNetwork;
            }
        }

        private bool UsingSerialReceiver {
            get {
                return Config.ConnectedThrough == GNSSDriverConnectionType.ceSerial;
            }
        }

        private bool UsingPlaybackReceiver {
            get {
                // Playback counts only while the playback stream is loaded. Before
                // CreatePlaybackObjects succeeds, or after DisposeOfReceiverAccess clears it,
                // every playback branch is skipped.
                return Config.ConnectedThrough == GNSSDriverConnectionType.cePlayback && m_PlaybackObject != null;
            }
        }

        /// <summary>
        /// True when both the transport object for the active connection type and the protocol
        /// driver exist, and false for an unmatched connection type. The loop checks it once, right
        /// after CreateAccessors, before it tries to connect.
        /// </summary>
        private bool AccessorsPresent {
            get {
                if (UsingInternalReceiver) {
                    return GNSSInternalToDevice != null && m_ActualDriver != null;
                }
                if (UsingBluetoothReceiver) {
                    return m_BTDevice != null && m_ActualDriver != null;
                }
                if (UsingPlaybackReceiver) {
                    return m_PlaybackObject != null && m_ActualDriver != null;
                }
                if (UsingNetworkReceiver) {
                    return m_NetworkDevice != null && m_ActualDriver != null;
                }
                if (UsingSerialReceiver) {
                    return m_SerialDevice != null && m_ActualDriver != null;
                }
                return false;
            }
        }

        public bool Connected {
            get {
                // Queries the transport on every read instead of caching a value; see
                // GNSSReceiverConnected for the rule per connection type.
                return GNSSReceiverConnected();
            }
        }

        /// <summary>
        /// Handlers are stored on the status dispatcher as a plain delegate property. Assigning
        /// replaces the stored delegate, while += on this property reads it, combines the new
        /// handler and writes it back.
        /// </summary>
        public EventHandler<GNSSDriverStatusEventArgs> StatusEvent {
            get {
                return m_StatusDispatcher.Status;
            }
            set {
                m_StatusDispatcher.Status = value;
            }
        }

        /// <summary>
        /// Stored on the data dispatcher in the same way as StatusEvent, so assignment replaces any
        /// earlier handler.
        /// </summary>
        public EventHandler<GNSSDriverDataEventArgs> DataEvent {
            get {
                return m_DataDispatcher.Data;
            }
            set {
                m_DataDispatcher.Data = value;
            }
        }

        protected GNSSDriverStatus m_CurrentStatus;
        internal GNSSStatusDispatcher m_StatusDispatcher;
        internal GNSSDataDispatcher m_DataDispatcher;
        private IBluetoothDevice m_BTDevice;
        private NetworkDeviceAccess m_NetworkDevice;
        private ISerialDevice m_SerialDevice;
        /// <summary>
        /// Holds the complete playback file contents in memory; DisposeOfReceiverAccess sets it
        /// back to null.
        /// </summary>
        private PlaybackDataStream m_PlaybackObject;
        /// <summary>
        /// Append-only traces of the bytes received from and sent to the device; both stay null
        /// unless the configuration enables tracing.
        /// </summary>
        private IFile m_TraceFileFromDevice;
        private IFile m_TraceFileToDevice;

        /// <summary>
        /// Only stores the configuration and builds the dispatchers. No transport or driver exists
        /// until Connect runs the loop.
        /// </summary>
        public GNSSDriverManager(IGNSSDriverConfiguration driverConfig) {
            Config = driverConfig;
            m_StatusDispatcher = new GNSSStatusDispatcher(this);
            m_DataDispatcher = new GNSSDataDispatcher(this);
        }

        /// <summary>
        /// Returns immediately, because the connection work runs on a background task; progress and
        /// failures surface only through StatusEvent.
        /// </summary>
        public void Connect() {
            ExecuteManagerThread();
        }

        public void Disconnect() {
            // Takes effect only while a loop is running and no request is pending. The loop sees
            // the flag at its next check, so the actual disconnect and disposal happen later on
            // the background task.
            lock (m_DriverStatusLock) {
                if (m_boDriverThreadActive && !m_boDisconnectRequested) {
                    m_boDisconnectRequested = true;
                    Status = GNSSDriverStatus.ceDisconnectRequested;
                }
            }
        }

        public void ResendCommands() {
            // Does nothing until CreateAccessors has created a driver.
            if (m_ActualDriver != null) {
                m_ActualDriver.ResendCommands();
            }
        }

        private void ExecuteManagerThread() {
            // Marks the loop active under the lock before starting the task, so two overlapping
            // Connect calls start only one loop.
            lock (m_DriverStatusLock) {
                if (m_boDriverThreadActive) {
                    return;
                }
                m_boDriverThreadActive = true;
            }
            // The started task is not kept. Any exception inside is swallowed by the empty catch,
            // and the finally block resets both flags and reports ceDriverStopped.
            Task.Factory.StartNew(async () => {
                try {
                    // Most failures here have already set ceError_BadConnectionParameter; an
                    // unmatched driver type returns false without changing the status.
                    bool boCanReconnect = await CreateAccessors();
                    if (!boCanReconnect || !AccessorsPresent) {
                        return;
                    }
                    // Outer loop: each pass makes one connection attempt. A failed attempt waits
                    // one second before retrying, while a dropped connection retries on the next
                    // pass without that wait.
                    while (!m_boDisconnectRequested) {
                        Status = GNSSDriverStatus.ceConnecting;
                        // Blocks this background thread until the connect attempt has finished.
                        ConnectToGNSSReceiver().Wait();
                        if (GNSSReceiverConnected()) {
                            Status = GNSSDriverStatus.ceConnected;
                            // Inner loop: one read-and-decode step per pass, until the transport
                            // reports it is not connected or a disconnect is requested.
                            while (GNSSReceiverConnected() && !m_boDisconnectRequested) {
                                if (UsingBluetoothReceiver && m_BTDevice != null) {
                                    // Bluetooth, network and serial pause 50 ms per pass and
                                    // playback pauses 500 ms, which sets how often the driver is
                                    // called; the internal path has no pause.
                                    Task.Delay(50).Wait();
                                    m_ActualDriver.ProcessRawDataAsync(GetGNSSStreamDataAccessObject()).Wait();
                                    // Reports ceReconnecting but keeps looping; the inner loop
                                    // ends only when GNSSReceiverConnected turns false, which for
                                    // Bluetooth requires a state other than csCanReceive.
                                    if (m_BTDevice.Status == BluetoothConnectStatusEnum.csWaitForReconnect) {
                                        Status = GNSSDriverStatus.ceReconnecting;
                                    }
                                }
                                else if (UsingInternalReceiver) {
                                    // GetGNSSStreamDataAccessObject returns this manager when NMEA
                                    // is active and the internal access object otherwise. With
                                    // NMEA active, the driver is then called a second time with
                                    // the internal access object itself.
                                    m_ActualDriver.ProcessRawDataAsync(GetGNSSStreamDataAccessObject()).Wait();
                                    if (GNSSInternalToDevice.NMEAActive) {
                                        if (GNSSInternalToDevice != null) {
                                            m_ActualDriver.ProcessRawDataAsync(GNSSInternalToDevice).Wait();
                                        }
                                    }
                                }
                                else if (UsingNetworkReceiver && m_NetworkDevice != null) {
                                    Task.Delay(50).Wait();
                                    m_ActualDriver.ProcessRawDataAsync(GetGNSSStreamDataAccessObject()).Wait();
                                    // A dropped network or serial link reports ceReconnecting; the
                                    // next GNSSReceiverConnected check then ends the inner loop,
                                    // and the outer loop reconnects.
                                    if (!m_NetworkDevice.Connected) {
                                        Status = GNSSDriverStatus.ceReconnecting;
                                    }
                                }
                                else if (UsingSerialReceiver && m_SerialDevice != null) {
                                    Task.Delay(50).Wait();
                                    m_ActualDriver.ProcessRawDataAsync(GetGNSSStreamDataAccessObject()).Wait();
                                    if (!m_SerialDevice.Connected()) {
                                        Status = GNSSDriverStatus.ceReconnecting;
                                    }
                                }
                                else if (UsingPlaybackReceiver) {
                                    Task.Delay(500).Wait();
                                    // Playback has no reconnect check; the inner loop ends when
                                    // the playback stream reports that it is not connected.
                                    m_ActualDriver.ProcessRawDataAsync(GetGNSSStreamDataAccessObject()).Wait();
                                }
                            }
                            // Reports why the inner loop ended. A plain ceDisconnected leads
                            // straight into another outer pass and a fresh connect attempt.
                            if (m_boDisconnectRequested) {
                                Status = GNSSDriverStatus.ceDisconnectRequested;
                            }
                            else {
                                Status = GNSSDriverStatus.ceDisconnected;
                            }
                        }
                        else {
                            // Only failed attempts wait here, which limits retries to about one
                            // per second.
                            await Task.Delay(1000);
                        }
                    }
                    // Teardown, reached only after a requested disconnect. The statuses are
                    // reported in order, then the transport is disconnected and disposed, and the
                    // field for the active connection type is cleared.
                    Status = GNSSDriverStatus.ceDisconnectRequested;
                    Status = GNSSDriverStatus.ceDisconnecting;
                    DisconnectFromReceiver();
                    Status = GNSSDriverStatus.ceDisconnected;
                    DisposeOfReceiverAccess();
                    if (UsingBluetoothReceiver && m_BTDevice != null) {
                        m_BTDevice.Dispose();
                        m_BTDevice = null;
                    }
                    if (UsingNetworkReceiver && m_NetworkDevice != null) {
                        m_NetworkDevice.Dispose();
                        m_NetworkDevice = null;
                    }
                    if (UsingSerialReceiver && m_SerialDevice != null) {
                        m_SerialDevice.Dispose();
                        m_SerialDevice = null;
                    }
                } catch { }
                finally {
                    // Runs on every exit, including failed validation before any connection, and
                    // reports ceDriverStopped whenever the status was anything else.
                    Status = GNSSDriverStatus.ceDriverStopped;
                    // Clearing both flags under the lock lets the next Connect start a fresh loop;
                    // until then a Disconnect call does nothing.
                    lock (m_DriverStatusLock) {
                        m_boDisconnectRequested = false;
                        m_boDriverThreadActive = false;
                    }
                }
            });
        }

        private void DisconnectFromReceiver() {
            // Closes the link for the active connection type; playback has no link to close.
            if (UsingBluetoothReceiver && m_BTDevice != null) {
                m_BTDevice.Disconnect();
            }
            else {
                if (UsingInternalReceiver) {
                    GNSSInternalToDevice.Disconnect();
                }
            }
            if (UsingNetworkReceiver && m_NetworkDevice != null) {
                m_NetworkDevice.Disconnect();
            }
            if (UsingSerialReceiver && m_SerialDevice != null) {
                m_SerialDevice.Disconnect();
            }
        }

        private void DisposeOfReceiverAccess() {
            // Bluetooth returns early after disposal, and the internal API object is kept for
            // reuse. Clearing the playback data also makes UsingPlaybackReceiver false from then
            // on.
            if (UsingBluetoothReceiver && m_BTDevice != null) {
                m_BTDevice.Dispose();
                m_BTDevice = null;
                return;
            }
            if (UsingInternalReceiver) {
                return;
            }

            if (UsingPlaybackReceiver) {
                m_PlaybackObject = null;
            }
            if (UsingNetworkReceiver && m_NetworkDevice != null) {
                m_NetworkDevice.Dispose();
                m_NetworkDevice = null;
            }
            if (UsingSerialReceiver && m_SerialDevice != null) {
                m_SerialDevice.Dispose();
                m_SerialDevice = null;
            }
        }

        /// <summary>
        /// Sets the error status and returns false, so each validation path can end with a single
        /// return of this call.
        /// </summary>
        private bool ReturnBadConnectionParameter() {
            Status = GNSSDriverStatus.ceError_BadConnectionParameter;
            return false;
        }

        private async Task<bool> CreateAccessors() {
            // Checks the pairing first. The internal API receiver type needs the internal API
            // connection, any receiver type whose enum value is above it needs Bluetooth,
            // playback, network or serial, and types below it are rejected. Only after that are
            // the transport and then the driver created.
            if (Config.DriverType == GNSSDriverReceiverType.ceInternalAPI) {
                if (Config.ConnectedThrough != GNSSDriverConnectionType.ceInternalAPI) {
                    return ReturnBadConnectionParameter();
                }
            }
            else {
                if (Config.DriverType > GNSSDriverReceiverType.ceInternalAPI) {
                    if (Config.ConnectedThrough != GNSSDriverConnectionType.ceBluetooth && Config.ConnectedThrough != GNSSDriverConnectionType.cePlayback && Config.ConnectedThrough != GNSSDriverConnectionType.ceNetwork && Config.ConnectedThrough != GNSSDriverConnectionType.ceSerial) {
                        return ReturnBadConnectionParameter();
                    }
                }
                else {
                    return ReturnBadConnectionParameter();
                }
            }
            switch (Config.ConnectedThrough) {
                // The internal API needs no transport object here, because GNSSInternalToDevice is
                // created on first use.
                case GNSSDriverConnectionType.ceInternalAPI:
                    break;
                case GNSSDriverConnectionType.ceBluetooth:
                    if (!CreateBluetoothObjects()) {
                        return false;
                    }
                    break;
                case GNSSDriverConnectionType.ceNetwork:
                    if (!CreateWiFiObjects()) {
                        return false;
                    }
                    break;
                case GNSSDriverConnectionType.ceSerial:
                    if (!CreateSerialObjects()) {
                        return false;
                    }
                    break;
                case GNSSDriverConnectionType.cePlayback: {
                        if (!await CreatePlaybackObjects()) {
                            return false;
                        }
                        break;
                    }
                default:
                    return ReturnBadConnectionParameter();
            }
            // The internal API and plain NMEA types share the NMEA driver. Each matched case wires
            // DecodedLogReceived and prepares the trace files before returning true, while an
            // unmatched type leaves m_ActualDriver unset and returns false.
            switch (Config.DriverType) {
                case GNSSDriverReceiverType.ceInternalAPI:
                case GNSSDriverReceiverType.ceNMEA:
                    m_ActualDriver = new NMEADriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    // Blocks until any old trace files are deleted and new ones created, so
                    // tracing is ready before the first read.
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceSeptentrioNMEA:
                    // The Septentrio drivers are the only ones given the connection type.
                    m_ActualDriver = new SeptentrioNMEADriver(Config.ConnectedThrough);
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceAltusAPS3NMEA:
                    m_ActualDriver = new AltusAPS3NMEADriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceDalnofenPP:
                    m_ActualDriver = new DalnofenPPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceSubXPP:
                    m_ActualDriver = new Ubx6PPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceSeptentrioPP:
                    m_ActualDriver = new SeptentrioPPDriver(Config.ConnectedThrough);
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceAltusAPS3PP:
                    m_ActualDriver = new AltusAPS3PPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceBadElfFlexPP:
                    m_ActualDriver = new BadElfFlexPPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceBadElfSurveyorPP:
                    m_ActualDriver = new BadElfSurveyorPPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceNovatelPP:
                    m_ActualDriver = new NovatelPPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                case GNSSDriverReceiverType.ceUbloxM8PP:
                    m_ActualDriver = new UbxM8PPDriver();
                    m_ActualDriver.DecodedInfo += DecodedLogReceived;
                    CreateTraceFiles().Wait();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// ConnectionParameters must be a BluetoothDeviceInfo. A wrong type, a null device from the
        /// helper or any exception all end in ceError_BadConnectionParameter, without a usable
        /// m_BTDevice.
        /// </summary>
        private bool CreateBluetoothObjects() {
            try {
                BluetoothDeviceInfo info = Config.ConnectionParameters as BluetoothDeviceInfo;
                if (info == null) {
                    return ReturnBadConnectionParameter();
                }
                IBluetoothDevice device = new BluetoothAccessHelper().GetDevice(info);
                if (device == null) {
                    return ReturnBadConnectionParameter();
                }
                m_BTDevice = device;
                return true;
            }
            catch {
                m_BTDevice = null;
                return ReturnBadConnectionParameter();
            }
        }

        private bool CreateWiFiObjects() {
            // Only ServerName and Port from a NetworkDeviceInfo are used; the connection itself is
            // opened later by ConnectToGNSSReceiver.
            try {
                NetworkDeviceInfo info = Config.ConnectionParameters as NetworkDeviceInfo;
                if (info == null) {
                    return ReturnBadConnectionParameter();
                }
                m_NetworkDevice = new NetworkDeviceAccess(info.ServerName, info.Port);
                return true;
            }
            catch {
                m_NetworkDevice = null;
                return ReturnBadConnectionParameter();
            }
        }

        private bool CreateSerialObjects() {
            // Same pattern as the Bluetooth case, with ConnectionParameters required to be a
            // SerialDeviceInfo.
            try {
                SerialDeviceInfo info = Config.ConnectionParameters as SerialDeviceInfo;
                if (info == null) {
                    return ReturnBadConnectionParameter();
                }
                ISerialDevice device = new SerialAccessHelper().GetDevice(info);
                if (device == null) {
                    return ReturnBadConnectionParameter();
                }
                m_SerialDevice = device;
                return true;
            }
            catch {
                m_SerialDevice = null;
                return ReturnBadConnectionParameter();
            }
        }

        private async Task<bool> CreatePlaybackObjects() {
            // Resolves the folder, an optional subfolder and the file from the playback
            // configuration, then reads the whole file into memory. A missing folder or file, an
            // empty file name, a zero-length file, a short read or any exception fails with
            // ceError_BadConnectionParameter.
            try {
                IGNSSDriverPlaybackConfig PBConfig = Config as IGNSSDriverPlaybackConfig;
                if (PBConfig == null) {
                    return ReturnBadConnectionParameter();
                }
                IFolder PlaybackFolder = await FileSystemSingleton.GetSingleton().GetFolderAsync(PBConfig.PlaybackFolder, false);
                if (PlaybackFolder == null) {
                    return ReturnBadConnectionParameter();
                }
                IFolder PlaybackSubFolder = PlaybackFolder;
                // An empty subfolder name means the file sits directly in the playback folder.
                if (!String.IsNullOrEmpty(PBConfig.PlaybackSubFolder)) {
                    PlaybackSubFolder = await PlaybackFolder.GetFolderAsync(PBConfig.PlaybackSubFolder, false);
                    if (PlaybackSubFolder == null) {
                        return ReturnBadConnectionParameter();
                    }
                }
                if (String.IsNullOrEmpty(PBConfig.PlaybackFile)) {
                    return ReturnBadConnectionParameter();
                }
                IFile PlaybackFile = await PlaybackSubFolder.GetFileAsync(PBConfig.PlaybackFile, false);
                if (PlaybackFile == null) {
                    return ReturnBadConnectionParameter();
                }
                ulong fileSize = await PlaybackFile.GetLengthAsync();
                if (fileSize == 0) {
                    return ReturnBadConnectionParameter();
                }
                // The whole file is buffered at once. Convert.ToInt32 throws OverflowException for
                // sizes above int.MaxValue, and the catch turns that into a bad-parameter error.
                byte[] PlaybackData = new byte[fileSize];
                using (Stream reader = await PlaybackFile.OpenAsync(OpenFileAccess.ReadOnly)) {
                    // A single ReadAsync call must return the full length, or the playback setup
                    // fails.
                    if (await reader.ReadAsync(PlaybackData, 0, Convert.ToInt32(fileSize)) != Convert.ToInt32(fileSize)) {
                        return ReturnBadConnectionParameter();
                    }
                }
                // Playback pacing comes from the configuration's PlaybackBytesPersSecond value.
                m_PlaybackObject = new PlaybackDataStream(PlaybackData, PBConfig.PlaybackBytesPersSecond);
                return true;
            }
            catch {
                m_PlaybackObject = null;
                return ReturnBadConnectionParameter();
            }
        }

        private async Task CreateTraceFiles() {
            // Does nothing unless the configuration also implements the trace interface and
            // RecordTrace is set. In that case it creates the trace folder if needed, deletes the
            // previous in and out files and recreates them empty, so each Connect starts a fresh
            // trace.
            IGNSSDriverTraceConfig InOutTraceConfig = Config as IGNSSDriverTraceConfig;
            if (InOutTraceConfig == null) {
                return;
            }
            if (InOutTraceConfig.RecordTrace) {
                IFolder hADFolder = await FileSystemSingleton.GetSingleton().GetFolderAsync(m_stTraceRoot, false);
                // A null or empty override falls back to the default folder or file name.
                string strTraceFolder = String.IsNullOrEmpty(InOutTraceConfig.TraceSubFolderOverride) ? m_cstrCommTraceFolder : InOutTraceConfig.TraceSubFolderOverride;
                IFolder TraceFolder = await hADFolder.GetFolderAsync(strTraceFolder, true);
                string strReceiveFile = String.IsNullOrEmpty(InOutTraceConfig.TraceInFileOverride) ? m_cstrCommInFileName : InOutTraceConfig.TraceInFileOverride;
                string strSendFile = String.IsNullOrEmpty(InOutTraceConfig.TraceOutFileOverrride) ? m_cstrCommOutFileName : InOutTraceConfig.TraceOutFileOverrride;
                TraceFolder.DeleteFileAsync(strReceiveFile).Wait();
                TraceFolder.DeleteFileAsync(strSendFile).Wait();
                m_TraceFileFromDevice = await TraceFolder.GetFileAsync(strReceiveFile, true);
                m_TraceFileToDevice = await TraceFolder.GetFileAsync(strSendFile, true);
            }
        }

        private void DecodedLogReceived(object obj, DecodedLogInfoEventArgs decoded) {
            // Forwards each decoded log from the driver to DataEvent subscribers through the data
            // dispatcher.
            SendLog(new GNSSDriverDataEventArgs(decoded.Info));
        }

        private async Task ConnectToGNSSReceiver() {
            // Bluetooth, network and serial disconnect first, so each attempt starts from a closed
            // link. The Bluetooth connect is waited on synchronously, while the network connect is
            // awaited. Playback has no connect step, since its stream reports its own connected
            // state.
            if (UsingBluetoothReceiver) {
                if (m_BTDevice != null) {
                    m_BTDevice.Disconnect();
                    m_BTDevice.Connect().Wait();
                }
            }
            else if (UsingInternalReceiver) {
                GNSSInternalToDevice.Connect();
            }
            else if (UsingNetworkReceiver) {
                if (m_NetworkDevice != null) {
                    m_NetworkDevice.Disconnect();
                    await m_NetworkDevice.Connect();
                }
            }
            else if (UsingSerialReceiver && m_SerialDevice != null) {
                m_SerialDevice.Disconnect();
                m_SerialDevice.Connect();
            }
        }

        private bool GNSSReceiverConnected() {
            // Bluetooth counts as connected only in the csCanReceive state. A missing transport
            // object or an unmatched connection type gives false.
            if (UsingBluetoothReceiver) {
                if (m_BTDevice != null) {
                    return m_BTDevice.Status == BluetoothConnectStatusEnum.csCanReceive;
                }
            }
            else {
                if (UsingInternalReceiver) {
                    return GNSSInternalToDevice.Connected;
                }
                if (UsingNetworkReceiver) {
                    if (m_NetworkDevice != null) {
                        return m_NetworkDevice.Connected;
                    }
                }
                else {
                    if (UsingSerialReceiver) {
                        if (m_SerialDevice != null) {
                            return m_SerialDevice.Connected();
                        }
                    }
                    else {
                        if (UsingPlaybackReceiver) {
                            if (m_PlaybackObject != null) {
                                return m_PlaybackObject.Connected;
                            }
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        private void UpdateStatus(GNSSDriverStatus eStatus) {
            // Queues the status on the dispatcher and then asks it to send, on whichever thread
            // changed Status.
            m_StatusDispatcher.Push(new GNSSDriverStatusEventArgs(eStatus));
            m_StatusDispatcher.ExecuteSend();
        }

        private void SendLog(GNSSDriverDataEventArgs arg) {
            m_DataDispatcher.Push(arg);
            m_DataDispatcher.ExecuteSend();
        }

        public async Task<IGNSSDataReceived> ReceiveAsync() {
            // Returns what the active transport has right now: eOK with bytes, eNoData when
            // nothing arrived, or eNotConnected when the link is down. Received bytes are appended
            // to the receive trace first when tracing is on.
            if (UsingBluetoothReceiver && m_BTDevice != null) {
                if (Connected) {
                    BluetoothData data = m_BTDevice.ReceiveData();
                    if (data != null && data.BytesReceived != null && data.BytesReceived.Length > 0) {
                        if (m_TraceFileFromDevice != null) {
                            using (Stream f = await m_TraceFileFromDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                                // Seeking to the end appends each chunk after earlier ones instead
                                // of overwriting the start of the file.
                                f.Seek(0, SeekOrigin.End);
                                f.WriteAsync(data.BytesReceived, 0, data.BytesReceived.Length).Wait();
                            }
                        }
                        return new GNSSDataReceived(GNSSDataStatus.eOK, data.BytesReceived);
                    }
                    return new GNSSDataReceived(GNSSDataStatus.eNoData, null);
                }
                return new GNSSDataReceived(GNSSDataStatus.eNotConnected, null);
            }
            // Reached for every non-Bluetooth connection type. The internal receiver delivers NMEA
            // as a string, which is sent on as UTF-8 bytes, and a null or empty string gives
            // eNoData.
            if (GNSSInternalToDevice.Connected && GNSSInternalToDevice.NMEAActive) {
                string strRcv = GNSSInternalToDevice.GetNMEA();
                if (String.IsNullOrEmpty(strRcv)) {
                    return new GNSSDataReceived(GNSSDataStatus.eNoData, null);
                }
                byte[] data = Encoding.UTF8.GetBytes(strRcv);
                if (m_TraceFileFromDevice != null) {
                    using (Stream f = await m_TraceFileFromDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                        f.Seek(0, SeekOrigin.End);
                        f.WriteAsync(data, 0, data.Length).Wait();
                    }
                }
                return new GNSSDataReceived(GNSSDataStatus.eOK, data);
            }
            if (UsingNetworkReceiver) {
                if (m_NetworkDevice != null) {
                    if (Connected) {
                        NetworkData data = m_NetworkDevice.ReceiveData();
                        if (data != null && data.BytesReceived != null && data.BytesReceived.Length > 0) {
                            if (m_TraceFileFromDevice != null) {
                                using (Stream f = await m_TraceFileFromDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                                    f.Seek(0, SeekOrigin.End);
                                    f.WriteAsync(data.BytesReceived, 0, data.BytesReceived.Length).Wait();
                                }
                            }
                            return new GNSSDataReceived(GNSSDataStatus.eOK, data.BytesReceived);
                        }
                        return new GNSSDataReceived(GNSSDataStatus.eNoData, null);
                    }
                    return new GNSSDataReceived(GNSSDataStatus.eNotConnected, null);
                }
            }
            else if (UsingSerialReceiver && m_SerialDevice != null) {
                if (Connected) {
                    SerialData data = m_SerialDevice.ReceiveData();
                    if (data != null && data.BytesReceived != null && data.BytesReceived.Length > 0) {
                        if (m_TraceFileFromDevice != null) {
                            using (Stream f = await m_TraceFileFromDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                                f.Seek(0, SeekOrigin.End);
                                f.WriteAsync(data.BytesReceived, 0, data.BytesReceived.Length).Wait();
                            }
                        }
                        return new GNSSDataReceived(GNSSDataStatus.eOK, data.BytesReceived);
                    }
                    return new GNSSDataReceived(GNSSDataStatus.eNoData, null);
                }
                return new GNSSDataReceived(GNSSDataStatus.eNotConnected, null);
            }
            // Playback and any unmatched case end here with eNotConnected; playback data reaches
            // the driver through the PlaybackDataStream object instead.
            return new GNSSDataReceived(GNSSDataStatus.eNotConnected, null);
        }

        public async Task<GNSSDataStatus> SendAsync(byte[] DataToSend) {
            // Appends the bytes to the send trace first (when tracing is on), then writes them to
            // the transport, and returns eNotConnected when the active link is down. With the
            // internal NMEA receiver nothing is sent and eOK is returned.
            if (UsingBluetoothReceiver && m_BTDevice != null) {
                if (Connected) {
                    if (m_TraceFileToDevice != null) {
                        using (Stream f = await m_TraceFileToDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                            f.Seek(0, SeekOrigin.End);
                            f.WriteAsync(DataToSend, 0, DataToSend.Length).Wait();
                        }
                    }
                    m_BTDevice.SendData(DataToSend, DataToSend.Length);
                    return GNSSDataStatus.eOK;
                }
                return GNSSDataStatus.eNotConnected;
            }
            if (GNSSInternalToDevice.Connected && GNSSInternalToDevice.NMEAActive) {
                return GNSSDataStatus.eOK;
            }
            if (UsingNetworkReceiver) {
                if (m_NetworkDevice != null) {
                    if (Connected) {
                        if (m_TraceFileToDevice != null) {
                            using (Stream f = await m_TraceFileToDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                                f.Seek(0, SeekOrigin.End);
                                f.WriteAsync(DataToSend, 0, DataToSend.Length).Wait();
                            }
                        }
                        m_NetworkDevice.SendData(DataToSend, DataToSend.Length);
                        return GNSSDataStatus.eOK;
                    }
                    return GNSSDataStatus.eNotConnected;
                }
            }
            else if (UsingSerialReceiver && m_SerialDevice != null) {
                if (Connected) {
                    if (m_TraceFileToDevice != null) {
                        using (Stream f = await m_TraceFileToDevice.OpenAsync(OpenFileAccess.ReadWrite)) {
                            f.Seek(0, SeekOrigin.End);
                            f.WriteAsync(DataToSend, 0, DataToSend.Length).Wait();
                        }
                    }
                    m_SerialDevice.SendData(DataToSend, DataToSend.Length);
                    return GNSSDataStatus.eOK;
                }
                return GNSSDataStatus.eNotConnected;
            }
            return GNSSDataStatus.eNotConnected;
        }

        internal object GetGNSSStreamDataAccessObject() {
            // Chooses what the driver reads from: this manager for Bluetooth, network, serial and
            // internal NMEA, the internal access object when NMEA is inactive, and the playback
            // stream for playback. It returns null when nothing matches, for example after the
            // playback data was cleared.
            if (UsingBluetoothReceiver) {
                return this;
            }
            if (UsingInternalReceiver) {
                if (GNSSInternalToDevice.NMEAActive) {
                    return this;
                }
                return GNSSInternalToDevice;
            }
            if (UsingNetworkReceiver) {
                return this;
            }
            if (UsingSerialReceiver) {
                return this;
            }
            if (UsingPlaybackReceiver) {
                return m_PlaybackObject;
            }
            return null;
        }
    }
}
