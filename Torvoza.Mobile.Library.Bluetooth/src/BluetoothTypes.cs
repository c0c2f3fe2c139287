/*
 * Sets out the Bluetooth contract that platform code implements. An accessor lists paired serial
 * devices as name and connect-ID pairs, and opens an IBluetoothDevice from one of them. A device
 * is connected, polled with ReceiveData, written with SendData and reports its state through the
 * status enum. BluetoothData wraps each read in its own copy of the bytes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;


namespace Torvoza.Mobile.Library.Bluetooth
{
    public class BluetoothDeviceInfo
    {
        public string Name { get; set; }
        public string ConnectID { get; set; }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public enum BluetoothConnectStatusEnum
    {
        eUnknown,
        eConnected,
        eDisconnected,
        eError,
        eConnectFailed,
        csWaitForReconnect,

        // the same states under the names the Android device and the GNSS driver use
        Connected = eConnected,
        /// <summary>
        /// csCanReceive has the same value as eConnected, so no comparison or switch can tell the
        /// two apart.
        /// </summary>
        csCanReceive = eConnected,
        Disconnect = eDisconnected,
        Error = eError,
    }

    public interface IBluetoothAccessor
    {
        Task<Collection<BluetoothDeviceInfo>> GetPairedSerialDevicesAsync();

        IBluetoothDevice GetDevice(BluetoothDeviceInfo Info);
    }

    public interface IBluetoothDevice : IDisposable
    {
        string Name { get; }

        string ID { get; }

        Task<BluetoothConnectStatusEnum> Connect();

        void Disconnect();

        BluetoothConnectStatusEnum Status { get; }

        BluetoothData ReceiveData();

        void SendData(
            byte[] buffer,
            int iBytesToSend);
    }

    public class BluetoothData
    {
        private byte[] m_abData;

        public BluetoothData(byte[] data, int iCount)
        {
            // With null data or a count of zero or less, nothing is allocated and BytesReceived
            // stays null. Otherwise only the first iCount bytes are copied, so a 1024-byte read
            // buffer with iCount 12 yields a 12-byte array.
            if (data != null && iCount > 0)
            {
                m_abData = new byte[iCount];
                Buffer.BlockCopy(data, 0, m_abData, 0, iCount);
            }
        }

        public byte[] BytesReceived
        {
            get { return this.m_abData; }
        }
    }
}
