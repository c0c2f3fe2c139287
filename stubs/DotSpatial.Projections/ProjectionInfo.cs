// Stand-in for DotSpatial.Projections.ProjectionInfo: a coordinate system read from ESRI WKT or a Proj4 string, held as a ProjNET coordinate system.
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        readonly object m_TransformLock = new object();
        CoordinateSystem m_CoordinateSystem;
        MathTransform m_ToGeographic;
        MathTransform m_FromGeographic;
        double? m_HotineCentreLongitude;

        // ProjNET's Hotine oblique mercator is kilometres off within about 1e-5° of the centre longitude (seen with azimuth 90°, Switzerland):
        // there the forward projection is interpolated between points just outside
        const double cdHotineCentreGap = 2e-5;

        public ProjectionInfo()
        {
            Unit = new LinearUnit();
        }

        /// <summary>The name of the coordinate system (PROJCS or GEOGCS name).</summary>
        public string Name { get; set; }

        /// <summary>True for a geographic (lat/lon) system.</summary>
        public bool IsLatLon { get; private set; }

        /// <summary>True when the definition was read and can be projected with.</summary>
        public bool IsValid { get; private set; }

        public LinearUnit Unit { get; set; }

        internal DatumInfo Datum { get; private set; }

        /// <summary>Longitude of the prime meridian east of Greenwich, in degrees.</summary>
        internal double PrimeMeridianDegrees { get; private set; }

        /// <summary>
        /// Reads an ESRI (or OGC) WKT string. The ESRI projection and parameter names ProjNET does not know are renamed first.
        /// </summary>
        public static ProjectionInfo FromEsriString(string esriString)
        {
            if (string.IsNullOrWhiteSpace(esriString))
                throw new ArgumentNullException(nameof(esriString));

            string wkt = EsriWktNormaliser.Normalise(esriString.Trim());
            CoordinateSystem cs = new CoordinateSystemFactory().CreateFromWkt(wkt);

            ProjectionInfo info = new ProjectionInfo();
            info.SetCoordinateSystem(cs);
            return info;
        }

        /// <summary>
        /// Reads a Proj4 string (the projections, ellipsoids, datums and units ProjNET can handle).
        /// </summary>
        public static ProjectionInfo FromProj4String(string proj4String)
        {
            if (string.IsNullOrWhiteSpace(proj4String))
                throw new ArgumentNullException(nameof(proj4String));

            return FromEsriString(Proj4Reader.ToWkt(proj4String));
        }

        void SetCoordinateSystem(CoordinateSystem cs)
        {
            m_CoordinateSystem = cs;
            Name = cs.Name;

            GeographicCoordinateSystem gcs;
            if (cs is ProjectedCoordinateSystem pcs)
            {
                gcs = pcs.GeographicCoordinateSystem;
                IsLatLon = false;
                Unit = new LinearUnit(pcs.LinearUnit.Name, pcs.LinearUnit.MetersPerUnit);
            }
            else if (cs is GeographicCoordinateSystem geographic)
            {
                gcs = geographic;
                IsLatLon = true;
                Unit = new LinearUnit();
            }
            else
            {
                throw new NotSupportedException("Only geographic and projected coordinate systems are supported");
            }

            Datum = DatumInfo.From(gcs.HorizontalDatum);
            PrimeMeridianDegrees = gcs.PrimeMeridian.Longitude * gcs.PrimeMeridian.AngularUnit.RadiansPerUnit * 180.0 / Math.PI;

            try
            {
                if (!IsLatLon)
                {
                    // Between a projected system and its own geographic system: the projection alone, no datum step
                    CoordinateTransformationFactory factory = new CoordinateTransformationFactory();
                    m_ToGeographic = factory.CreateFromCoordinateSystems(cs, gcs).MathTransform;
                    m_FromGeographic = factory.CreateFromCoordinateSystems(gcs, cs).MathTransform;

                    ProjNet.CoordinateSystems.Projection projection = (ProjNet.CoordinateSystems.Projection)((ProjectedCoordinateSystem)cs).Projection;
                    if (projection.ClassName.StartsWith("Hotine_Oblique_Mercator", StringComparison.OrdinalIgnoreCase))
                        m_HotineCentreLongitude = projection.GetParameter("longitude_of_center")?.Value;
                }
                IsValid = true;
            }
            catch
            {
                // Projection or parameters ProjNET cannot handle
                IsValid = false;
            }
        }

        /// <summary>Native x/y of this system to longitude/latitude in degrees east of Greenwich.</summary>
        internal void ToGeographic(ref double x, ref double y)
        {
            if (!IsLatLon)
            {
                (double lon, double lat, double _) = TransformWith(m_ToGeographic, x, y);
                x = lon;
                y = lat;
            }
            x += PrimeMeridianDegrees;
        }

        /// <summary>Longitude/latitude in degrees east of Greenwich to native x/y of this system.</summary>
        internal void FromGeographic(ref double x, ref double y)
        {
            x -= PrimeMeridianDegrees;
            if (!IsLatLon)
            {
                double px, py;
                if (m_HotineCentreLongitude.HasValue && Math.Abs(x - m_HotineCentreLongitude.Value) < cdHotineCentreGap)
                {
                    double west = m_HotineCentreLongitude.Value - cdHotineCentreGap;
                    double east = m_HotineCentreLongitude.Value + cdHotineCentreGap;
                    (double wx, double wy, double _) = TransformWith(m_FromGeographic, west, y);
                    (double ex, double ey, double _) = TransformWith(m_FromGeographic, east, y);
                    double ratio = (x - west) / (east - west);
                    px = wx + (ex - wx) * ratio;
                    py = wy + (ey - wy) * ratio;
                }
                else
                {
                    (px, py, _) = TransformWith(m_FromGeographic, x, y);
                }
                x = px;
                y = py;
            }
        }

        (double, double, double) TransformWith(MathTransform transform, double x, double y)
        {
            if (transform == null)
                throw new InvalidOperationException("The projection " + Name + " is not valid");

            lock (m_TransformLock)
            {
                return transform.Transform(x, y, 0.0);
            }
        }

        public override string ToString()
        {
            return m_CoordinateSystem?.WKT ?? string.Empty;
        }
    }
}
