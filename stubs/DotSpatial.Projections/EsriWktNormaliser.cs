// Stand-in for DotSpatial.Projections' ESRI WKT reading: renames the ESRI projections and parameters ProjNET does not know to the ones it does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    /// <summary>
    /// Rewrites a projected WKT string so that ProjNET can read it, and returns geographic WKT (no
    /// PROJECTION) unchanged. Normalise maps the projection name through the alias table and reads
    /// each PARAMETER with its position in the text, because Rebuild uses those positions to
    /// replace the projection name and the span from the first to the last original parameter. It
    /// applies the later edit first so the earlier position still holds. Hotine variants become
    /// Hotine_Oblique_Mercator_Azimuth_Center with a rectified_grid_angle taken from
    /// XY_Plane_Rotation or Azimuth. The natural-origin Hotine variants then have their false
    /// easting and northing shifted by u of the centre, which is computed from the spheroid and
    /// converted to the linear unit that ProjNET reads from the rebuilt text. A Lambert conic with
    /// a scale factor and no second parallel becomes the 2SP form, with two standard parallels
    /// found by bisection where the scale is 1. When either numeric step fails, the text from
    /// before that step is returned.
    /// </summary>
    internal static class EsriWktNormaliser
    {
        static readonly Regex m_ProjectionRegex = new Regex("PROJECTION\\[\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        static readonly Regex m_ParameterRegex = new Regex("PARAMETER\\[\\s*\"([^\"]*)\"\\s*,\\s*([^\\],]+)\\]", RegexOptions.IgnoreCase);
        static readonly Regex m_SpheroidRegex = new Regex("SPHEROID\\[\\s*\"[^\"]*\"\\s*,\\s*([^,\\]]+)\\s*,\\s*([^,\\]]+)", RegexOptions.IgnoreCase);

        // ESRI projection name -> name in ProjNET's registry
        static readonly Dictionary<string, string> m_ProjectionAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gauss_Kruger", "Transverse_Mercator" },
            { "Transverse_Mercator_Complex", "Transverse_Mercator" },
            { "Double_Stereographic", "Oblique_Stereographic" },
            { "Mercator_Auxiliary_Sphere", "Pseudo-Mercator" },
            { "Cassini", "Cassini_Soldner" },
            { "Hotine_Oblique_Mercator_Azimuth_Natural_Origin", "Hotine_Oblique_Mercator" },
            { "Rectified_Skew_Orthomorphic_Natural_Origin", "Hotine_Oblique_Mercator" },
            { "Hotine_Oblique_Mercator_Azimuth_Center", "Hotine_Oblique_Mercator_Azimuth_Center" },
            { "Rectified_Skew_Orthomorphic_Center", "Hotine_Oblique_Mercator_Azimuth_Center" },
            { "Lambert_Conformal_Conic_1SP", "Lambert_Conformal_Conic" },
        };

        class WktParameter
        {
            internal string Name;
            internal string Value;
            internal int Index;
            internal int Length;

            internal double Number
            {
                get { return double.Parse(Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); }
            }
        }

        internal static string Normalise(string wkt)
        {
            Match projection = m_ProjectionRegex.Match(wkt);
            if (!projection.Success)
                return wkt; // Geographic system: nothing to rename

            string name = projection.Groups[1].Value;
            if (m_ProjectionAliases.TryGetValue(name, out string alias))
                name = alias;

            List<WktParameter> parameters = ReadParameters(wkt);

            if (name.StartsWith("Hotine_Oblique_Mercator", StringComparison.OrdinalIgnoreCase))
            {
                // ProjNET wants the angle from the rectified grid to the skew grid; ESRI gives it as XY_Plane_Rotation or not at all (then it is the azimuth)
                WktParameter rotation = Find(parameters, "XY_Plane_Rotation") ?? Find(parameters, "rectified_grid_angle");
                WktParameter azimuth = Find(parameters, "Azimuth");
                if (rotation != null)
                    rotation.Name = "rectified_grid_angle";
                else if (azimuth != null)
                    parameters.Add(new WktParameter { Name = "rectified_grid_angle", Value = azimuth.Value });

                // ProjNET computes both names as variant B (false origin at the projection centre)
                bool naturalOrigin = !name.Equals("Hotine_Oblique_Mercator_Azimuth_Center", StringComparison.OrdinalIgnoreCase);
                name = "Hotine_Oblique_Mercator_Azimuth_Center";
                return HotineCentredOnFalseOrigin(Rebuild(wkt, projection, name, parameters), naturalOrigin);
            }
            else if (name.Equals("Lambert_Conformal_Conic", StringComparison.OrdinalIgnoreCase)
                     && Find(parameters, "Standard_Parallel_2") == null && Find(parameters, "Scale_Factor") != null)
            {
                // ESRI writes the one standard parallel variant under the two parallel name: ProjNET only has the second
                if (!ToTwoStandardParallels(wkt, parameters))
                    return wkt;
                name = "Lambert_Conformal_Conic_2SP";
            }

            return Rebuild(wkt, projection, name, parameters);
        }

        /// <summary>
        /// Gives a Hotine oblique mercator (already renamed to ProjNET's variant B) its false origin at the projection centre:
        /// variant A (natural origin) moves it by u of the centre.
        /// </summary>
        static string HotineCentredOnFalseOrigin(string wkt, bool naturalOrigin)
        {
            if (!naturalOrigin)
                return wkt;

            try
            {
                List<WktParameter> parameters = ReadParameters(wkt);
                double gammaC = Find(parameters, "rectified_grid_angle").Number * Math.PI / 180.0;

                // u of the centre, in the unit of the projection
                double metersPerUnit = ((ProjectedCoordinateSystem)new CoordinateSystemFactory().CreateFromWkt(wkt)).LinearUnit.MetersPerUnit;
                double uC = HotineCentreU(wkt, parameters) / metersPerUnit;
                double eastC = Find(parameters, "False_Easting").Number + uC * Math.Sin(gammaC);
                double northC = Find(parameters, "False_Northing").Number + uC * Math.Cos(gammaC);
                if (double.IsNaN(eastC) || double.IsNaN(northC))
                    return wkt;

                return Rebuild(wkt, m_ProjectionRegex.Match(wkt), "Hotine_Oblique_Mercator_Azimuth_Center", WithFalseOrigin(parameters, eastC, northC));
            }
            catch
            {
                return wkt;
            }
        }

        static List<WktParameter> WithFalseOrigin(List<WktParameter> parameters, double east, double north)
        {
            List<WktParameter> result = new List<WktParameter>();
            foreach (WktParameter parameter in parameters)
            {
                WktParameter copy = new WktParameter { Name = parameter.Name, Value = parameter.Value, Index = parameter.Index, Length = parameter.Length };
                if (copy.Name.Equals("False_Easting", StringComparison.OrdinalIgnoreCase))
                    copy.Value = east.ToString("R", CultureInfo.InvariantCulture);
                else if (copy.Name.Equals("False_Northing", StringComparison.OrdinalIgnoreCase))
                    copy.Value = north.ToString("R", CultureInfo.InvariantCulture);
                result.Add(copy);
            }
            return result;
        }

        // u of the projection centre from the natural origin, in metres (EPSG guidance note 7-2, Hotine oblique mercator)
        static double HotineCentreU(string wkt, List<WktParameter> parameters)
        {
            Match spheroid = m_SpheroidRegex.Match(wkt);
            double a = double.Parse(spheroid.Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            double inverseFlattening = double.Parse(spheroid.Groups[2].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            double f = inverseFlattening == 0 ? 0 : 1.0 / inverseFlattening;
            double e2 = 2 * f - f * f;
            double e = Math.Sqrt(e2);

            double latC = Find(parameters, "Latitude_Of_Center").Number * Math.PI / 180.0;
            double lonC = Find(parameters, "Longitude_Of_Center").Number * Math.PI / 180.0;
            double alphaC = Find(parameters, "Azimuth").Number * Math.PI / 180.0;
            double kC = (Find(parameters, "Scale_Factor") ?? new WktParameter { Value = "1" }).Number;

            double sinLat = Math.Sin(latC);
            double cosLat = Math.Cos(latC);
            double b = Math.Sqrt(1 + e2 * Math.Pow(cosLat, 4) / (1 - e2));
            double aHom = a * b * kC * Math.Sqrt(1 - e2) / (1 - e2 * sinLat * sinLat);
            double d = Math.Max(1.0, b * Math.Sqrt(1 - e2) / (cosLat * Math.Sqrt(1 - e2 * sinLat * sinLat)));
            double sign = latC < 0 ? -1.0 : 1.0;
            double fHom = d + Math.Sqrt(d * d - 1) * sign;
            double g = (fHom - 1 / fHom) / 2;
            double gamma0 = Math.Asin(Math.Sin(alphaC) / d);
            double lon0 = lonC - Math.Asin(g * Math.Tan(gamma0)) / b;

            double uC;
            if (Math.Abs(Math.Cos(alphaC)) < 1e-12)
                uC = aHom * (lonC - lon0);
            else
                uC = (aHom / b) * Math.Atan(Math.Sqrt(d * d - 1) / Math.Cos(alphaC)) * sign;

            return uC;
        }

        static List<WktParameter> ReadParameters(string wkt)
        {
            List<WktParameter> parameters = new List<WktParameter>();
            foreach (Match match in m_ParameterRegex.Matches(wkt))
            {
                parameters.Add(new WktParameter
                {
                    Name = match.Groups[1].Value,
                    Value = match.Groups[2].Value,
                    Index = match.Index,
                    Length = match.Length,
                });
            }
            return parameters;
        }

        static WktParameter Find(List<WktParameter> parameters, string name)
        {
            return parameters.Find(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        static string Rebuild(string wkt, Match projection, string name, List<WktParameter> parameters)
        {
            List<WktParameter> existing = parameters.FindAll(p => p.Length > 0);

            StringBuilder list = new StringBuilder();
            foreach (WktParameter parameter in parameters)
            {
                if (list.Length > 0)
                    list.Append(',');
                list.Append("PARAMETER[\"").Append(parameter.Name).Append("\",").Append(parameter.Value.Trim()).Append(']');
            }

            // The two edits, the later one first so that the earlier index still holds
            Group projectionName = projection.Groups[1];
            List<(int Index, int Length, string Text)> edits = new List<(int, int, string)>();
            edits.Add((projectionName.Index, projectionName.Length, name));
            if (existing.Count > 0)
            {
                // Replace the whole run of parameters (they follow one another in a PROJCS)
                int start = existing[0].Index;
                WktParameter last = existing[existing.Count - 1];
                edits.Add((start, last.Index + last.Length - start, list.ToString()));
            }
            edits.Sort((a, b) => b.Index.CompareTo(a.Index));

            StringBuilder result = new StringBuilder(wkt);
            foreach ((int index, int length, string text) in edits)
            {
                result.Remove(index, length);
                result.Insert(index, text);
            }
            return result.ToString();
        }

        /// <summary>
        /// Rewrites a Lambert conformal conic with one standard parallel and a scale factor as the same projection
        /// with the two parallels where the scale is 1.
        /// </summary>
        static bool ToTwoStandardParallels(string wkt, List<WktParameter> parameters)
        {
            try
            {
                Match spheroid = m_SpheroidRegex.Match(wkt);
                if (!spheroid.Success)
                    return false;
                double inverseFlattening = double.Parse(spheroid.Groups[2].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                double f = inverseFlattening == 0 ? 0 : 1.0 / inverseFlattening;
                double e = Math.Sqrt(2 * f - f * f);

                WktParameter origin = Find(parameters, "Latitude_Of_Origin") ?? Find(parameters, "Standard_Parallel_1");
                WktParameter scale = Find(parameters, "Scale_Factor");
                double lat0 = origin.Number * Math.PI / 180.0;
                double k0 = scale.Number;
                if (k0 > 1.0 || Math.Abs(lat0) < 1e-9)
                    return false;

                double lat1 = lat0;
                double lat2 = lat0;
                if (k0 < 1.0)
                {
                    lat1 = UnitScaleLatitude(lat0, k0, e, -1);
                    lat2 = UnitScaleLatitude(lat0, k0, e, +1);
                    if (double.IsNaN(lat1) || double.IsNaN(lat2))
                        return false;
                }

                string Format(double rad) => (rad * 180.0 / Math.PI).ToString("R", CultureInfo.InvariantCulture);

                parameters.Remove(scale);
                WktParameter first = Find(parameters, "Standard_Parallel_1");
                if (first == null)
                    parameters.Add(first = new WktParameter { Name = "Standard_Parallel_1" });
                first.Value = Format(lat1);
                parameters.Add(new WktParameter { Name = "Standard_Parallel_2", Value = Format(lat2) });
                if (Find(parameters, "Latitude_Of_Origin") == null)
                    parameters.Add(new WktParameter { Name = "Latitude_Of_Origin", Value = Format(lat0) });
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Latitude on the given side of lat0 where the scale of the 1SP projection is 1 (bisection)
        static double UnitScaleLatitude(double lat0, double k0, double e, int side)
        {
            double n = Math.Sin(lat0);
            double m0 = M(lat0, e);
            double t0 = T(lat0, e);
            Func<double, double> scale = lat => k0 * (m0 / M(lat, e)) * Math.Pow(T(lat, e) / t0, n);

            double near = lat0;
            double far = Math.Max(-89.0 * Math.PI / 180.0, Math.Min(89.0 * Math.PI / 180.0, lat0 + side * 45.0 * Math.PI / 180.0));
            if (scale(far) < 1.0)
                return double.NaN;

            for (int i = 0; i < 200 && Math.Abs(far - near) > 1e-15; i++)
            {
                double mid = (near + far) / 2.0;
                if (scale(mid) < 1.0)
                    near = mid;
                else
                    far = mid;
            }
            return (near + far) / 2.0;
        }

        static double M(double lat, double e)
        {
            double sin = Math.Sin(lat);
            return Math.Cos(lat) / Math.Sqrt(1 - e * e * sin * sin);
        }

        static double T(double lat, double e)
        {
            double sin = Math.Sin(lat);
            return Math.Tan(Math.PI / 4 - lat / 2) / Math.Pow((1 - e * sin) / (1 + e * sin), e / 2);
        }
    }
}
