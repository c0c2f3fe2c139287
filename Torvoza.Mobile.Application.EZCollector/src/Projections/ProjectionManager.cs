using System;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Library.Projection;

namespace Torvoza.Mobile.Application.EZCollector.Projections
{
    /// <summary>
    /// Holds the mapping system of the current project and converts positions between ITRF2000 and it.
    /// Falls back to WGS84 when the project has no mapping or its WKT can't be used.
    /// </summary>
    class ProjectionManager
    {
        static ProjectionManager m_Singleton;
        /// <summary>
        /// The lazy creation runs under this lock, so two first calls get the same instance. Every
        /// call takes the lock.
        /// </summary>
        static readonly object m_SingletonLock = new object();

        /// <summary>
        /// The constructor sets this, so the properties below read it without a null check.
        /// </summary>
        ProjectionConverter m_Converter;

        public static ProjectionManager Singleton()
        {
            lock (m_SingletonLock)
            {
                if (m_Singleton == null)
                {
                    m_Singleton = new ProjectionManager();
                }
                return m_Singleton;
            }
        }

        private ProjectionManager()
        {
            // The manager starts on WGS84 until a project sets its mapping.
            SetCurrentProjection(null);
        }

        /// <summary>
        /// Name of the current mapping system.
        /// </summary>
        public string CurrentMappingName
        {
            get { return m_Converter.Name; }
        }

        /// <summary>
        /// Meters per unit of the current mapping (1.0 = meters, 0.3048 = international foot, 0.304800609601 = US survey foot).
        /// </summary>
        public double CurrentMappingUnits
        {
            get { return m_Converter.MappingUnitFactor; }
        }

        /// <summary>
        /// True when the current mapping is geographic (Lat/Lon).
        /// </summary>
        public bool CurrentMappingIsGeo
        {
            get { return m_Converter.IsUserLatLon; }
        }

        /// <summary>
        /// Init the projection engine with the mapping of a project. Null or an unusable WKT gives WGS84.
        /// </summary>
        public void SetCurrentProjection(ReferenceSystemDefinition referenceSystem)
        {
            ProjectionConverter converter = null;

            // A blank WKT counts as no mapping.
            if (referenceSystem != null && !string.IsNullOrWhiteSpace(referenceSystem.WKT))
            {
                try
                {
                    // Any failure to build from the project WKT silently falls back to WGS84. The
                    // previous mapping is replaced, not kept.
                    converter = ProjectionHelper.Get_WKT_Converter(referenceSystem.WKT);
                }
                catch (Exception)
                {
                    converter = null;
                }
            }

            if (converter == null)
            {
                // This call is outside the try. If WGS84 itself fails, the exception reaches the
                // caller before the assignment, and the previous converter stays in use.
                converter = ProjectionHelper.Get_WKT_Converter(ReferenceSystemDefinition.WGS84.WKT);
            }

            // The converter is assigned only once it is built, so readers never see a null or
            // partly set mapping from this method.
            m_Converter = converter;
        }

        /// <summary>
        /// Converts an ITRF2000 position to the current mapping. X/Y are returned in meters whatever the mapping unit.
        /// Returns null when the conversion fails, throws when the position is out of range.
        /// </summary>
        public MappingSystemCoordinate ITRF2000ToCurrentMapping(double latDegrees, double lonDegrees, double ellHeightMeters)
        {
            MappingSystemCoordinate input = new MappingSystemCoordinate
            {
                MappingSystem = MappingSystemType.ITRF2000,
                IsLatLon = true,
                HasHeight = true,
                Latitude = latDegrees,
                Longitude = lonDegrees,
                EllipsHeight = ellHeightMeters,
            };

            return m_Converter.ComputeMapping(input, MappingSystemType.User);
        }

        /// <summary>
        /// Converts a coordinate of the current mapping (X/Y in meters) back to ITRF2000.
        /// Returns null when the conversion fails, throws when the coordinate is out of range.
        /// </summary>
        public MappingSystemCoordinate CurrentMappingToITRF2000(MappingSystemCoordinate mappingCoordinate)
        {
            // The source system is forced to User whatever the caller's coordinate says.
            MappingSystemCoordinate input = new MappingSystemCoordinate(mappingCoordinate)
            {
                MappingSystem = MappingSystemType.User,
            };

            return m_Converter.ComputeMapping(input, MappingSystemType.ITRF2000);
        }
    }
}
