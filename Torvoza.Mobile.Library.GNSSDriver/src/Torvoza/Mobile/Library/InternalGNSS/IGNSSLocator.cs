using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torvoza.Mobile.Library.InternalGNSS
{
    public class GNSSLocatorSingleton
    {
        /// <summary>
        /// Generic interface to the phone's own GNSS receiver, independently of the os or the device
        /// </summary>
        /// <returns>The OS singleton, feed by Xamarin.Forms </returns>
        public static IGNSSLocator GetSingleton()
        {
            // Xamarin.Forms returns null when no platform implementation is registered, so callers
            // must check the result.
            return DependencyService.Get<IGNSSLocator>();
        }
    }

    /// <summary>   The phone's location provider: fixes and the NMEA sentences of its receiver. </summary>

    public interface IGNSSLocator
    {
        /// <summary>
        /// Its units and effect are up to the platform implementation.
        /// </summary>
        double DesiredAccuracy { get; set; }

        event EventHandler<GNSSLocationEventArgs> PositionChanged;

        /// <summary>
        /// Raised with one NMEA sentence per event.
        /// </summary>
        event EventHandler<NMEMessageEventArgs> NMEAChanged;

        Task StartListeningAsync(TimeSpan minTime, double minDistance);

        Task StopListeningAsync();
    }

    /// <summary>   One fix of the phone's receiver. </summary>

    public class GNSSLocation
    {
        public double Accuracy { get; set; }
        public double Altitude { get; set; }
        public double AltitudeAccuracy { get; set; }
        public double Heading { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Speed { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        /// <summary>
        /// Not set by any constructor, so it stays null unless the platform fills it.
        /// </summary>
        public Dictionary<string, string> Extras { get; set; }
    }

    public class GNSSLocationEventArgs : EventArgs
    {
        public GNSSLocationEventArgs(GNSSLocation position)
        {
            Position = position;
        }

        public GNSSLocation Position { get; }
    }

    public class NMEMessageEventArgs : EventArgs
    {
        public NMEMessageEventArgs(string nmea)
        {
            NMEA = nmea;
        }

        public string NMEA { get; }
    }
}
