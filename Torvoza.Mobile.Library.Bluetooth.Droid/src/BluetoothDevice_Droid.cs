/*
 * Wraps one paired device as an RFCOMM stream link. Connect turns the address stored in ConnectID
 * into an Android device, creates an insecure socket for a fixed service UUID and awaits the
 * connection. ReceiveData and SendData then use the socket's streams while m_boConnected is set.
 * The adapter, device and socket fields act as shared session state. If any of them is non-null,
 * Connect treats the session as open, and vCleanup resets them all together. Failures are
 * swallowed and reported as status values or null results.
 */
using Android.Bluetooth;
using System;
using System.Threading.Tasks;
using Java.Util;

namespace Torvoza.Mobile.Library.Bluetooth.Droid
{
    //--------------------------------------------------------------------------
    //--------------------------------------------------------------------------
    internal class BluetoothDevice_Droid : IBluetoothDevice, IDisposable
    {
        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public BluetoothDevice_Droid(BluetoothDeviceInfo Info) { m_DeviceInfo = Info; }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public string Name { get { return m_DeviceInfo.Name; } }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public string ID { get { return m_DeviceInfo.ConnectID; } }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public bool Connected 
        {
            get
            {
                if (m_boConnected)
                {
                    // Reading Connected refreshes the flag from the socket. Once the socket
                    // reports it is not connected, m_boConnected drops to false and ReceiveData
                    // and SendData start returning early.
                    if (!m_Socket.IsConnected)
                        m_boConnected = m_Socket.IsConnected;
                    return m_boConnected;
                }
                return false;
            }
        }

        //--------------------------------------------------------------------------
        private void vCleanup()
        {
            if (null != m_Socket)
            {
                // The socket is closed before it is disposed, and each field is nulled afterwards,
                // so calling vCleanup again does nothing.
                m_Socket.Close();
                m_Socket.Dispose();
                m_Socket = null;
            }

            if (null != m_Device)
            {
                m_Device.Dispose();
                m_Device = null;
            }

            m_Adapter = null;
            m_boConnected = false;
        }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public async Task<BluetoothConnectStatusEnum> Connect()
        {
            // A leftover adapter, device or socket counts as an existing session, so this returns
            // Connected without checking the socket.
            if ((null != m_Adapter) || (null != m_Device) || (null != m_Socket))
                return BluetoothConnectStatusEnum.Connected;
            try
            {
                m_Adapter = BluetoothAdapter.DefaultAdapter;
                // ConnectID carries the device address taken from the bonded device list.
                m_Device = m_Adapter.GetRemoteDevice(m_DeviceInfo.ConnectID);
                if (null == m_Device)
                {
                    vCleanup();
                    return BluetoothConnectStatusEnum.Error;
                }
                m_Socket = m_Device.CreateInsecureRfcommSocketToServiceRecord(UUID.FromString("00001101-0000-1000-8000-00805f9b34fb"));
                if (null == m_Socket)
                {
                    vCleanup();
                    return BluetoothConnectStatusEnum.Error;
                }
                // Connection errors raised here reach the catch block, which releases every field
                // and returns Error.
                await m_Socket.ConnectAsync();
                if (!m_Socket.IsConnected)
                    return BluetoothConnectStatusEnum.Disconnect;
                m_boConnected = true;
                return BluetoothConnectStatusEnum.Connected;
            }
            catch { vCleanup(); return BluetoothConnectStatusEnum.Error; }
        }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public void Disconnect()
        {
            // If no session was ever started, there is nothing to release.
            if ((null == m_Adapter) && (null == m_Device) && (null == m_Socket))
                return;
            vCleanup();
        }

        //-----------------------------------------------------------------------------------
        //-----------------------------------------------------------------------------------
        public BluetoothConnectStatusEnum Status 
        {
            get
            {
                // Status goes through Connected, so reading it can also clear m_boConnected.
                if (Connected)
                    return BluetoothConnectStatusEnum.Connected;
                return BluetoothConnectStatusEnum.Disconnect;
            }
        }
        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public BluetoothData ReceiveData()
        {
            if (!m_boConnected)
                return null;
            try
            {
                // Read blocks until data arrives and fills at most 4096 bytes of the shared
                // buffer. A zero count and an exception both end in null, so callers cannot tell
                // an empty read from a failure.
                int iBytesRead = m_Socket.InputStream.Read(m_StaticReadBuffer, 0, m_StaticReadBuffer.Length);
                if (iBytesRead > 0)
                    return new BluetoothData(m_StaticReadBuffer, iBytesRead);
            }
            catch { }
            return null;
        }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public void SendData(Byte[] buffer, int iBytesToSend)
        {
            try
            {
                if (!m_boConnected)
                    return;
                // Only the first iBytesToSend bytes of buffer are written. A write failure is
                // discarded and the caller gets no signal.
                m_Socket.OutputStream.Write(buffer, 0, iBytesToSend);
            }
            catch { }
        }

        //--------------------------------------------------------------------------
        //--------------------------------------------------------------------------
        #region IDisposable Support

        //--------------------------------------------------------------------------
        //--------------------------------------------------------------------------
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing. Cleanup runs only when
            // disposing is true.
            if (!disposedValue)
            {
                if (disposing)
                {
                    vCleanup();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        //--------------------------------------------------------------------------
        //--------------------------------------------------------------------------
        private BluetoothDeviceInfo m_DeviceInfo;
        /// <summary>
        /// This flag is set only after ConnectAsync succeeds. It is cleared by vCleanup or by the
        /// Connected getter.
        /// </summary>
        private bool m_boConnected = false;
        private BluetoothAdapter m_Adapter = null;
        private BluetoothDevice m_Device = null;
        private BluetoothSocket m_Socket = null;
        private bool disposedValue = false; // To detect redundant calls
        /// <summary>
        /// The buffer is allocated once per device object and reused by every ReceiveData call,
        /// which caps each read at 4096 bytes.
        /// </summary>
        private byte[] m_StaticReadBuffer = new byte[4096];
    }
}
