/*
 * Delivers each queued status item to the Status handler with the owning caller as sender;
 * exceptions from a handler are swallowed so the base send loop carries on.
 */
using System; 
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal class GNSSStatusDispatcher: GNSSThreadSafeDispatcher<GNSSDriverStatusEventArgs> 
    { 
        internal GNSSStatusDispatcher(object caller) 
            : base(caller) 
        { 
        } 
 
        protected override void SendData(GNSSDriverStatusEventArgs ToSend) 
        { 
            try 
            { 
                Status?.Invoke(m_Caller, ToSend); 
            } 
            catch 
            { 
            } 
        } 
 
        public EventHandler<GNSSDriverStatusEventArgs> Status 
        { get; set; } 
    } 
} 
