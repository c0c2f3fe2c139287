using System;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torvoza.Mobile.Library.GNSSDriver;
using Xunit;

namespace GNSSDriver.Tests
{
    // The driver's configuration as the app's Settings.GNSS gives it: a receiver reached over the network.
    class NetworkConfig : IGNSSDriverConfiguration
    {
        public GNSSDriverConnectionType ConnectedThrough { get; set; } = GNSSDriverConnectionType.ceNetwork;
        public object ConnectionParameters { get; set; }
        public GNSSDriverReceiverType DriverType { get; set; }
    }

    // A receiver on a loopback port: the driver connects to it, the test writes what the receiver sends
    // and reads what the driver sent to it, and the driver's events are collected.
    sealed class ReceiverLink : IDisposable
    {
        TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient m_Client;
        readonly MemoryStream m_FromDriver = new MemoryStream();

        public IGNSSDriverManager Driver { get; }
        public ConcurrentQueue<GNSSDriverStatus> Statuses { get; } = new ConcurrentQueue<GNSSDriverStatus>();
        public ConcurrentQueue<DecodedInfoFromLogAbstract> Data { get; } = new ConcurrentQueue<DecodedInfoFromLogAbstract>();

        // A receiver that starts late is switched on two seconds after the driver: its first tries are refused.
        public ReceiverLink(GNSSDriverReceiverType receiver, bool startsLate = false)
        {
            m_Listener.Start();
            int port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            var config = new NetworkConfig
            {
                DriverType = receiver,
                ConnectionParameters = new NetworkDeviceInfo { Name = "test", ServerName = "127.0.0.1", Port = port },
            };
            if (startsLate)
                m_Listener.Stop();
            Driver = new GNSSDriverManagerCreator().GetDriver(config);
            Driver.StatusEvent += (s, e) => Statuses.Enqueue(e.Status);
            Driver.DataEvent += (s, e) => Data.Enqueue(e.Data);
            Driver.Connect();
            if (startsLate)
            {
                Thread.Sleep(2000);
                m_Listener = new TcpListener(IPAddress.Loopback, port);
                m_Listener.Start();
            }
            var accept = m_Listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "the driver did not connect");
            m_Client = accept.Result;
            WaitFor(() => Statuses.Contains(GNSSDriverStatus.ceConnected), "connected");
        }

        public void Send(byte[] bytes)
        {
            m_Client.GetStream().Write(bytes, 0, bytes.Length);
            m_Client.GetStream().Flush();
        }

        public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        // Everything the driver has sent to the receiver so far, as text.
        public string SentByDriver()
        {
            var stream = m_Client.GetStream();
            var buffer = new byte[4096];
            while (stream.DataAvailable)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                m_FromDriver.Write(buffer, 0, n);
            }
            return Encoding.ASCII.GetString(m_FromDriver.ToArray());
        }

        public T WaitForData<T>(Func<T, bool> match = null) where T : DecodedInfoFromLogAbstract
        {
            T found = null;
            WaitFor(() => (found = Data.OfType<T>().FirstOrDefault(d => match == null || match(d))) != null, typeof(T).Name);
            return found;
        }

        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("waited in vain for " + what);
                Thread.Sleep(20);
            }
        }

        // An NMEA sentence with its checksum and line end.
        public static string Nmea(string body)
        {
            byte sum = 0;
            foreach (char c in body)
                sum ^= (byte)c;
            return "$" + body + "*" + sum.ToString("X2") + "\r\n";
        }

        public void Dispose()
        {
            Driver.Disconnect();
            WaitFor(() => Statuses.Contains(GNSSDriverStatus.ceDriverStopped), "driver stopped");
            m_Client?.Dispose();
            m_Listener.Stop();
        }
    }
}
