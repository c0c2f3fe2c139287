// Stand-in for Plugin.BLE's contracts: IBluetoothLE, IAdapter, IDevice, IService, ICharacteristic, advertisement records, scan filters, event arguments and exceptions.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Unauthorized,
        TurningOn,
        On,
        TurningOff,
        Off
    }

    public interface IBluetoothLE
    {
        event EventHandler<BluetoothStateChangedArgs> StateChanged;

        BluetoothState State { get; }

        bool IsAvailable { get; }

        bool IsOn { get; }

        IAdapter Adapter { get; }
    }

    /// <summary>
    /// Declares fewer members than Plugin.BLE's IAdapter: there is no connecting to a known device
    /// by its id and no listing of system-connected or paired devices, so code that calls those
    /// will not build against this stub.
    /// </summary>
    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceAdvertised;

        event EventHandler<DeviceEventArgs> DeviceDiscovered;

        event EventHandler<DeviceEventArgs> DeviceConnected;

        event EventHandler<DeviceEventArgs> DeviceDisconnected;

        event EventHandler ScanTimeoutElapsed;

        bool IsScanning { get; }

        /// <summary>In milliseconds.</summary>
        int ScanTimeout { get; set; }

        ScanMode ScanMode { get; set; }

        IReadOnlyList<IDevice> DiscoveredDevices { get; }

        IReadOnlyList<IDevice> ConnectedDevices { get; }

        Task StartScanningForDevicesAsync(ScanFilterOptions scanFilterOptions, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default(CancellationToken));

        Task StopScanningForDevicesAsync();

        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken));

        Task DisconnectDeviceAsync(IDevice device);
    }

    /// <summary>
    /// Fewer members than Plugin.BLE's IDevice: there is no RSSI update, no MTU request and no
    /// native device handle.
    /// </summary>
    public interface IDevice : IDisposable
    {
        Guid Id { get; }

        string Name { get; }

        int Rssi { get; }

        DeviceState State { get; }

        IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }

        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken));

        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IService : IDisposable
    {
        Guid Id { get; }

        string Name { get; }

        bool IsPrimary { get; }

        IDevice Device { get; }

        Task<ICharacteristic> GetCharacteristicAsync(Guid id);

        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    /// <summary>
    /// Fewer members than Plugin.BLE's ICharacteristic: there is no ValueUpdated event, no starting
    /// or stopping of notifications, and no descriptors, properties or write type.
    /// </summary>
    public interface ICharacteristic
    {
        Guid Id { get; }

        string Uuid { get; }

        string Name { get; }

        byte[] Value { get; }

        bool CanRead { get; }

        bool CanWrite { get; }

        IService Service { get; }

        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));

        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum ScanMode
    {
        Passive,
        LowPower,
        Balanced,
        LowLatency
    }

    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    public enum AdvertisementRecordType
    {
        Flags = 0x01,
        UuidsIncomple16Bit = 0x02,
        UuidsComplete16Bit = 0x03,
        UuidsIncomplete32Bit = 0x04,
        UuidCom32Bit = 0x05,
        UuidsIncomplete128Bit = 0x06,
        UuidsComplete128Bit = 0x07,
        ShortLocalName = 0x08,
        CompleteLocalName = 0x09,
        TxPowerLevel = 0x0A,
        Deviceclass = 0x0D,
        SimplePairingHash = 0x0E,
        SimplePairingRandomizer = 0x0F,
        DeviceId = 0x10,
        SecurityManager = 0x11,
        SlaveConnectionInterval = 0x12,
        SsUuids16Bit = 0x14,
        SsUuids128Bit = 0x15,
        ServiceData = 0x16,
        PublicTargetAddress = 0x17,
        RandomTargetAddress = 0x18,
        Appearance = 0x19,
        DeviceAddress = 0x1B,
        LeRole = 0x1C,
        PairingHash = 0x1D,
        PairingRandomizer = 0x1E,
        SsUuids32Bit = 0x1F,
        ServiceDataUuid32Bit = 0x20,
        ServiceData128Bit = 0x21,
        SecureConnectionsConfirmationValue = 0x22,
        SecureConnectionsRandomValue = 0x23,
        Information3DData = 0x3D,
        ManufacturerSpecificData = 0xFF,
        IsConnectable = 0xAA
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; private set; }

        public byte[] Data { get; private set; }

        public override string ToString() => $"Adv rec [Type {Type}; Data {BitConverter.ToString(Data ?? new byte[0])}]";
    }

    public class ScanFilterOptions
    {
        public Guid[] ServiceUuids { get; set; }

        public string[] DeviceAddresses { get; set; }

        public string[] DeviceNames { get; set; }

        public bool HasFilter => ServiceUuids?.Length > 0 || DeviceAddresses?.Length > 0 || DeviceNames?.Length > 0;
    }

    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
            AutoConnect = autoConnect;
            ForceBleTransport = forceBleTransport;
        }

        public bool AutoConnect { get; }

        public bool ForceBleTransport { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public BluetoothState OldState { get; }

        public BluetoothState NewState { get; }
    }

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }

        public string DeviceName { get; }
    }

    public class CharacteristicReadException : Exception
    {
        public CharacteristicReadException(string message) : base(message)
        {
        }
    }
}
