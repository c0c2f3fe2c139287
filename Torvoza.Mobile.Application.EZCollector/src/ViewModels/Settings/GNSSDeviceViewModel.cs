/*
 * Lets the user pick which GNSS receiver feeds the app and shows its connection state. The
 * constructor registers with the GNSSManager singleton as a client, builds fixed internal, network
 * and serial entries from saved settings, and subscribes to selector-page and status messages.
 * Initialize, which OnResume calls again while AssociatedPageIsAvailable is true, loads paired
 * Bluetooth devices and works out CurrentGNSSConnection from the settings. Manager callbacks and
 * the two anomaly flags all go through GetStatusText, which sets both the status text and its
 * colour.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels.GNSS;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.GNSSDriver;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels.Settings
{
    internal class GNSSDeviceViewModel : ViewModel_IGNSSClient_Base
    {
        private readonly BluetoothAccessHelper m_BTHelper = new BluetoothAccessHelper();

        private readonly SerialAccessHelper serialHelper = new SerialAccessHelper();
        private readonly EZCollector.Settings.Application AppSettings;

        /// <summary>
        /// Every paired Bluetooth device as a driver entry; refilled by
        /// GetAvailableBluetoothDevices and then split into the current connection and
        /// RemainingBTConnections.
        /// </summary>
        private List<GNSSDriverInfo> AllBTConnections { get; set; } = new List<GNSSDriverInfo>();


        private GNSSDriverInfo m_InternalConnection;
        public GNSSDriverInfo InternalConnection
        {
            get => m_InternalConnection;
            set => SetProperty(ref m_InternalConnection, value);
        }

        /// <summary>
        /// Paired devices other than the current connection, rebuilt under m_BTConnectionsListLock;
        /// listeners get "BTDevicesListLoaded" after each rebuild.
        /// </summary>
        private ObservableCollection<GNSSDriverInfo> m_RemainingBTConnections = new ObservableCollection<GNSSDriverInfo>();
        public ObservableCollection<GNSSDriverInfo> RemainingBTConnections
        {
            get => m_RemainingBTConnections;
            set => SetProperty(ref m_RemainingBTConnections, value);
        }

        /// <summary>
        /// Set by the "PPAnomaly" and "NoNMEAData" messages and cleared by a non-connected status
        /// or by the matching time callback; either one turns the status text red.
        /// </summary>
        private bool m_NoPPData;
        private bool m_NoData;
        private GNSSDriverInfo m_CurrentGNSSConnection;
        private bool m_ShowNetworkConnection;
        private bool m_ShowSerialConnection;
        public GNSSDriverInfo CurrentGNSSConnection
        {
            get => m_CurrentGNSSConnection;
            // The value must not be null, because the flags below read its ConnectionType.
            // ShowNetworkConnection is true unless the current entry is network;
            // ShowSerialConnection is true only on UWP and when the current entry is not serial.
            set
            {
                SetProperty(ref m_CurrentGNSSConnection, value);
                CurrentGNSSIsNotInternal = CurrentGNSSConnection.ConnectionType != GNSSDriverConnectionType.ceInternalAPI;
                ShowNetworkConnection = CurrentGNSSConnection.ConnectionType != GNSSDriverConnectionType.ceNetwork;
                ShowSerialConnection = Device.RuntimePlatform == "UWP" && CurrentGNSSConnection.ConnectionType != GNSSDriverConnectionType.ceSerial;
            }
        }

        private bool m_CurrentGNSSIsNotInternal = true;
        private string m_GNSSConnectionStatus = "";
        private Color m_GNSSStatusTextColor = Color.Black;
        private bool m_RTKSelected;

        /// <summary>
        /// Static, so one lock is shared by every instance of this view model; it serialises
        /// rebuilds of RemainingBTConnections.
        /// </summary>
        private static readonly object m_BTConnectionsListLock = new object();

        public bool CurrentGNSSIsNotInternal
        {
            get => m_CurrentGNSSIsNotInternal;
            set => SetProperty(ref m_CurrentGNSSIsNotInternal, value);
        }

        public bool ShowNetworkConnection
        {
            get => m_ShowNetworkConnection;
            set => SetProperty(ref m_ShowNetworkConnection, value);
        }
        public bool ShowSerialConnection
        {
            get => m_ShowSerialConnection;
            set => SetProperty(ref m_ShowSerialConnection, value);
        }

        public string GNSSConnectionStatus
        {
            get => m_GNSSConnectionStatus;
            set => SetProperty(ref m_GNSSConnectionStatus, value);
        }
        public bool RTKSelected
        {
            get => m_RTKSelected;
            set => SetProperty(ref m_RTKSelected, value);
        }

        public Color GNSSStatusTextColor
        {
            get => m_GNSSStatusTextColor;
            set => SetProperty(ref m_GNSSStatusTextColor, value);
        }

        /// <summary>
        /// Gates OnResume: Initialize reruns only while this is true, and nothing in this class
        /// sets it.
        /// </summary>
        public bool AssociatedPageIsAvailable { get; set; }
        public GNSSDriverInfo NetworkConnection { get; private set; }
        public GNSSDriverInfo SerialConnection { get; private set; }

        public GNSSDeviceViewModel()
        {
            // Registers with the manager so StatusUpdateAsync and the time callbacks below are
            // called for this instance.
            GNSSManager.Singleton().AddClient(this);
            AppSettings = EZCollector.Settings.Application.Singleton();
            InternalConnection = new GNSSDriverInfo()
            {
                ConnectionType = GNSSDriverConnectionType.ceInternalAPI,
                ReceiverType = GNSSDriverReceiverType.ceInternalAPI,
                Description = Language.Setting_GNSS_InternalReceiver,
                ImageFilename = "icon_smartphone.svg"
            };
            // An empty IP or a port of 0 shows the configure text; otherwise the entry reads host
            // and port joined by a colon, e.g. server "gnss-box" on port 5000 gives
            // "gnss-box:5000".
            var networkDescription = AppSettings.GNSS.NetworkIP == "" || AppSettings.GNSS.NetworkPort == 0 ?
                Language.Setting_GNSS_Configure :
                AppSettings.GNSS.NetworkIP + ":" + AppSettings.GNSS.NetworkPort;

            // NetworkInfo starts empty; CheckAvailableAndActiveDevices fills server and port from
            // settings only when the saved connection type is network.
            NetworkConnection = new GNSSDriverInfo
            {
                ConnectionType = GNSSDriverConnectionType.ceNetwork,
                ReceiverType = GNSSDriverReceiverType.ceUbloxM8PP,
                Description = networkDescription,
                ImageFilename = "icon_TCPIP_Network.png",
                NetworkInfo = new NetworkDeviceInfo()
            };

            var device = new SerialDeviceInfo
            {
                Id = AppSettings.GNSS.SerialPortId,
                BaudRate = AppSettings.GNSS.SerialPortBaudRate
            };
            // Same rule for the serial entry: an empty saved port id shows the configure text,
            // otherwise the id itself.
            var serialDescription = device.Id == "" ?
                Language.Setting_GNSS_Configure : device.Id;

            SerialConnection = new GNSSDriverInfo
            {
                ConnectionType = GNSSDriverConnectionType.ceSerial,
                ReceiverType = GNSSDriverReceiverType.ceUbloxM8PP,
                Description = serialDescription,
                ImageFilename = "icon_Settings_SerialPort.svg",
                SerialInfo = device
            };

            // Each selector page sends "GNSSDriverChanged" with the chosen entry. A change of
            // connection type or device model clears RTKSelected, then the entry becomes current
            // and the manager is started.
            MessagingCenter.Subscribe<BTDeviceSelectorPage, GNSSDriverInfo>(this, "GNSSDriverChanged",
                (sender, arg) =>
                {
                    if (CurrentGNSSConnection.ConnectionType != arg.ConnectionType || CurrentGNSSConnection.DeviceModel != arg.DeviceModel)
                    {
                        RTKSelected = false;
                    }
                    CurrentGNSSConnection = arg;
                    // On iOS with Bluetooth saved in settings, the start is delayed two seconds by
                    // a one-shot timer, since returning false stops it repeating; the test reads
                    // the saved settings, not the type of arg.
                    if (Xamarin.Forms.Device.RuntimePlatform == "iOS" && AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth)
                    {
                        Device.StartTimer(TimeSpan.FromSeconds(2), () =>
                        {
                            GNSSManager.Singleton().Start();
                            return false;
                        });
                    }
                    else
                    {
                        GNSSManager.Singleton().Start();
                    }
                    // Rebuilds the remaining list so the newly chosen device no longer appears
                    // among the alternatives.
                    RefreshBluetoothDevicesList();
                });
            MessagingCenter.Subscribe<NetworkDeviceSelectorPage, GNSSDriverInfo>(this, "GNSSDriverChanged",
                (sender, arg) =>
                {
                    if (CurrentGNSSConnection.ConnectionType != arg.ConnectionType || CurrentGNSSConnection.DeviceModel != arg.DeviceModel)
                    {
                        RTKSelected = false;
                    }
                    CurrentGNSSConnection = arg;
                    // Unlike the Bluetooth and serial handlers, this one does not rebuild
                    // RemainingBTConnections.
                    GNSSManager.Singleton().Start();
                });
            MessagingCenter.Subscribe<SerialDeviceSelectorPage, GNSSDriverInfo>(this, "GNSSDriverChanged",
                (sender, arg) =>
                {
                    if (CurrentGNSSConnection.ConnectionType != arg.ConnectionType || CurrentGNSSConnection.DeviceModel != arg.DeviceModel)
                    {
                        RTKSelected = false;
                    }
                    CurrentGNSSConnection = arg;
                    GNSSManager.Singleton().Start();
                    RefreshBluetoothDevicesList();
                });
            // Anomaly messages only set a flag and redraw; GetStatusText turns them into red text
            // or a connected-but-no-data message.
            MessagingCenter.Subscribe<GnssStatusViewModel>(this, "PPAnomaly",
                (sender) =>
                {
                    m_NoPPData = true;
                    GNSSConnectionStatus = GetStatusText(GNSSManager.Singleton().LastStatus);
                });
            MessagingCenter.Subscribe<GnssStatusViewModel>(this, "NoNMEAData",
                (sender) =>
                {
                    m_NoData = true;
                    GNSSConnectionStatus = GetStatusText(GNSSManager.Singleton().LastStatus);
                });
        }

        public override void OnResume()
        {
            if (AssociatedPageIsAvailable)
            {
                Initialize();
            }
        }

        /// <summary>
        /// On Android 12 and later, Bluetooth permission is checked and, if needed, requested on
        /// the main thread before the device scan; a refusal still runs the scan logic with
        /// bluetoothAvailable false, so paired devices are not re-read. Other platforms and older
        /// Android run the scan on a pool thread.
        /// </summary>
        public void Initialize()
        {
            RTKSelected = AppSettings.GNSS.RTK_Selected;
            var version = DeviceInfo.Version;
            if (Device.RuntimePlatform == Device.Android)
            {
                if (version.Major >= 12)
                {
                    try
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            var result = await DependencyService.Get<IBluetoothPermission>().CheckStatusAsync();
                            if (result != PermissionStatus.Granted)
                            {

                                result = await DependencyService.Get<IBluetoothPermission>().RequestAsync();
                            }

                            await CheckAvailableAndActiveDevices(result == PermissionStatus.Granted);
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    Task.Run(async () =>
                    {
                        await CheckAvailableAndActiveDevices();
                    });
                }
            }
            else
            {
                Task.Run(async () =>
                    {
                        await CheckAvailableAndActiveDevices();
                    });
            }
        }

        /// <summary>
        /// Works out CurrentGNSSConnection from the saved settings in a fixed order: internal
        /// first, then a matching paired Bluetooth device, then network, then serial, with each
        /// later match overwriting an earlier one. If none matches, a fallback entry is used and
        /// marked unavailable.
        /// </summary>
        private async Task CheckAvailableAndActiveDevices(bool bluetoothAvailable = true)
        {
            if (bluetoothAvailable)
            {
                await GetAvailableBluetoothDevices();
            }

            var isDriverActive = false;
            if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceInternalAPI)
            {
                CurrentGNSSConnection = InternalConnection;
                isDriverActive = true;
            }
            lock (m_BTConnectionsListLock)
            {
                RemainingBTConnections.Clear();
                foreach (var connection in AllBTConnections)
                {
                    // A paired device matches when its connection type equals the saved type and
                    // either its connect id or its name equals the saved value; every other device
                    // goes to RemainingBTConnections, so with internal saved, all paired devices
                    // end up there.
                    if (connection.ConnectionType == AppSettings.GNSS.ConnectionType &&
                    (connection.BTInfo.ConnectID == AppSettings.GNSS.BluetoothConnectString ||
                     connection.BTInfo.Name == AppSettings.GNSS.BluetoothDeviceName))
                    {
                        // The current entry is replaced only when it differs in type, connect id
                        // or name, so a reload keeps the same object; the saved receiver type and
                        // model are then copied onto the new entry.
                        if (CurrentGNSSConnection == null || CurrentGNSSConnection.ConnectionType != connection.ConnectionType || CurrentGNSSConnection.BTInfo.ConnectID != connection.BTInfo.ConnectID
                            || CurrentGNSSConnection.BTInfo.Name != connection.BTInfo.Name)
                        {
                            CurrentGNSSConnection = connection;
                            CurrentGNSSConnection.ReceiverType = AppSettings.GNSS.DriverType;
                            CurrentGNSSConnection.DeviceModel = AppSettings.GNSS.DeviceModel;
                        }

                        isDriverActive = true;
                    }
                    else
                    {
                        RemainingBTConnections.Add(connection);
                    }
                }
            }
            // Sent after the lock is released, once the remaining list is complete.
            MessagingCenter.Send(this, "BTDevicesListLoaded");

            // Network and serial settings are applied after the Bluetooth pass, refreshing the
            // fixed entries from settings before making them current.
            if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceNetwork)
            {
                NetworkConnection.NetworkInfo.ServerName = AppSettings.GNSS.NetworkIP;
                NetworkConnection.NetworkInfo.Port = AppSettings.GNSS.NetworkPort;
                NetworkConnection.ReceiverType = AppSettings.GNSS.DriverType;
                NetworkConnection.DeviceModel = AppSettings.GNSS.DeviceModel;
                CurrentGNSSConnection = NetworkConnection;
                isDriverActive = true;
            }
            if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceSerial)
            {
                SerialConnection.ReceiverType = AppSettings.GNSS.DriverType;
                SerialConnection.Description = AppSettings.GNSS.SerialPortId;
                SerialConnection.DeviceModel = AppSettings.GNSS.DeviceModel;
                CurrentGNSSConnection = SerialConnection;
                isDriverActive = true;
            }

            // Reached when settings match none of the entries, e.g. a saved Bluetooth device that
            // is not among the paired ones. A new entry is built from ConnectedThrough only when
            // nothing is current yet; either way it is marked unavailable.
            if (!isDriverActive)
            {
                //just in case
                if (CurrentGNSSConnection == null)
                {
                    CurrentGNSSConnection = new GNSSDriverInfo()
                    {
                        ConnectionType = AppSettings.GNSS.ConnectedThrough,
                        ReceiverType = AppSettings.GNSS.DriverType,
                        DeviceModel = AppSettings.GNSS.DeviceModel
                    };
                    switch (AppSettings.GNSS.ConnectedThrough)
                    {
                        case GNSSDriverConnectionType.ceBluetooth:
                            CurrentGNSSConnection.BTInfo =
                                new BluetoothDeviceInfo()
                                {
                                    Name = AppSettings.GNSS.BluetoothDeviceName,
                                    ConnectID = AppSettings.GNSS.BluetoothConnectString
                                };
                            CurrentGNSSConnection.Description = CurrentGNSSConnection.BTInfo.Name;
                            CurrentGNSSConnection.ImageFilename = "Bluetooth.svg";
                            break;
                        case GNSSDriverConnectionType.ceSerial:
                            CurrentGNSSConnection.SerialInfo =
                                new SerialDeviceInfo() { Id = AppSettings.GNSS.SerialPortId };
                            CurrentGNSSConnection.Description = CurrentGNSSConnection.SerialInfo.Name;
                            CurrentGNSSConnection.ImageFilename = "icon_Settings_SerialPort.svg";
                            break;
                        case GNSSDriverConnectionType.cePlayback:
                            CurrentGNSSConnection.PlaybackInfo =
                                new PlayBackFileInfo()
                                {
                                    FileName = AppSettings.GNSS.PlaybackFile,
                                    MainFolder = AppSettings.GNSS.PlaybackFolder,
                                    SubFolder = AppSettings.GNSS.PlaybackSubFolder
                                };
                            CurrentGNSSConnection.Description = CurrentGNSSConnection.PlaybackInfo.FileName;
                            break;
                    }
                }

                // With Available false, GetStatusText returns the grey unavailable text for any
                // status, so both this call and the one after the if block show it until
                // StatusUpdateAsync sees ceConnected.
                CurrentGNSSConnection.Available = false;
                GNSSConnectionStatus = GetStatusText(GNSSDriverStatus.ceNone);
            }

            GNSSConnectionStatus = GetStatusText(GNSSManager.Singleton().LastStatus);
        }
        /// <summary>
        /// Replaces AllBTConnections with one Bluetooth entry per paired device; receiver type is
        /// left at the enum default and is set from settings only when a device is picked as
        /// current.
        /// </summary>
        private async Task GetAvailableBluetoothDevices()
        {
            var devices = await m_BTHelper.GetPairedDevicesAsync();
            AllBTConnections.Clear();
            foreach (var device in devices)
            {
                AllBTConnections.Add(new GNSSDriverInfo()
                {
                    BTInfo = device,
                    ConnectionType = GNSSDriverConnectionType.ceBluetooth,
                    ReceiverType = default(GNSSDriverReceiverType),
                    Description = device.Name,
                    ImageFilename = "Bluetooth.svg"
                });
            }
        }

        /// <summary>
        /// Filters by description, so any paired device whose name equals the current entry's
        /// description is left out; e.g. after choosing a device named "R1", only entries described
        /// "R1" are dropped.
        /// </summary>
        private void RefreshBluetoothDevicesList()
        {
            lock (m_BTConnectionsListLock)
            {
                RemainingBTConnections.Clear();
                foreach (var connection in AllBTConnections)
                {
                    if (CurrentGNSSConnection.Description != connection.Description)
                    {
                        RemainingBTConnections.Add(connection);
                    }
                }
                MessagingCenter.Send(this, "BTDevicesListLoaded");
            }
        }

        /// <summary>
        /// Also sets GNSSStatusTextColor as a side effect. Unavailable takes precedence and shows
        /// grey; otherwise the text is red if either anomaly flag is set. For ceConnected with both
        /// flags set the text is the no-PP message, since that flag is tested first; unlisted
        /// statuses map to the unknown text.
        /// </summary>
        private string GetStatusText(GNSSDriverStatus _status)
        {
            if (CurrentGNSSConnection != null && !CurrentGNSSConnection.Available)
            {
                GNSSStatusTextColor = Color.LightGray;
                return Language.Setting_Layers_Unavailable;
            }
            GNSSStatusTextColor = (m_NoData || m_NoPPData) ? Color.Red : Color.Black;
            switch (_status)
            {
                case GNSSDriverStatus.ceReconnecting:
                case GNSSDriverStatus.ceConnecting:
                    return Language.Setting_GNSS_Connecting;

                case GNSSDriverStatus.ceConnected:
                    if (m_NoPPData)
                    {
                        return Language.Setting_GNSS_ConnectedNoPP;
                    }

                    if (m_NoData)
                    {
                        return Language.Setting_GNSS_ConnectedNoData;
                    }
                    return Language.Setting_GNSS_Connected;

                case GNSSDriverStatus.ceDisconnecting:
                case GNSSDriverStatus.ceDisconnectRequested:
                    return Language.Setting_GNSS_Disconnecting;

                case GNSSDriverStatus.ceDisconnected:
                case GNSSDriverStatus.ceDriverStopped:
                    return Language.Setting_GNSS_Disconnected;
                case GNSSDriverStatus.ceError_UnableToConnect:
                case GNSSDriverStatus.ceError_BadConnectionParameter:
                case GNSSDriverStatus.ceError_UnableToCreateDriver:
                case GNSSDriverStatus.ceError_UnknownDriverType:
                    return Language.Setting_GNSS_ConnectionError;
                default:
                    return Language.Setting_GNSS_Unknown;
            }
        }
        /// <summary>
        /// Stops the manager and starts it once with Bluetooth settings holding the placeholder
        /// name and connect string; a one-shot timer one second later stops it again, saves the
        /// internal connection and driver type, makes the internal entry current and restarts.
        /// RTKSelected is cleared only when switching from a non-internal connection.
        /// </summary>
        public void ConnectToInternalReceiver()
        {
            GNSSManager.Singleton().Stop();
            if (CurrentGNSSConnection.ConnectionType != GNSSDriverConnectionType.ceInternalAPI)
            {
                RTKSelected = false;
            }
            AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceBluetooth;
            AppSettings.GNSS.DriverType = GNSSDriverReceiverType.ceUbloxM8PP;
            AppSettings.GNSS.BluetoothDeviceName = "Dummy";
            AppSettings.GNSS.BluetoothConnectString = "Dummy";
            GNSSManager.Singleton().Start();
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                GNSSManager.Singleton().Stop();
                AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceInternalAPI;
                AppSettings.GNSS.DriverType = GNSSDriverReceiverType.ceInternalAPI;
                CurrentGNSSConnection = InternalConnection;
                RefreshBluetoothDevicesList();
                GNSSManager.Singleton().Start();
                return false;
            });
        }
        /// <summary>
        /// Any status other than ceConnected clears both anomaly flags, so a new connection starts
        /// without red text; ceConnected marks the current entry available again. The status
        /// property is assigned only when the text changes.
        /// </summary>
        public override Task StatusUpdateAsync(GNSSDriverStatus _status)
        {
            if (_status is not GNSSDriverStatus.ceConnected)
            {
                m_NoPPData = false;
                m_NoData = false;
            }

            if (_status is GNSSDriverStatus.ceConnected && CurrentGNSSConnection != null && !CurrentGNSSConnection.Available)
            {
                CurrentGNSSConnection.Available = true;
            }

            var text = GetStatusText(_status);
            if (text != GNSSConnectionStatus)
            {
                GNSSConnectionStatus = text;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the disconnected text without touching the flags; GNSSDataResumedAsync restores
        /// the text from the manager's last status.
        /// </summary>
        public override Task GNSSDataInterruptedAsync()
        {
            GNSSConnectionStatus = GetStatusText(GNSSDriverStatus.ceDisconnected);
            return Task.CompletedTask;
        }

        public override Task GNSSDataResumedAsync()
        {
            GNSSConnectionStatus = GetStatusText(GNSSManager.Singleton().LastStatus);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Receiver types numbered below 100 clear m_NoData when a time message arrives; types at
        /// 100 or above rely on TimePPReceivedAsync to clear m_NoPPData instead. Either one redraws
        /// the status as connected.
        /// </summary>
        public override Task TimeReceivedAsync(DecodedRTKTime Data)
        {
            if ((int)AppSettings.GNSS.DriverType < 100)
            {
                m_NoData = false;
                GNSSConnectionStatus = GetStatusText(GNSSDriverStatus.ceConnected);
            }

            return Task.CompletedTask;
        }

        public override Task TimePPReceivedAsync(DecodedPPTime Data)
        {
            if ((int)AppSettings.GNSS.DriverType >= 100)
            {
                m_NoPPData = false;
                GNSSConnectionStatus = GetStatusText(GNSSDriverStatus.ceConnected);
            }

            return Task.CompletedTask;
        }
    }
}
