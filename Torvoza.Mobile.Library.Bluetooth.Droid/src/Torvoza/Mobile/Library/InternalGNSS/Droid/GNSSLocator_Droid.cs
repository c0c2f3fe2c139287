/*
 * Android implementation of IGNSSLocator, registered with the Xamarin.Forms DependencyService. It
 * registers itself with the LocationManager's GPS provider for fixes and as its NMEA listener for
 * raw sentences. Each fix is copied into a GNSSLocation and raised as PositionChanged, and each
 * sentence is raised as NMEAChanged. Events arrive only between StartListeningAsync and
 * StopListeningAsync, and both calls complete synchronously.
 */
using Android.Locations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Library.InternalGNSS.Droid.GNSSLocator_Droid))]

namespace Torvoza.Mobile.Library.InternalGNSS.Droid
{
    //--------------------------------------------------------------------------
    // The phone's own receiver: fixes and NMEA sentences from the GPS provider.
    //--------------------------------------------------------------------------
    internal class GNSSLocator_Droid : Java.Lang.Object, IGNSSLocator, ILocationListener, IOnNmeaMessageListener
    {
        public double DesiredAccuracy { get; set; } = 100;

        public event EventHandler<GNSSLocationEventArgs> PositionChanged;

        public event EventHandler<NMEMessageEventArgs> NMEAChanged;

        private LocationManager Manager
        {
            // Looked up from the application context on every access and not cached.
            get { return (LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService); }
        }

        //----------------------------------------------------------------------
        public Task StartListeningAsync(TimeSpan minTime, double minDistance)
        {
            // minTime becomes milliseconds and minDistance becomes a float in metres; 1 s and 0 m
            // ask for fixes at most every 1000 ms, whatever the movement.
            Manager.RequestLocationUpdates(LocationManager.GpsProvider, (long)minTime.TotalMilliseconds, (float)minDistance, this);
            Manager.AddNmeaListener(this);
            return Task.CompletedTask;
        }

        //----------------------------------------------------------------------
        public Task StopListeningAsync()
        {
            Manager.RemoveUpdates(this);
            Manager.RemoveNmeaListener(this);
            return Task.CompletedTask;
        }

        //----------------------------------------------------------------------
        public void OnLocationChanged(Location location)
        {
            var extras = new Dictionary<string, string>();
            if (location.Extras != null)
            {
                // Each extra is read with GetString, so the dictionary holds string values only.
                foreach (string key in location.Extras.KeySet())
                    extras[key] = location.Extras.GetString(key);
            }
            // Location.Time is UTC milliseconds since the Unix epoch and becomes a DateTimeOffset
            // at offset zero; Bearing becomes Heading.
            PositionChanged?.Invoke(this, new GNSSLocationEventArgs(new GNSSLocation
            {
                Accuracy = location.Accuracy,
                Altitude = location.Altitude,
                AltitudeAccuracy = location.VerticalAccuracyMeters,
                Heading = location.Bearing,
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Speed = location.Speed,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(location.Time),
                Extras = extras,
            }));
        }

        //----------------------------------------------------------------------
        public void OnNmeaMessage(string message, long timestamp)
        {
            // Only the sentence text is passed on; the timestamp argument is dropped.
            NMEAChanged?.Invoke(this, new NMEMessageEventArgs(message));
        }
    }
}
