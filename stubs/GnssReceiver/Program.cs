// Stand-in for a GNSS receiver: a TCP server on 127.0.0.1 that replays an NMEA log to each client, one epoch (GGA to GGA) a second, over and over.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GnssReceiver
{
    public static class Program
    {
        // usage: GnssReceiver <port> [nmea file]   (port 0 picks a free one; the port in use is printed)
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "receiver.nmea");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("GNSS receiver on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ", replaying " + file);
            List<string> epochs = Epochs(File.ReadAllLines(file));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, epochs));
            }
        }

        static List<string> Epochs(string[] lines)
        {
            var epochs = new List<string>();
            var current = new StringBuilder();
            foreach (string line in lines)
            {
                if (line.Length > 6 && line.Substring(3, 3) == "GGA" && current.Length > 0)
                {
                    epochs.Add(current.ToString());
                    current.Clear();
                }
                if (line.Length > 0)
                    current.Append(line).Append("\r\n");
            }
            if (current.Length > 0)
                epochs.Add(current.ToString());
            return epochs;
        }

        static void Serve(TcpClient client, List<string> epochs)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var buffer = new byte[4096];
                try
                {
                    for (int i = 0; ; i = (i + 1) % epochs.Count)
                    {
                        byte[] epoch = Encoding.ASCII.GetBytes(epochs[i]);
                        stream.Write(epoch, 0, epoch.Length);
                        // what the driver sends (its commands) is read and dropped
                        while (stream.DataAvailable)
                            stream.Read(buffer, 0, buffer.Length);
                        Thread.Sleep(1000);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
