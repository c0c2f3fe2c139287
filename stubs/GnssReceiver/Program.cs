// Stand-in for a GNSS receiver: a TCP server on 127.0.0.1 that replays a receiver log (NMEA, or NMEA mixed with u-blox UBX frames) to each client, one epoch (GGA to GGA) a second, over and over, stamped with the current time.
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
        // the field holding the UTC time (hhmmss.ss) in each NMEA sentence that has one
        static readonly Dictionary<string, int> TimeField = new Dictionary<string, int>
        {
            { "GGA", 1 }, { "RMC", 1 }, { "GST", 1 }, { "ZDA", 1 }, { "GNS", 1 }, { "GBS", 1 }, { "GRS", 1 }, { "GLL", 5 },
        };

        // usage: GnssReceiver <port> [log file]   (port 0 picks a free one; the port in use is printed)
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "receiver.nmea");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("GNSS receiver on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ", replaying " + file);
            List<List<byte[]>> epochs = Epochs(File.ReadAllBytes(file));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, epochs));
            }
        }

        // The log cut into pieces (UBX frames, NMEA sentences, stray bytes), and the pieces into epochs, each starting at a GGA.
        static List<List<byte[]>> Epochs(byte[] log)
        {
            var epochs = new List<List<byte[]>>();
            var current = new List<byte[]>();
            for (int i = 0; i < log.Length; )
            {
                byte[] piece = log.AsSpan(i, PieceLength(log, i)).ToArray();
                i += piece.Length;
                // NMEA sentences end in CR LF, whatever the log's line ends
                if (piece[0] == '$' && piece.Length > 1)
                    piece = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(piece).TrimEnd('\r', '\n') + "\r\n");
                if (NmeaType(piece) == "GGA" && current.Count > 0)
                {
                    epochs.Add(current);
                    current = new List<byte[]>();
                }
                current.Add(piece);
            }
            if (current.Count > 0)
                epochs.Add(current);
            return epochs;
        }

        // The length of what starts at i: a whole UBX frame, an NMEA sentence with its line end, or one byte.
        static int PieceLength(byte[] log, int i)
        {
            if (i + 8 <= log.Length && log[i] == 0xB5 && log[i + 1] == 0x62 && i + 8 + BitConverter.ToUInt16(log, i + 4) <= log.Length)
                return 8 + BitConverter.ToUInt16(log, i + 4);
            if (log[i] == '$')
            {
                // printable text and its line end
                int end = i + 1;
                while (end < log.Length && log[end] >= 0x20 && log[end] < 0x7F)
                    end++;
                int text = end;
                while (end < log.Length && (log[end] == '\r' || log[end] == '\n'))
                    end++;
                if (end > text)
                    return end - i;
            }
            return 1;
        }

        // "GGA" for "$GPGGA,...", null for what is no standard NMEA sentence.
        static string NmeaType(byte[] piece)
        {
            return piece.Length > 7 && piece[0] == '$' && piece[6] == ',' ? Encoding.ASCII.GetString(piece, 3, 3) : null;
        }

        // The piece as sent at the given time: NMEA times and dates, and RXM-RAWX time of week and week, set to it, checksums recomputed.
        static byte[] Stamp(byte[] piece, DateTime now)
        {
            string type = NmeaType(piece);
            if (type != null && TimeField.ContainsKey(type))
            {
                string sentence = Encoding.ASCII.GetString(piece);
                int star = sentence.IndexOf('*');
                if (star < 0)
                    return piece;
                string[] fields = sentence.Substring(1, star - 1).Split(',');
                if (fields.Length > TimeField[type] && fields[TimeField[type]].Length >= 6)
                    fields[TimeField[type]] = now.ToString("HHmmss.ff");
                if (type == "RMC" && fields.Length > 9 && fields[9].Length == 6)
                    fields[9] = now.ToString("ddMMyy");
                if (type == "ZDA" && fields.Length > 4)
                {
                    fields[2] = now.ToString("dd");
                    fields[3] = now.ToString("MM");
                    fields[4] = now.ToString("yyyy");
                }
                string body = string.Join(",", fields);
                byte sum = 0;
                foreach (char c in body)
                    sum ^= (byte)c;
                return Encoding.ASCII.GetBytes("$" + body + "*" + sum.ToString("X2") + sentence.Substring(Math.Min(star + 3, sentence.Length)));
            }
            if (piece.Length >= 8 + 16 && piece[0] == 0xB5 && piece[1] == 0x62 && piece[2] == 0x02 && piece[3] == 0x15)
            {
                // RXM-RAWX: rcvTow R8 and week U2 in GPS time, which is ahead of UTC by the frame's leapS I1
                var frame = (byte[])piece.Clone();
                TimeSpan gps = now.AddSeconds((sbyte)frame[6 + 10]) - new DateTime(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);
                BitConverter.GetBytes(gps.TotalSeconds % (7 * 86400)).CopyTo(frame, 6);
                BitConverter.GetBytes((ushort)(gps.Days / 7)).CopyTo(frame, 6 + 8);
                byte a = 0, b = 0;
                for (int i = 2; i < frame.Length - 2; i++)
                {
                    a += frame[i];
                    b += a;
                }
                frame[frame.Length - 2] = a;
                frame[frame.Length - 1] = b;
                return frame;
            }
            return piece;
        }

        static void Serve(TcpClient client, List<List<byte[]>> epochs)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var buffer = new byte[4096];
                DateTime now = DateTime.MinValue;
                try
                {
                    for (int i = 0; ; i = (i + 1) % epochs.Count)
                    {
                        // the epoch's time: now, to the second, and always later than the one before
                        DateTime utc = DateTime.UtcNow;
                        now = new DateTime(Math.Max(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, now.Ticks + TimeSpan.TicksPerSecond), DateTimeKind.Utc);
                        var epoch = new MemoryStream();
                        foreach (byte[] piece in epochs[i])
                            epoch.Write(Stamp(piece, now));
                        stream.Write(epoch.ToArray(), 0, (int)epoch.Length);
                        // what the driver sends (its commands) is read and dropped
                        while (stream.DataAvailable)
                            stream.Read(buffer, 0, buffer.Length);
                        // the next epoch at the next whole second
                        Thread.Sleep(1000 - DateTime.UtcNow.Millisecond);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
