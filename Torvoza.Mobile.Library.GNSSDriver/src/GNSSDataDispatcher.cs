/*
 * Delivers each queued data item to the Data handler with the owning caller as sender; exceptions
 * from a handler are swallowed so the base send loop carries on.
 */
using System; 
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal class GNSSDataDispatcher: GNSSThreadSafeDispatcher<GNSSDriverDataEventArgs> 
    { 
        internal GNSSDataDispatcher(object caller) 
            : base(caller) 
        { 
        } 
 
        protected override void SendData(GNSSDriverDataEventArgs ToSend) 
        { 
            try 
            { 
                Data?.Invoke(m_Caller, ToSend); 
            } 
            catch 
            { 
            } 
        } 
 
        public EventHandler<GNSSDriverDataEventArgs> Data 
        { get; set; } 
    } 
} 
