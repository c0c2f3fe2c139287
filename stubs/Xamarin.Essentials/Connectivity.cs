// Stand-in for Xamarin.Essentials.Connectivity: the phone is on Wi-Fi with internet unless a run changes it through SetNetwork.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        static readonly object s_Lock = new object();
        /// <summary>
        /// Essentials reads these from the Android connectivity service.
        /// </summary>
        static NetworkAccess s_NetworkAccess = NetworkAccess.Internet;
        static ConnectionProfile[] s_Profiles = { ConnectionProfile.WiFi };

        public static NetworkAccess NetworkAccess
        {
            get { lock (s_Lock) return s_NetworkAccess; }
        }

        public static IEnumerable<ConnectionProfile> ConnectionProfiles
        {
            get { lock (s_Lock) return s_Profiles.ToArray(); }
        }

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>For a run: changes the network the phone is on and raises ConnectivityChanged.</summary>
        public static void SetNetwork(NetworkAccess access, params ConnectionProfile[] profiles)
        {
            lock (s_Lock)
            {
                s_NetworkAccess = access;
                s_Profiles = profiles ?? new ConnectionProfile[0];
            }
            // Raised on every call and on the calling thread, whereas Essentials raises it only
            // when access or profiles differ from the last report.
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access, profiles));
        }
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }

        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }

        public override string ToString() => $"{nameof(NetworkAccess)}: {NetworkAccess}, {nameof(ConnectionProfiles)}: [{string.Join(", ", ConnectionProfiles)}]";
    }
}
