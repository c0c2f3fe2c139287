// Stand-in for Android.Locations: the GPS provider reads the NMEA of the receiver that device.json names ("LocationReceiver": "host:port"), hands each sentence to the NMEA listeners and turns each GGA into a fix.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        public ICollection<string> KeySet() => m_Values.Keys;

        public string GetString(string key) => m_Values.TryGetValue(key, out string value) ? value : null;

        public void PutString(string key, string value) => m_Values[key] = value;
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public string Provider { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public float Accuracy { get; set; }
        public float VerticalAccuracyMeters { get; set; }
        public float Bearing { get; set; }
        public float Speed { get; set; }
        /// <summary>UTC time of the fix in milliseconds since 1970.</summary>
        public long Time { get; set; }
        public OS.Bundle Extras { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
    }

    public interface IOnNmeaMessageListener
    {
        void OnNmeaMessage(string message, long timestamp);
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        internal static LocationManager Instance { get; } = new LocationManager();

        readonly List<ILocationListener> m_Listeners = new List<ILocationListener>();
        readonly List<IOnNmeaMessageListener> m_NmeaListeners = new List<IOnNmeaMessageListener>();
        Task m_Reader;
        double m_HorizontalSigma, m_VerticalSigma, m_SpeedKnots, m_Course;

        /// <summary>
        /// Only the GPS provider can be enabled here, and only when device.json names a receiver;
        /// network and other providers always report off.
        /// </summary>
        public bool IsProviderEnabled(string provider) => provider == GpsProvider && DeviceStandIn.Setting("LocationReceiver").ValueKind == System.Text.Json.JsonValueKind.String;

        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            // The provider, minimum time and minimum distance are ignored, so every GGA fix
            // reaches each listener; Android throttles updates by the given time and distance.
            lock (m_Listeners)
                m_Listeners.Add(listener);
            StartReading();
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (m_Listeners)
                m_Listeners.Remove(listener);
        }

        public bool AddNmeaListener(IOnNmeaMessageListener listener)
        {
            lock (m_Listeners)
                m_NmeaListeners.Add(listener);
            StartReading();
            return true;
        }

        public void RemoveNmeaListener(IOnNmeaMessageListener listener)
        {
            lock (m_Listeners)
                m_NmeaListeners.Remove(listener);
        }

        bool Listened
        {
            get
            {
                lock (m_Listeners)
                    return m_Listeners.Count + m_NmeaListeners.Count > 0;
            }
        }

        void StartReading()
        {
            lock (m_Listeners)
            {
                if (m_Reader == null || m_Reader.IsCompleted)
                    m_Reader = Task.Run(ReadReceiver);
            }
        }

        void ReadReceiver()
        {
            while (Listened)
            {
                try
                {
                    var (host, port) = DeviceStandIn.Address(DeviceStandIn.Setting("LocationReceiver").GetString());
                    using (var client = new TcpClient(host, port))
                    using (var reader = new StreamReader(client.GetStream()))
                    {
                        string line;
                        while (Listened && (line = reader.ReadLine()) != null)
                            Deliver(line.Trim());
                    }
                }
                catch (Exception)
                {
                }
                if (Listened)
                    Thread.Sleep(1000);
            }
        }

        void Deliver(string sentence)
        {
            if (!sentence.StartsWith("$"))
                return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            IOnNmeaMessageListener[] nmeaListeners;
            lock (m_Listeners)
                nmeaListeners = m_NmeaListeners.ToArray();
            // Both kinds of listener run on the background reading task, not on the looper thread
            // that Android delivers on.
            foreach (var listener in nmeaListeners)
                listener.OnNmeaMessage(sentence + "\r\n", now);

            string[] f = sentence.Split('*')[0].Split(',');
            switch (f[0].Substring(Math.Max(0, f[0].Length - 3)))
            {
                case "GST" when f.Length > 8:
                    m_HorizontalSigma = Math.Sqrt(Math.Pow(Number(f[6]), 2) + Math.Pow(Number(f[7]), 2));
                    m_VerticalSigma = Number(f[8]);
                    break;
                case "RMC" when f.Length > 8:
                    m_SpeedKnots = Number(f[7]);
                    m_Course = Number(f[8]);
                    break;
                case "GGA" when f.Length > 11 && f[6] != "0" && f[2] != "":
                    var extras = new OS.Bundle();
                    extras.PutString("satellites", f[7]);
                    // Time is when the sentence arrived, not the UTC time that the GGA carries,
                    // which the Android GPS provider uses for the fix.
                    var fix = new Location
                    {
                        Provider = GpsProvider,
                        Latitude = Degrees(f[2], f[3]),
                        Longitude = Degrees(f[4], f[5]),
                        Altitude = Number(f[9]) + Number(f[11]),
                        Accuracy = (float)(m_HorizontalSigma > 0 ? m_HorizontalSigma : Number(f[8]) * 5),
                        VerticalAccuracyMeters = (float)m_VerticalSigma,
                        Speed = (float)(m_SpeedKnots * 1852 / 3600),
                        Bearing = (float)m_Course,
                        Time = now,
                        Extras = extras,
                    };
                    ILocationListener[] listeners;
                    lock (m_Listeners)
                        listeners = m_Listeners.ToArray();
                    foreach (var listener in listeners)
                        listener.OnLocationChanged(fix);
                    break;
            }
        }

        static double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;

        // NMEA ddmm.mmmm (or dddmm.mmmm) with its hemisphere.
        static double Degrees(string value, string hemisphere)
        {
            double raw = Number(value);
            double degrees = Math.Floor(raw / 100) + (raw % 100) / 60;
            return hemisphere == "S" || hemisphere == "W" ? -degrees : degrees;
        }
    }
}
