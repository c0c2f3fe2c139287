using System;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver
{
	/// <summary>
	/// GNSS Device Netwrok Access using Tcp in client mode to the server.
	/// It expect the server to be already setup.
	/// </summary>
	class NetworkDeviceAccess : IDisposable
	{
		/// <summary>
		/// Create a NetworkAccess opbject to connect to a TCP Server when Connect() is called.
		/// </summary>
		/// <param name="serverName"></param>
		/// <param name="port"></param>
		public NetworkDeviceAccess(String serverName, int port)
		{
			this.ServerName = serverName;
			this.Port = port;
		}

		/// <summary>
		/// Every ReceiveData call shares this buffer. Each read overwrites it and returns at most
		/// 4096 bytes.
		/// </summary>
		private byte[] m_StaticReadBuffer = new byte[4096];
		private TcpClient myTcpClient = new TcpClient();
		
		/// <summary>
		/// Property for the ServerName, which may be an IP adddress, or a string name that will be resolved asynchroneously on connect.
		/// </summary>
		public String ServerName { get; set; }

		/// <summary>
		/// Property for the TCP port to connect to when the Connect method is called.
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Returns, wether the driver is connected or not.
		/// </summary>
		public bool Connected
		{
			get
			{
				return myTcpClient.Connected;
			}
		}


		private void Cleanup()
		{
			if (myTcpClient != null)
			{
				myTcpClient.Close();
				myTcpClient.Dispose();
                // Setting the field to null lets Connect build a fresh client.
                myTcpClient = null;
			}
		}

		/// <summary>
		/// Asynchroneously connect to the ServerName and Port values set.
		/// </summary>
		/// <returns>awaitable</returns>
		public async Task Connect()
		{
			try
			{
				// A client that is closed or was never connected is replaced, because a closed
				// TcpClient cannot be reconnected.
				if (myTcpClient == null || !myTcpClient.Connected)
				{
					myTcpClient?.Dispose();
					myTcpClient = new TcpClient();
				}
				await myTcpClient.ConnectAsync(ServerName, Port);
			}
			catch
			{
				// A failed connect is swallowed. The caller finds out only through Connected
				// staying false.
				myTcpClient.Close();
			}
		}

        /// <summary>
        /// Disconnects the network connection.
        /// </summary>
        public void Disconnect()
        {
            if (Connected)
            {
                myTcpClient.Close();
            }
        }
        

		/// <summary>
		/// Look if some data was received from the TCP Server and return it.
		/// </summary>
		/// <returns></returns>
		public NetworkData ReceiveData()
		{
			if (!Connected)
				return null;
			try
			{
				var NS = myTcpClient.GetStream();
				// Read is called only when bytes are already buffered, so a polling caller is
				// never blocked.
				if (NS.DataAvailable)
				{
					int iReceived = NS.Read(m_StaticReadBuffer, 0, m_StaticReadBuffer.Length);
					if (iReceived > 0)
					{
						return new NetworkData(m_StaticReadBuffer, iReceived);
					}
				}
			}
			catch
			{
				// Ignore all exceptions on this method, it wll be called pooling valrious time.
			}
			return null;
		}

		/// <summary>
		/// Send a certain amount of bytes to the device.
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="iBytesToSend"></param>
		public void SendData(byte[] buffer, int iBytesToSend)
		{
			if (!Connected)
				return;
			try
			{
				// Write errors are dropped, so a failed send is silent.
				myTcpClient.GetStream().Write(buffer, 0, iBytesToSend);
			}
			catch
			{
			}
		}

		public void Dispose()
		{
			this.Cleanup();
		}
	}
}
