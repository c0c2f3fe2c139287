// Stand-in for Android.Bluetooth: the paired devices come from device.json, and an RFCOMM socket reaches the receiver each names over TCP.
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Android.Runtime;

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>
        /// Always true here, while Android reports whether the user has Bluetooth switched on.
        /// </summary>
        public bool IsEnabled => true;

        /// <summary>device.json: "Bluetooth": [{"Name": "...", "Address": "00:11:...", "Receiver": "127.0.0.1:port"}]</summary>
        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                var devices = new List<BluetoothDevice>();
                JsonElement paired = DeviceStandIn.Setting("Bluetooth");
                if (paired.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement device in paired.EnumerateArray())
                        devices.Add(new BluetoothDevice(device.GetProperty("Name").GetString(), device.GetProperty("Address").GetString(), device.GetProperty("Receiver").GetString()));
                }
                return devices;
            }
        }

        public BluetoothDevice GetRemoteDevice(string address)
        {
            foreach (BluetoothDevice device in BondedDevices)
            {
                if (device.Address == address)
                    return device;
            }
            // An address that is not paired still gives a device, as on Android, but with no
            // receiver, so its socket's ConnectAsync throws; Android also throws for a malformed
            // address, which this stub does not check.
            return new BluetoothDevice(null, address, null);
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        readonly string m_Receiver;

        internal BluetoothDevice(string name, string address, string receiver)
        {
            Name = name;
            Address = address;
            m_Receiver = receiver;
        }

        public string Name { get; }

        public string Address { get; }

        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(m_Receiver);
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        readonly string m_Receiver;
        TcpClient m_Client;

        internal BluetoothSocket(string receiver)
        {
            m_Receiver = receiver;
        }

        public bool IsConnected => m_Client != null && m_Client.Connected;

        public Stream InputStream => m_Client.GetStream();

        public Stream OutputStream => m_Client.GetStream();

        public async Task ConnectAsync()
        {
            if (m_Receiver == null)
                throw new Java.Interop.JavaException("read failed, socket might closed or timeout");
            var (host, port) = DeviceStandIn.Address(m_Receiver);
            m_Client = new TcpClient();
            await m_Client.ConnectAsync(host, port);
        }

        public void Close()
        {
            m_Client?.Close();
        }

        public override void Dispose()
        {
            m_Client?.Dispose();
            m_Client = null;
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }
}
