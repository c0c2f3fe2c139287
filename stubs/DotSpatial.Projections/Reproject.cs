// Stand-in for DotSpatial.Projections.Reproject: reprojects interleaved x/y points (and heights) in place, through ProjNET.
using System;

namespace DotSpatial.Projections
{
    public static class Reproject
    {
        /// <summary>
        /// Reprojects numPoints points of xy (x0,y0,x1,y1,...) and z, starting at point startIndex, from source to dest, in place.
        /// Geographic x/y are longitude/latitude in degrees; projected x/y are in the unit of the projection.
        /// </summary>
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
        {
            if (xy == null)
                throw new ArgumentNullException(nameof(xy));
            if (source == null || !source.IsValid)
                throw new ArgumentException("Invalid source projection", nameof(source));
            if (dest == null || !dest.IsValid)
                throw new ArgumentException("Invalid destination projection", nameof(dest));

            for (int i = startIndex; i < startIndex + numPoints; i++)
            {
                double x = xy[i * 2];
                double y = xy[i * 2 + 1];
                double h = z != null && z.Length > i ? z[i] : 0.0;

                source.ToGeographic(ref x, ref y);
                DatumInfo.Shift(source.Datum, dest.Datum, ref x, ref y, ref h);
                dest.FromGeographic(ref x, ref y);

                if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
                    throw new ArithmeticException("The point could not be reprojected");

                xy[i * 2] = x;
                xy[i * 2 + 1] = y;
                if (z != null && z.Length > i)
                    z[i] = h;
            }
        }
    }
}
