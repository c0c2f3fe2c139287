// Stand-in for DotSpatial.Projections' datum transform: the geocentric shift between two datums given by their ellipsoid and TOWGS84 parameters, as DotSpatial (after Proj4) does it.
using System;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    /// <summary>
    /// Moves positions between two horizontal datums by way of earth-centred X/Y/Z coordinates.
    /// From reads a ProjNet datum's ellipsoid, scaled to metres, and its TOWGS84 parameters, and
    /// sorts the datum into a DatumKind by which of the seven values are non-zero. Shift stops
    /// early when either side is null, either is Unknown, or SameAs finds them equal. Otherwise it
    /// converts lon/lat/height to X/Y/Z on the source ellipsoid, applies the source's shift to
    /// WGS84, and undoes the destination's shift. It then converts back on the destination
    /// ellipsoid, solving the latitude in at most 30 steps.
    /// </summary>
    internal enum DatumKind
    {
        Unknown,     // no TOWGS84 and not a WGS84-like ellipsoid: points pass unchanged
        WGS84,
        ThreeParam,
        SevenParam,
    }

    internal class DatumInfo
    {
        const double cdWGS84EccentricitySquared = 0.006694379990;
        const double cdEccentricityTolerance = 0.000000000050;
        const double cdArcSecondToRadian = Math.PI / 180.0 / 3600.0;

        DatumKind m_Kind;
        double m_SemiMajorAxis;
        double m_EccentricitySquared;
        double[] m_ToWGS84 = new double[7];

        internal static DatumInfo From(HorizontalDatum datum)
        {
            DatumInfo info = new DatumInfo();

            Ellipsoid ellipsoid = datum.Ellipsoid;
            double metersPerUnit = ellipsoid.AxisUnit != null ? ellipsoid.AxisUnit.MetersPerUnit : 1.0;
            info.m_SemiMajorAxis = ellipsoid.SemiMajorAxis * metersPerUnit;
            if (ellipsoid.InverseFlattening > 0 && !double.IsInfinity(ellipsoid.InverseFlattening))
            {
                double f = 1.0 / ellipsoid.InverseFlattening;
                info.m_EccentricitySquared = 2 * f - f * f;
            }
            else
            {
                double b = ellipsoid.SemiMinorAxis * metersPerUnit;
                info.m_EccentricitySquared = 1.0 - (b * b) / (info.m_SemiMajorAxis * info.m_SemiMajorAxis);
            }

            bool isWGS84Ellipsoid = Math.Abs(info.m_SemiMajorAxis - 6378137.0) < 1e-6
                                    && Math.Abs(info.m_EccentricitySquared - cdWGS84EccentricitySquared) < cdEccentricityTolerance;

            Wgs84ConversionInfo toWGS84 = datum.Wgs84Parameters;
            if (toWGS84 == null)
            {
                info.m_Kind = isWGS84Ellipsoid ? DatumKind.WGS84 : DatumKind.Unknown;
                return info;
            }

            info.m_ToWGS84 = new double[] { toWGS84.Dx, toWGS84.Dy, toWGS84.Dz, toWGS84.Ex, toWGS84.Ey, toWGS84.Ez, toWGS84.Ppm };
            bool hasRotationOrScale = toWGS84.Ex != 0 || toWGS84.Ey != 0 || toWGS84.Ez != 0 || toWGS84.Ppm != 0;
            bool hasTranslation = toWGS84.Dx != 0 || toWGS84.Dy != 0 || toWGS84.Dz != 0;

            if (hasRotationOrScale)
                info.m_Kind = DatumKind.SevenParam;
            else if (hasTranslation || !isWGS84Ellipsoid)
                info.m_Kind = DatumKind.ThreeParam;
            else
                info.m_Kind = DatumKind.WGS84;
            return info;
        }

        bool SameAs(DatumInfo other)
        {
            if (m_Kind != other.m_Kind)
                return false;
            if (Math.Abs(m_SemiMajorAxis - other.m_SemiMajorAxis) > 1e-6)
                return false;
            if (Math.Abs(m_EccentricitySquared - other.m_EccentricitySquared) > cdEccentricityTolerance)
                return false;
            for (int i = 0; i < 7; i++)
            {
                if (m_ToWGS84[i] != other.m_ToWGS84[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Moves lon/lat (degrees east of Greenwich) and ellipsoid height from the source datum to the destination datum.
        /// Nothing moves when the datums are the same, or when either is unknown.
        /// </summary>
        internal static void Shift(DatumInfo source, DatumInfo dest, ref double lon, ref double lat, ref double h)
        {
            if (source == null || dest == null)
                return;
            if (source.m_Kind == DatumKind.Unknown || dest.m_Kind == DatumKind.Unknown)
                return;
            if (source.SameAs(dest))
                return;

            source.GeodeticToGeocentric(lon, lat, h, out double x, out double y, out double z);
            source.GeocentricToWGS84(ref x, ref y, ref z);
            dest.GeocentricFromWGS84(ref x, ref y, ref z);
            dest.GeocentricToGeodetic(x, y, z, out lon, out lat, out h);
        }

        void GeodeticToGeocentric(double lonDeg, double latDeg, double h, out double x, out double y, out double z)
        {
            double lat = latDeg * Math.PI / 180.0;
            double lon = lonDeg * Math.PI / 180.0;
            double sinLat = Math.Sin(lat);
            double n = m_SemiMajorAxis / Math.Sqrt(1.0 - m_EccentricitySquared * sinLat * sinLat);

            x = (n + h) * Math.Cos(lat) * Math.Cos(lon);
            y = (n + h) * Math.Cos(lat) * Math.Sin(lon);
            z = (n * (1.0 - m_EccentricitySquared) + h) * sinLat;
        }

        void GeocentricToGeodetic(double x, double y, double z, out double lonDeg, out double latDeg, out double h)
        {
            double p = Math.Sqrt(x * x + y * y);
            double lon = Math.Atan2(y, x);
            double lat;

            if (p < 1e-9)
            {
                // On the polar axis
                lat = z >= 0 ? Math.PI / 2.0 : -Math.PI / 2.0;
            }
            else
            {
                lat = Math.Atan2(z, p * (1.0 - m_EccentricitySquared));
                for (int i = 0; i < 30; i++)
                {
                    double sinLat = Math.Sin(lat);
                    double n = m_SemiMajorAxis / Math.Sqrt(1.0 - m_EccentricitySquared * sinLat * sinLat);
                    double hIter = p * Math.Cos(lat) + z * sinLat - m_SemiMajorAxis * Math.Sqrt(1.0 - m_EccentricitySquared * sinLat * sinLat);
                    double next = Math.Atan2(z, p * (1.0 - m_EccentricitySquared * n / (n + hIter)));
                    bool done = Math.Abs(next - lat) < 1e-14;
                    lat = next;
                    if (done)
                        break;
                }
            }

            double sinFinal = Math.Sin(lat);
            h = p * Math.Cos(lat) + z * sinFinal - m_SemiMajorAxis * Math.Sqrt(1.0 - m_EccentricitySquared * sinFinal * sinFinal);
            latDeg = lat * 180.0 / Math.PI;
            lonDeg = lon * 180.0 / Math.PI;
        }

        // Position vector convention (TOWGS84 of WKT and Proj4); rotations in arc-seconds, scale in ppm
        void GeocentricToWGS84(ref double x, ref double y, ref double z)
        {
            if (m_Kind == DatumKind.ThreeParam)
            {
                x += m_ToWGS84[0];
                y += m_ToWGS84[1];
                z += m_ToWGS84[2];
            }
            else if (m_Kind == DatumKind.SevenParam)
            {
                double rx = m_ToWGS84[3] * cdArcSecondToRadian;
                double ry = m_ToWGS84[4] * cdArcSecondToRadian;
                double rz = m_ToWGS84[5] * cdArcSecondToRadian;
                double m = 1.0 + m_ToWGS84[6] * 1e-6;

                double xOut = m * (x - rz * y + ry * z) + m_ToWGS84[0];
                double yOut = m * (rz * x + y - rx * z) + m_ToWGS84[1];
                double zOut = m * (-ry * x + rx * y + z) + m_ToWGS84[2];
                x = xOut;
                y = yOut;
                z = zOut;
            }
        }

        void GeocentricFromWGS84(ref double x, ref double y, ref double z)
        {
            if (m_Kind == DatumKind.ThreeParam)
            {
                x -= m_ToWGS84[0];
                y -= m_ToWGS84[1];
                z -= m_ToWGS84[2];
            }
            else if (m_Kind == DatumKind.SevenParam)
            {
                double rx = m_ToWGS84[3] * cdArcSecondToRadian;
                double ry = m_ToWGS84[4] * cdArcSecondToRadian;
                double rz = m_ToWGS84[5] * cdArcSecondToRadian;
                double m = 1.0 + m_ToWGS84[6] * 1e-6;

                double xUnscaled = (x - m_ToWGS84[0]) / m;
                double yUnscaled = (y - m_ToWGS84[1]) / m;
                double zUnscaled = (z - m_ToWGS84[2]) / m;

                x = xUnscaled + rz * yUnscaled - ry * zUnscaled;
                y = -rz * xUnscaled + yUnscaled + rx * zUnscaled;
                z = ry * xUnscaled - rx * yUnscaled + zUnscaled;
            }
        }
    }
}
