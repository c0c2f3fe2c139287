/*
 * A lock-protected FIFO of NMEA text, passed from the locator's event thread to the reader. Null
 * or empty strings are dropped, and a sticky flag records that data has ever arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvoza.Mobile.Library.GNSSDriver.Internal
{
    internal class InternalNMEAQueue_ThreadSafe
    {

        private readonly Queue<String> m_ReceivedNMEA = new Queue<String>();
        private readonly Object m_ReceivedQueueLock = new Object();

        /// <summary>
        /// Set by the first accepted sentence and never cleared in this class.
        /// </summary>
        private Boolean m_boDataEverReceived;

        public void Enqueue(String NMEAToAdd)
        {
            if(!String.IsNullOrEmpty(NMEAToAdd))
            {
                lock (m_ReceivedQueueLock)
                {
                    m_ReceivedNMEA.Enqueue(NMEAToAdd);
                    m_boDataEverReceived = true;
                }
            }
        }

        public Boolean QueueActive
        {
            get
            {
                lock (m_ReceivedQueueLock)
                {
                    return m_boDataEverReceived;
                }
            }
        }

        public Boolean Empty
        {
            get
            {
                lock (m_ReceivedQueueLock)
                {
                    return m_ReceivedNMEA.Count <= 0;
                }
            }
        }

        public String Dequeue()
        {
            // This unlocked early exit can be out of date by the time the lock is taken, so the
            // count is checked again inside the lock.
            if(Empty)
            {
                return null;
            }

            String retVal;
            lock(m_ReceivedQueueLock)
            {
                retVal = m_ReceivedNMEA.Count > 0 ? m_ReceivedNMEA.Dequeue() : null;
            }

            return retVal;
        }
    }
}
