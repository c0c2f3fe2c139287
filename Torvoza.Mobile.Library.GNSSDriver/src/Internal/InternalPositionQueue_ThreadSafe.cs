/*
 * A lock-protected FIFO of InternalPosition objects, filled by location events and drained by
 * InternalGNSSAccess.ReceivePosition. Null entries are ignored, and Dequeue returns null when the
 * queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvoza.Mobile.Library.GNSSDriver.Internal
{
    internal class InternalPositionQueue_ThreadSafe
    {
        private readonly Queue<InternalPosition> m_ReceivedPositions = new Queue<InternalPosition>();
        private readonly Object m_ReceivedQueueLock = new Object();

        public void Enqueue(InternalPosition ToAdd)
        {
            if(ToAdd != null)
            {
                lock (m_ReceivedQueueLock)
                {
                    m_ReceivedPositions.Enqueue(ToAdd);
                }
            }
        }

        public Boolean Empty
        {
            get
            {
                lock (m_ReceivedQueueLock)
                {
                    return m_ReceivedPositions.Count <= 0;
                }
            }
        }

        public InternalPosition Dequeue()
        {
            // A quick check outside the lock. The count is checked again under the lock, because
            // another thread may take the last entry in between.
            if(Empty)
            {
                return null;
            }

            lock(m_ReceivedQueueLock)
            {
                if(m_ReceivedPositions.Count <= 0)
                {
                    return null;
                }
                return m_ReceivedPositions.Dequeue();
            }
        }

    }
}
