/*
 * Bridges the device's own location service to the driver. Connect subscribes to the locator
 * singleton's position and NMEA events, and their handlers push into two thread-safe queues.
 * Callers drain those queues with ReceivePosition and GetNMEA. Every position event updates
 * m_LastKnownPosition, which also backs LastPosition and the entry queued on connect.
 */
using System;
using System.Linq;
using System.Text;
using Torvoza.Mobile.Library.InternalGNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.Internal
{
    internal class InternalGNSSAccess
    {
        private readonly InternalPositionQueue_ThreadSafe m_PosQueue = new InternalPositionQueue_ThreadSafe();
        private readonly InternalNMEAQueue_ThreadSafe m_NMEAQueue = new InternalNMEAQueue_ThreadSafe();

        /// <summary>
        /// Null until the first position event arrives. InternalPosition tolerates a null source.
        /// </summary>
        private GNSSLocation m_LastKnownPosition;

        public bool Connected { get; private set; }

        public bool Connect()
        {
            try
            {
                var locator = GNSSLocatorSingleton.GetSingleton();
                locator.DesiredAccuracy = 1;

                locator.PositionChanged += Locator_PositionChanged;
                locator.NMEAChanged += Locator_NMEAChanged;

                // Not awaited, so Connected becomes true as soon as this start call returns.
                locator.StartListeningAsync(new TimeSpan(0,0,1), 1);

                Connected = true;
                // Queues the last known position at once, so a reader has an entry right after
                // connecting. Before any fix, this entry wraps null and reads as zeros.
                m_PosQueue.Enqueue(new InternalPosition(m_LastKnownPosition));
                return true;

            }
            catch
            {
            }

            return false;

        }

        public void Disconnect()
        {
            try
            {
                var locator = GNSSLocatorSingleton.GetSingleton();
                locator.PositionChanged -= Locator_PositionChanged;
                locator.NMEAChanged -= Locator_NMEAChanged;
                locator.StopListeningAsync();
            }
            catch
            {
            }

            // Set even when unsubscribing or stopping throws.
            Connected = false;
        }

        private void Locator_PositionChanged(object sender, GNSSLocationEventArgs e)
        {
            m_LastKnownPosition = e.Position;
            // Runs on whichever thread raises the event, which is why the queues take locks.
            m_PosQueue.Enqueue(new InternalPosition(m_LastKnownPosition));
        }

        private void Locator_NMEAChanged(object sender, NMEMessageEventArgs e)
        {
            m_NMEAQueue.Enqueue(e.NMEA);
        }

        public InternalPosition ReceivePosition()
        {
            // Returns null when no position is queued.
            return m_PosQueue.Dequeue();
        }

        public InternalPosition LastPosition
        {
            get
            {
                // Builds a new wrapper on each call, around the same GNSSLocation object.
                return new InternalPosition(m_LastKnownPosition);
            }
        }

        public Boolean NMEAActive
        {
            get
            {
                // True once any sentence has ever been queued, even if every sentence has since
                // been consumed.
                return m_NMEAQueue.QueueActive;
            }
        }

        public String GetNMEA()
        {
            if(m_NMEAQueue.Empty)
            {
                return String.Empty;
            }

            var retVal = new StringBuilder();
            // Sentences are joined without separators, in arrival order. Sentences enqueued by the
            // event while the loop drains are included.
            while(!m_NMEAQueue.Empty)
            {
                String current = m_NMEAQueue.Dequeue();
                retVal.Append(current);
            }

            return retVal.ToString();

        }



    }
}
