// Stand-in for Plugin.BLE's CrossBluetoothLE and its Android implementation: the radio is on, scans find the devices a run has put in range (Adapter.AddDevice), connections and characteristic writes are kept for the run to read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<BleImplementation> s_Implementation = new Lazy<BleImplementation>(() => new BleImplementation());

        public static IBluetoothLE Current => s_Implementation.Value;

        /// <summary>The stand-in radio, for a run to switch it and to put devices in range.</summary>
        public static BleImplementation StandIn => s_Implementation.Value;
    }

    public class BleImplementation : IBluetoothLE
    {
        /// <summary>
        /// Starts On and changes only through SetState, while Plugin.BLE follows the phone's
        /// adapter state.
        /// </summary>
        BluetoothState m_State = BluetoothState.On;

        public BleImplementation()
        {
            Adapter = new StandInAdapter();
        }

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public BluetoothState State => m_State;

        public bool IsAvailable => m_State != BluetoothState.Unavailable;

        public bool IsOn => m_State == BluetoothState.On;

        public IAdapter Adapter { get; }

        public StandInAdapter StandInAdapter => (StandInAdapter)Adapter;

        /// <summary>For a run: the user switches Bluetooth (or the phone has none: Unavailable).</summary>
        public void SetState(BluetoothState state)
        {
            BluetoothState old = m_State;
            if (old == state)
                return;
            m_State = state;
            if (state != BluetoothState.On)
                StandInAdapter.RadioOff();
            StateChanged?.Invoke(this, new BluetoothStateChangedArgs(old, state));
        }
    }

    public class StandInAdapter : IAdapter
    {
        readonly object m_Lock = new object();
        readonly List<StandInDevice> m_InRange = new List<StandInDevice>();
        readonly List<IDevice> m_Discovered = new List<IDevice>();
        readonly List<IDevice> m_Connected = new List<IDevice>();
        CancellationTokenSource m_ScanCancellation;
        ScanFilterOptions m_ScanFilter;
        Func<IDevice, bool> m_DeviceFilter;

        public event EventHandler<DeviceEventArgs> DeviceAdvertised;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        public event EventHandler<DeviceEventArgs> DeviceConnected;

        public event EventHandler<DeviceEventArgs> DeviceDisconnected;

        public event EventHandler ScanTimeoutElapsed;

        public bool IsScanning
        {
            get { lock (m_Lock) return m_ScanCancellation != null; }
        }

        public int ScanTimeout { get; set; } = 10000;

        /// <summary>
        /// Stored but not used by scans in this stub, while Plugin.BLE hands it to Android as the
        /// scan mode.
        /// </summary>
        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;

        public IReadOnlyList<IDevice> DiscoveredDevices
        {
            get { lock (m_Lock) return m_Discovered.ToArray(); }
        }

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get { lock (m_Lock) return m_Connected.ToArray(); }
        }

        /// <summary>For a run: a device comes in range; a scan going on finds it at once.</summary>
        public void AddDevice(StandInDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            lock (m_Lock)
                m_InRange.Add(device);
            if (IsScanning)
                Advertise(device);
        }

        /// <summary>For a run: a device goes out of range (a connection to it is lost).</summary>
        public void RemoveDevice(StandInDevice device)
        {
            bool wasConnected;
            lock (m_Lock)
            {
                m_InRange.Remove(device);
                wasConnected = m_Connected.Remove(device);
            }
            if (wasConnected)
            {
                device.State = DeviceState.Disconnected;
                // Plugin.BLE reports a connection that it did not ask to close through
                // DeviceConnectionLost; this stub raises DeviceDisconnected for it, as it also
                // does when the radio goes off.
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
        }

        /// <summary>As Plugin.BLE does: the scan runs until ScanTimeout has passed, the token is cancelled or StopScanningForDevicesAsync is called; a cancelled scan ends without an error.</summary>
        public async Task StartScanningForDevicesAsync(ScanFilterOptions scanFilterOptions, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!CrossBluetoothLE.StandIn.IsOn)
                return;
            CancellationTokenSource scan;
            StandInDevice[] inRange;
            lock (m_Lock)
            {
                if (m_ScanCancellation != null)
                    return;
                scan = m_ScanCancellation = new CancellationTokenSource();
                m_ScanFilter = scanFilterOptions;
                m_DeviceFilter = deviceFilter;
                m_Discovered.Clear();
                inRange = m_InRange.ToArray();
            }
            try
            {
                using (cancellationToken.Register(() => scan.Cancel()))
                {
                    // Each device in range advertises once per scan, here or when AddDevice brings
                    // it in, so later Rssi changes are not reported; a real Android scan keeps
                    // receiving advertisements and raises DeviceAdvertised for each one.
                    foreach (StandInDevice device in inRange)
                        Advertise(device);
                    await Task.Delay(ScanTimeout, scan.Token);
                    CleanupScan(scan);
                    ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
                }
            }
            catch (TaskCanceledException)
            {
                CleanupScan(scan);
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            CancellationTokenSource scan;
            lock (m_Lock)
                scan = m_ScanCancellation;
            scan?.Cancel();
            CleanupScan(scan);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Connects at once and ignores connectParameters and cancellationToken; a failure throws
        /// before a task is returned, while Plugin.BLE awaits Android's connection callback and
        /// faults the returned task.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken))
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            var standIn = device as StandInDevice;
            lock (m_Lock)
            {
                if (m_Connected.Contains(device))
                    return Task.CompletedTask;
                if (standIn == null || !m_InRange.Contains(standIn) || !standIn.IsConnectable || !CrossBluetoothLE.StandIn.IsOn)
                    throw new DeviceConnectionException(device.Id, device.Name, "Could not connect to the device.");
                m_Connected.Add(device);
            }
            standIn.State = DeviceState.Connected;
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            bool wasConnected;
            lock (m_Lock)
                wasConnected = device != null && m_Connected.Remove(device);
            if (wasConnected)
            {
                ((StandInDevice)device).State = DeviceState.Disconnected;
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
            return Task.CompletedTask;
        }

        internal void RadioOff()
        {
            StopScanningForDevicesAsync();
            IDevice[] connected;
            lock (m_Lock)
            {
                connected = m_Connected.ToArray();
                m_Connected.Clear();
            }
            foreach (StandInDevice device in connected)
            {
                device.State = DeviceState.Disconnected;
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
        }

        void CleanupScan(CancellationTokenSource scan)
        {
            lock (m_Lock)
            {
                if (scan == null || m_ScanCancellation != scan)
                    return;
                m_ScanCancellation = null;
                m_ScanFilter = null;
                m_DeviceFilter = null;
            }
        }

        void Advertise(StandInDevice device)
        {
            ScanFilterOptions filter;
            Func<IDevice, bool> deviceFilter;
            bool isNew;
            lock (m_Lock)
            {
                if (m_ScanCancellation == null)
                    return;
                filter = m_ScanFilter;
                deviceFilter = m_DeviceFilter;
            }
            if (!Matches(device, filter) || (deviceFilter != null && !deviceFilter(device)))
                return;
            lock (m_Lock)
            {
                isNew = !m_Discovered.Contains(device);
                if (isNew)
                    m_Discovered.Add(device);
            }
            var args = new DeviceEventArgs { Device = device };
            DeviceAdvertised?.Invoke(this, args);
            if (isNew)
                DeviceDiscovered?.Invoke(this, args);
        }

        /// <summary>Android's scan filters: a device passes when it advertises one of the service UUIDs, has one of the addresses or one of the names.</summary>
        static bool Matches(StandInDevice device, ScanFilterOptions filter)
        {
            if (filter == null || !filter.HasFilter)
                return true;
            if (filter.ServiceUuids?.Length > 0 && filter.ServiceUuids.Intersect(device.AdvertisedServiceUuids).Any())
                return true;
            if (filter.DeviceAddresses?.Length > 0 && filter.DeviceAddresses.Contains(device.Address, StringComparer.OrdinalIgnoreCase))
                return true;
            if (filter.DeviceNames?.Length > 0 && filter.DeviceNames.Contains(device.Name))
                return true;
            return false;
        }
    }

    /// <summary>A Bluetooth LE device for the stand-in radio: what it advertises, its services and characteristics.</summary>
    public class StandInDevice : IDevice
    {
        readonly List<StandInService> m_Services = new List<StandInService>();

        public StandInDevice(string name, string address, int rssi, params AdvertisementRecord[] advertisementRecords)
        {
            Name = name;
            Address = address;
            Rssi = rssi;
            AdvertisementRecords = advertisementRecords ?? new AdvertisementRecord[0];
            // Plugin.BLE on Android makes the id from the MAC address.
            byte[] id = new byte[16];
            byte[] mac = (address ?? string.Empty).Split(':').Where(p => p.Length == 2).Select(p => Convert.ToByte(p, 16)).ToArray();
            Array.Copy(mac, 0, id, 16 - mac.Length, Math.Min(mac.Length, 6));
            Id = new Guid(id);
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Address { get; }

        public int Rssi { get; set; }

        public bool IsConnectable { get; set; } = true;

        public DeviceState State { get; internal set; } = DeviceState.Disconnected;

        public IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }

        /// <summary>The service UUIDs in the advertisement's 16-, 32- and 128-bit UUID lists.</summary>
        public IEnumerable<Guid> AdvertisedServiceUuids
        {
            get
            {
                foreach (AdvertisementRecord record in AdvertisementRecords)
                {
                    byte[] data = record.Data ?? new byte[0];
                    switch (record.Type)
                    {
                        case AdvertisementRecordType.UuidsIncomple16Bit:
                        case AdvertisementRecordType.UuidsComplete16Bit:
                            for (int i = 0; i + 1 < data.Length; i += 2)
                                yield return FromShortUuid((uint)(data[i] | data[i + 1] << 8));
                            break;
                        case AdvertisementRecordType.UuidsIncomplete32Bit:
                        case AdvertisementRecordType.UuidCom32Bit:
                            for (int i = 0; i + 3 < data.Length; i += 4)
                                yield return FromShortUuid(BitConverter.ToUInt32(data, i));
                            break;
                        case AdvertisementRecordType.UuidsIncomplete128Bit:
                        case AdvertisementRecordType.UuidsComplete128Bit:
                            for (int i = 0; i + 15 < data.Length; i += 16)
                            {
                                // Little-endian on the air: reverse to the written form.
                                byte[] bytes = data.Skip(i).Take(16).Reverse().ToArray();
                                yield return Guid.Parse(BitConverter.ToString(bytes).Replace("-", string.Empty));
                            }
                            break;
                    }
                }
            }
        }

        public StandInService AddService(Guid id, params StandInCharacteristic[] characteristics)
        {
            var service = new StandInService(this, id, characteristics);
            m_Services.Add(service);
            return service;
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            EnsureConnected();
            return Task.FromResult<IService>(m_Services.FirstOrDefault(s => s.Id == id));
        }

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            EnsureConnected();
            return Task.FromResult<IReadOnlyList<IService>>(m_Services.ToArray());
        }

        public void Dispose()
        {
        }

        public override string ToString() => Name;

        internal void EnsureConnected()
        {
            if (State != DeviceState.Connected)
                throw new InvalidOperationException("The device is not connected.");
        }

        /// <summary>For a run: the advertisement record that lists a service UUID, as a device sends it (16-bit form for a UUID on the Bluetooth base, else 128-bit, little-endian).</summary>
        public static AdvertisementRecord ServiceUuidRecord(Guid uuid)
        {
            string text = uuid.ToString("N");
            if (text.Substring(0, 4) == "0000" && text.Substring(8) == "00001000800000805f9b34fb")
            {
                ushort shortUuid = Convert.ToUInt16(text.Substring(4, 4), 16);
                return new AdvertisementRecord(AdvertisementRecordType.UuidsComplete16Bit, new[] { (byte)(shortUuid & 0xFF), (byte)(shortUuid >> 8) });
            }
            byte[] bytes = Enumerable.Range(0, 16).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).Reverse().ToArray();
            return new AdvertisementRecord(AdvertisementRecordType.UuidsComplete128Bit, bytes);
        }

        /// <summary>The Bluetooth base UUID with a 16- or 32-bit short UUID.</summary>
        public static Guid FromShortUuid(uint shortUuid) => Guid.Parse($"{shortUuid:x8}-0000-1000-8000-00805f9b34fb");
    }

    public class StandInService : IService
    {
        readonly StandInCharacteristic[] m_Characteristics;

        internal StandInService(StandInDevice device, Guid id, StandInCharacteristic[] characteristics)
        {
            Device = device;
            Id = id;
            m_Characteristics = characteristics ?? new StandInCharacteristic[0];
            foreach (StandInCharacteristic characteristic in m_Characteristics)
                characteristic.Service = this;
        }

        public Guid Id { get; }

        /// <summary>
        /// Always this name, while Plugin.BLE looks the id up among known services and names the
        /// standard ones; IsPrimary is fixed too, while Plugin.BLE reads the Android service type.
        /// </summary>
        public string Name => "Unknown Service";

        public bool IsPrimary => true;

        public IDevice Device { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            ((StandInDevice)Device).EnsureConnected();
            return Task.FromResult<ICharacteristic>(m_Characteristics.FirstOrDefault(c => c.Id == id));
        }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            ((StandInDevice)Device).EnsureConnected();
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(m_Characteristics);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A characteristic that keeps the value last written or set, and every write, for a run to read.</summary>
    public class StandInCharacteristic : ICharacteristic
    {
        readonly List<byte[]> m_Writes = new List<byte[]>();

        public StandInCharacteristic(Guid id, byte[] value = null, bool canWrite = true)
        {
            Id = id;
            Value = value ?? new byte[0];
            CanWrite = canWrite;
        }

        public Guid Id { get; }

        public string Uuid => Id.ToString();

        /// <summary>
        /// Always this name, while Plugin.BLE names the known characteristic UUIDs from its list.
        /// </summary>
        public string Name => "Unknown characteristic";

        public byte[] Value { get; private set; }

        /// <summary>
        /// Always true, whatever the characteristic; Plugin.BLE takes CanRead and CanWrite from the
        /// characteristic's properties, and its ReadAsync throws when reading is not supported.
        /// </summary>
        public bool CanRead => true;

        public bool CanWrite { get; }

        public IService Service { get; internal set; }

        public IReadOnlyList<byte[]> Writes
        {
            get { lock (m_Writes) return m_Writes.ToArray(); }
        }

        /// <summary>
        /// Stores the bytes at once and reports true, ignoring the token, without waiting for the
        /// Android write callback that Plugin.BLE awaits.
        /// </summary>
        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (!CanWrite)
                throw new InvalidOperationException("Characteristic does not support write.");
            ((StandInDevice)Service.Device).EnsureConnected();
            lock (m_Writes)
                m_Writes.Add(data.ToArray());
            Value = data.ToArray();
            return Task.FromResult(true);
        }

        public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            ((StandInDevice)Service.Device).EnsureConnected();
            return Task.FromResult(Value.ToArray());
        }
    }
}
