/*
 * Pairs a receive status with the bytes that were received.
 */
using System.Linq; 
 
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal class GNSSDataReceived: IGNSSDataReceived 
    { 
        private GNSSDataStatus m_Status; 
        private byte[] m_Data; 
 
        public GNSSDataReceived(GNSSDataStatus _status, byte[] _data) 
        { 
            m_Status=_status; 
            if(_data==null) 
            { 
                m_Data=null; 
            } 
            else 
            { 
                // ToArray copies the buffer, so if the caller later reuses its array the stored
                // data stays unchanged; a null buffer stays null.
                m_Data=_data.ToArray(); 
            } 
        } 
         
        public GNSSDataStatus Status  
        { 
            get { return m_Status; } 
        } 
 
        public byte[] Data 
        { 
            get { return m_Data; } 
        } 
    } 
} 
