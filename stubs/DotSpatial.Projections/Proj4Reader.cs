// Stand-in for DotSpatial.Projections' Proj4 reading: turns a Proj4 string into the WKT ProjNET reads (the common projections, ellipsoids, datums and units).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DotSpatial.Projections
{
    internal static class Proj4Reader
    {
        // Proj4 ellipsoid name -> semi-major axis, inverse flattening
        static readonly Dictionary<string, double[]> m_Ellipsoids = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "WGS84", new[] { 6378137.0, 298.257223563 } },
            { "GRS80", new[] { 6378137.0, 298.257222101 } },
            { "WGS72", new[] { 6378135.0, 298.26 } },
            { "intl", new[] { 6378388.0, 297.0 } },
            { "clrk66", new[] { 6378206.4, 294.978698213898 } },
            { "clrk80", new[] { 6378249.145, 293.4663 } },
            { "clrk80ign", new[] { 6378249.2, 293.4660212936269 } },
            { "bessel", new[] { 6377397.155, 299.1528128 } },
            { "airy", new[] { 6377563.396, 299.3249646 } },
            { "mod_airy", new[] { 6377340.189, 299.3249646 } },
            { "krass", new[] { 6378245.0, 298.3 } },
        };

        // Proj4 datum name -> ellipsoid, TOWGS84 (null: no shift known)
        static readonly Dictionary<string, (string Ellipsoid, string ToWGS84)> m_Datums = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            { "WGS84", ("WGS84", "0,0,0") },
            { "NAD83", ("GRS80", "0,0,0") },
            { "NAD27", ("clrk66", null) },
            { "GGRS87", ("GRS80", "-199.87,74.79,246.62") },
            { "potsdam", ("bessel", "598.1,73.7,418.2,0.202,0.045,-2.455,6.7") },
            { "carthage", ("clrk80ign", "-263.0,6.0,431.0") },
            { "hermannskogel", ("bessel", "577.326,90.129,463.919,5.137,1.474,5.297,2.4232") },
            { "ire65", ("mod_airy", "482.530,-130.596,564.557,-1.042,-0.214,-0.631,8.15") },
            { "nzgd49", ("intl", "59.47,-5.04,187.44,0.47,-0.1,1.024,-4.5993") },
            { "OSGB36", ("airy", "446.448,-125.157,542.060,0.1502,0.2470,0.8421,-20.4894") },
        };

        // Proj4 unit name -> metres per unit
        static readonly Dictionary<string, double> m_Units = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "m", 1.0 },
            { "km", 1000.0 },
            { "ft", 0.3048 },
            { "us-ft", 1200.0 / 3937.0 },
            { "yd", 0.9144 },
            { "us-yd", 3600.0 / 3937.0 },
        };

        internal static string ToWkt(string proj4)
        {
            Dictionary<string, string> p = Parse(proj4);
            if (!p.TryGetValue("proj", out string proj))
                throw new ArgumentException("No +proj in the Proj4 string");

            string geogcs = GeographicWkt(p);
            switch (proj.ToLowerInvariant())
            {
                case "longlat":
                case "latlong":
                case "lonlat":
                case "latlon":
                    return geogcs;
                case "utm":
                    {
                        int zone = int.Parse(p["zone"], CultureInfo.InvariantCulture);
                        bool south = p.ContainsKey("south");
                        return ProjectedWkt(p, geogcs, "Transverse_Mercator", new List<(string, double)>
                        {
                            ("latitude_of_origin", 0.0),
                            ("central_meridian", zone * 6.0 - 183.0),
                            ("scale_factor", 0.9996),
                            ("false_easting", 500000.0),
                            ("false_northing", south ? 10000000.0 : 0.0),
                        });
                    }
                case "tmerc":
                case "etmerc":
                    return ProjectedWkt(p, geogcs, "Transverse_Mercator", Common(p, true));
                case "merc":
                    {
                        List<(string, double)> parameters = Common(p, !p.ContainsKey("lat_ts"));
                        if (p.ContainsKey("lat_ts"))
                            parameters.Add(("standard_parallel_1", Number(p, "lat_ts", 0.0)));
                        return ProjectedWkt(p, geogcs, p.ContainsKey("lat_ts") ? "Mercator_2SP" : "Mercator_1SP", parameters);
                    }
                case "sterea":
                    return ProjectedWkt(p, geogcs, "Oblique_Stereographic", Common(p, true));
                case "cass":
                    return ProjectedWkt(p, geogcs, "Cassini_Soldner", Common(p, false));
                case "poly":
                    return ProjectedWkt(p, geogcs, "Polyconic", Common(p, false));
                case "laea":
                    return ProjectedWkt(p, geogcs, "Lambert_Azimuthal_Equal_Area", Common(p, false));
                case "lcc":
                case "aea":
                    {
                        List<(string, double)> parameters = Common(p, false);
                        double lat1 = Number(p, "lat_1", 0.0);
                        parameters.Add(("standard_parallel_1", lat1));
                        parameters.Add(("standard_parallel_2", Number(p, "lat_2", lat1)));
                        return ProjectedWkt(p, geogcs, proj == "lcc" ? "Lambert_Conformal_Conic_2SP" : "Albers_Conic_Equal_Area", parameters);
                    }
                case "omerc":
                    {
                        double alpha = Number(p, "alpha", 0.0);
                        List<(string, double)> parameters = new List<(string, double)>
                        {
                            ("latitude_of_center", Number(p, "lat_0", 0.0)),
                            ("longitude_of_center", Number(p, "lonc", 0.0)),
                            ("azimuth", alpha),
                            ("rectified_grid_angle", Number(p, "gamma", alpha)),
                            ("scale_factor", Number(p, "k_0", Number(p, "k", 1.0))),
                            ("false_easting", Number(p, "x_0", 0.0)),
                            ("false_northing", Number(p, "y_0", 0.0)),
                        };
                        return ProjectedWkt(p, geogcs, p.ContainsKey("no_uoff") ? "Hotine_Oblique_Mercator" : "Hotine_Oblique_Mercator_Azimuth_Center", parameters);
                    }
                // Any other +proj value throws NotSupportedException in this stub.
                // DotSpatial.Projections reads many more Proj4 projections than the ones listed
                // here.
                default:
                    throw new NotSupportedException("Proj4 projection " + proj + " is not supported");
            }
        }

        static Dictionary<string, string> Parse(string proj4)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string token in proj4.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = token.TrimStart('+');
                int equal = item.IndexOf('=');
                if (equal < 0)
                    result[item] = string.Empty;
                else
                    result[item.Substring(0, equal)] = item.Substring(equal + 1);
            }
            return result;
        }

        static double Number(Dictionary<string, string> p, string key, double defaultValue)
        {
            if (!p.TryGetValue(key, out string value) || string.IsNullOrEmpty(value))
                return defaultValue;
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static List<(string, double)> Common(Dictionary<string, string> p, bool withScale)
        {
            List<(string, double)> parameters = new List<(string, double)>
            {
                ("latitude_of_origin", Number(p, "lat_0", 0.0)),
                ("central_meridian", Number(p, "lon_0", 0.0)),
                ("false_easting", Number(p, "x_0", 0.0)),
                ("false_northing", Number(p, "y_0", 0.0)),
            };
            if (withScale)
                parameters.Add(("scale_factor", Number(p, "k_0", Number(p, "k", 1.0))));
            return parameters;
        }

        static string GeographicWkt(Dictionary<string, string> p)
        {
            string ellipsoidName = "WGS84";
            string toWGS84 = null;

            if (p.TryGetValue("datum", out string datum))
            {
                if (!m_Datums.TryGetValue(datum, out var known))
                    throw new NotSupportedException("Proj4 datum " + datum + " is not supported");
                ellipsoidName = known.Ellipsoid;
                toWGS84 = known.ToWGS84;
                datum = datum.ToUpperInvariant();
            }
            else
            {
                datum = "unknown";
            }
            if (p.TryGetValue("ellps", out string ellps))
                ellipsoidName = ellps;

            double a;
            double inverseFlattening;
            if (p.ContainsKey("a"))
            {
                a = Number(p, "a", 6378137.0);
                if (p.ContainsKey("rf"))
                    inverseFlattening = Number(p, "rf", 0.0);
                else if (p.ContainsKey("b"))
                {
                    double b = Number(p, "b", a);
                    inverseFlattening = a == b ? 0.0 : a / (a - b);
                }
                else
                    inverseFlattening = 0.0;
                ellipsoidName = "custom";
            }
            else
            {
                if (!m_Ellipsoids.TryGetValue(ellipsoidName, out double[] known))
                    throw new NotSupportedException("Proj4 ellipsoid " + ellipsoidName + " is not supported");
                a = known[0];
                inverseFlattening = known[1];
            }

            if (p.TryGetValue("towgs84", out string given))
                toWGS84 = given;

            StringBuilder wkt = new StringBuilder();
            wkt.Append("GEOGCS[\"").Append(datum).Append("\",DATUM[\"").Append(datum).Append("\",SPHEROID[\"").Append(ellipsoidName).Append("\",")
               .Append(Format(a)).Append(',').Append(Format(inverseFlattening)).Append(']');
            if (toWGS84 != null)
            {
                string[] values = toWGS84.Split(',');
                wkt.Append(",TOWGS84[");
                for (int i = 0; i < 7; i++)
                {
                    if (i > 0)
                        wkt.Append(',');
                    wkt.Append(i < values.Length ? Format(double.Parse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture)) : "0");
                }
                wkt.Append(']');
            }
            wkt.Append("],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]");
            return wkt.ToString();
        }

        static string ProjectedWkt(Dictionary<string, string> p, string geogcs, string projection, List<(string Name, double Value)> parameters)
        {
            double metersPerUnit = 1.0;
            string unitName = "metre";
            if (p.TryGetValue("units", out string units))
            {
                if (!m_Units.TryGetValue(units, out metersPerUnit))
                    throw new NotSupportedException("Proj4 unit " + units + " is not supported");
                unitName = units;
            }
            if (p.ContainsKey("to_meter"))
            {
                metersPerUnit = Number(p, "to_meter", 1.0);
                unitName = "unit";
            }

            StringBuilder wkt = new StringBuilder();
            wkt.Append("PROJCS[\"").Append(projection).Append("\",").Append(geogcs).Append(",PROJECTION[\"").Append(projection).Append("\"]");
            foreach ((string name, double value) in parameters)
            {
                // Proj4 gives false easting/northing in metres: WKT wants them in the unit of the projection
                double inUnit = name.StartsWith("false_", StringComparison.Ordinal) ? value / metersPerUnit : value;
                wkt.Append(",PARAMETER[\"").Append(name).Append("\",").Append(Format(inUnit)).Append(']');
            }
            wkt.Append(",UNIT[\"").Append(unitName).Append("\",").Append(Format(metersPerUnit)).Append("]]");
            return wkt.ToString();
        }

        static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
