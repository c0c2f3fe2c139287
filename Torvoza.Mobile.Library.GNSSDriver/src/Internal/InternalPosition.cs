/*
 * A null-tolerant wrapper over a GNSSLocation. Each getter returns the source's value, or 0,
 * default(DateTimeOffset) or null when there is no source, so callers do not have to check for a
 * missing fix.
 */
using System;
using System.Collections.Generic;
using Torvoza.Mobile.Library.InternalGNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.Internal
{
    internal class InternalPosition
    {

        /// <summary>
        /// May be null. It is readonly, so a wrapper never switches to another source.
        /// </summary>
        private readonly GNSSLocation m_PosSource;

        /// <summary>
        /// Every getter repeats the same null check. A fallback 0 cannot be told apart from a real
        /// reading of zero.
        /// </summary>
        public Double Accuracy
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.Accuracy;
            }

        }

        public Double Altitude
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.Altitude;
            }
        }

        public Double AltitudeAccuracy
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.AltitudeAccuracy;
            }
        }

        public Double Heading
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.Heading;
            }
        }


        public Double Latitude
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.Latitude;
            }
        }

        public Double Longitude
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.Longitude;
            }
        }


        public Double Speed
        {
            get
            {
                if (m_PosSource == null)
                {
                    return 0;
                }

                return m_PosSource.Speed;
            }
        }


        public DateTimeOffset Timestamp
        {
            get
            {
                if (m_PosSource == null)
                {
                    // default(DateTimeOffset) is DateTimeOffset.MinValue with a zero offset.
                    return default(DateTimeOffset);
                }

                return m_PosSource.Timestamp;
            }

            // Writes through to the source object, so other wrappers around the same GNSSLocation
            // see the new timestamp. With no source, the value is dropped.
            set
            {
                if (m_PosSource != null)
                {
                    m_PosSource.Timestamp = value;
                }
            }
        }

        public Dictionary<String, String> Extras
        {
            get
            {
                if (m_PosSource == null)
                {
                    return null;
                }

                return m_PosSource.Extras;
            }
        }


        public InternalPosition(GNSSLocation source)
        {
            m_PosSource = source;
        }

    }
}
