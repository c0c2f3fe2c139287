/*
 * Inactivity timer: Start arms it and records the current time, Activity refreshes that time, and
 * TimedOut reports whether more than TimeoutSeconds have passed since then while armed. One lock
 * guards all changes, so the timer can be refreshed from driver callbacks and polled from a
 * background loop.
 */
using System;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    class TimeoutHelper
    {
        private readonly object m_MTLock = new object();


        private DateTime m_LastActivity;
        private bool m_boActive;

        public ushort TimeoutSeconds { get; set; }



        public bool Active
        {
            get
            {
                return m_boActive;
            }
        }

        public void Start()
        {
            lock( m_MTLock )
            {
                m_LastActivity = DateTime.Now;
                m_boActive = true;
            }//end lock
        }

        public void Stop()
        {
            lock( m_MTLock )
                m_boActive = false;
        }



        /// <summary>
        /// A stopped timer never times out. The comparison is strictly greater than: with 25
        /// seconds set, exactly 25.0 seconds elapsed does not yet count as a timeout.
        /// </summary>
        public bool TimedOut()
        {
            lock( m_MTLock )
            {
                if( m_boActive == false )
                    return false;

                DateTime now = DateTime.Now;
                TimeSpan timeout = now - m_LastActivity;
                if( timeout.TotalSeconds > TimeoutSeconds )
                    return true;
                return false;
            }//end lock
        }

        public void Activity()
        {
            lock( m_MTLock )
                m_LastActivity = DateTime.Now;
        }
    }
}
