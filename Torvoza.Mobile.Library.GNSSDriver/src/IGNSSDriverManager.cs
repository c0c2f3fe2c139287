using System;

namespace Torvoza.Mobile.Library.GNSSDriver
{
    /// <summary>
    /// Controls a driver and reports on it. The two handlers are settable properties rather than
    /// events, so assigning one replaces any earlier handler.
    /// </summary>
    public interface IGNSSDriverManager
    {
        void Connect();
        void Disconnect();
        void ResendCommands();
        GNSSDriverStatus Status { get; }
        EventHandler<GNSSDriverStatusEventArgs> StatusEvent { get; set; }
        EventHandler<GNSSDriverDataEventArgs> DataEvent { get; set; }
    }
}
