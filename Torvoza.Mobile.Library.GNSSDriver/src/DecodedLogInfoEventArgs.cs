/*
 * Wraps one decoded log item for the DecodedInfo event, exposing both the item and its data type
 * so handlers can branch on the type before they use the item.
 */
using System; 
using Torvoza.Common.GNSS; 
using Torvoza.Mobile.Library.GNSSDriver.Internal; 
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal class DecodedLogInfoEventArgs: EventArgs 
    { 
        private DecodedInfoFromLogAbstract m_Info; 
 
        public DecodedLogInfoEventArgs(DecodedInfoFromLogAbstract info) 
        { 
            m_Info=info; 
        } 
 
        public GNSSDecodedLogType LogType 
        { 
            get 
            { 
                // A null item reports ceUnknown instead of throwing.
                if(m_Info!=null) 
                { 
                    return m_Info.DataType; 
                } 
                return GNSSDecodedLogType.ceUnknown; 
            } 
        } 
 
        public DecodedInfoFromLogAbstract Info 
        { 
            get { return m_Info; } 
        } 
    } 
} 
