/*
 * Finds the latitude, longitude and height of a point at a given slant distance, azimuth and
 * elevation angle from a start point on the ellipsoid. GetPositionWithOffset splits the offset
 * into horizontal and vertical parts, reduces the horizontal length from the start height down to
 * the ellipsoid using the radius of curvature in the azimuth direction, and passes it to
 * GaussMidLatDirectProb, which solves the direct geodesic problem by iterating Gauss mid-latitude
 * series. The scale helpers give the radius of a parallel and the meridian radius of curvature at
 * a latitude.
 */
using System;

namespace Torvoza.Common.Geodesy
{
    internal static class GeodesyHelper
    {

        /// <summary>
        /// Semi-major and semi-minor axes in metres with the squared first and second
        /// eccentricities, matching the WGS 84 ellipsoid; EccSquare2 must stay equal to Ecc2 / (1 -
        /// Ecc2).
        /// </summary>
        private const double EllipseA = 6378137.0;
        private const double EllipseB = 6356752.3142;
        private const double Ecc2 = 0.006694380004260827;
        private const double EccSquare2 = 0.006739496756586903;
        internal static double[] GetPositionWithOffset(double latitudeDeg, double longitudeDeg, double ellHeightM, double offsetDistanceM, double offsetAzimuthDeg, double offsetElevDeg = 0.0)
        {

            double[] result = new double[3];
            // Zero distance returns the start position unchanged and skips the iteration.
            if (offsetDistanceM == 0.0)
            {
                result[0] = latitudeDeg;
                result[1] = longitudeDeg;
                result[2] = ellHeightM;
                return result;
            }

            // The slant distance is split by the elevation angle: horizontal part d·cos e, and
            // vertical part d·sin e, which is later added to the height.
            double geodesicLength = offsetDistanceM * System.Math.Cos(Radians(offsetElevDeg));

            double radius = RadiusOfCurv(Radians(latitudeDeg), Radians(offsetAzimuthDeg));

            // Scales the horizontal length from height h down to the ellipsoid, leaving L·R/(R+h);
            // for 1000 m at 100 m height with R about 6,378,000 m the correction is about 0.016 m.
            double heightCorrection = geodesicLength * ellHeightM / (radius + ellHeightM);

            double geodesicLength2 = geodesicLength - heightCorrection;

            double z = offsetDistanceM * System.Math.Sin(Radians(offsetElevDeg));

            double[] latitudeLongitude = GaussMidLatDirectProb(geodesicLength2, latitudeDeg, longitudeDeg, offsetAzimuthDeg);

            result[0] = latitudeLongitude[0];
            result[1] = latitudeLongitude[1];
            result[2] = ellHeightM + z;

            return result;
        }

        private static double Radians(double x)
        {
            //transforme un angle en radians (0 - * 2Pi)
            //rad = deg * (Pi/180) 

            return (x * System.Math.PI) / 180.0d;
        }//end of Radians

        // Parallel scale
        private static double ParallelScale(double latitudeRad)
        {
            double SinusQ = System.Math.Sin(latitudeRad);

            // Radius of the parallel: the prime vertical radius N = a / sqrt(1 - e² sin²φ) times
            // cos φ, so it approaches zero toward the poles.
            return EllipseA / System.Math.Sqrt(1.0 - Ecc2 * SinusQ * SinusQ) * System.Math.Cos(latitudeRad);

        }

        // Méridian scale
        private static double MeridianScale(double latitudeRad)
        {
            double SinusQ = System.Math.Sin(latitudeRad);
            // Meridian radius M = a(1 - e²) / (1 - e² sin²φ)^1.5; the denominator is cubed by hand
            // and its square root gives the 1.5 power.
            double denominator = (1.0 - Ecc2 * SinusQ * SinusQ);
            double denominator3 = denominator;
            denominator3 *= denominator;
            denominator3 *= denominator;

            const double MeridianConst = EllipseA * (1.0-Ecc2);

            return MeridianConst / System.Math.Sqrt(denominator3);
        }

        private static double RadiusOfCurv(double latitudeRad, double azimut1To2Rad)
        {
            double q = System.Math.Cos(latitudeRad);
            double c = System.Math.Cos(azimut1To2Rad);

            // Dividing by cos φ turns the parallel radius back into N; the result N / (1 + e'²
            // cos²φ cos²α) equals N heading east or west and the meridian radius M heading north
            // or south.
            double N = ParallelScale(latitudeRad)/q;
            return N / (1 + EccSquare2 * q * q * c * c);
        }

        private static double[] GaussMidLatDirectProb(
          double geodesicLengthM, double latitude1Deg, double longitude1Deg,
          double azimut1To2Deg)
        {
            // Calcule les coordonnées Lat/Lon en degré d'un point P2
            // se trouvant sur un geodesic, a partir du point P1 par sa longitude, latitude et son azimut,
            // et une longueur l du segment geodesique P1->P2, dans le systeme geodesique choisi.
            //
            // Formule de Gauss

            double[] result = new double[2];

            double latitude1Rad = Radians(latitude1Deg);
            double longitude1Rad = Radians(longitude1Deg);

            double latitude2Rad = 0.0;
            double longitude2Rad = 0.0;

            double azimutInitRad = Radians(azimut1To2Deg);

            double latitude12MidRad;
            double latitudeTestRad;
            double longitudeTestRad;
            double Betha_m;
            double KP;
            double N1;
            double M;
            double Dm;
            double Hm;
            double Eta_m;
            double Test;
            double poly1;
            double poly2;
            double Cosph;
            double Sinph;

            // K1n is N and K2n is M at the start latitude; the first guess treats the ellipsoid as
            // locally flat, with Δφ = L cos α / M and Δλ = L sin α / (N cos φ). If either is zero
            // here, the result is 0, 0 degrees.
            double K1n = ParallelScale(latitude1Rad) / System.Math.Cos(latitude1Rad);
            double K2n = MeridianScale(latitude1Rad);

            if ((K1n != 0) && (K2n != 0))
            {
                // An initial guess, solution of the corresponding linear equation
                latitude2Rad = latitude1Rad + (geodesicLengthM * System.Math.Cos(azimutInitRad)) / K2n;
                longitude2Rad = longitude1Rad + (geodesicLengthM * System.Math.Sin(azimutInitRad)) / (K1n * System.Math.Cos(latitude1Rad));
                latitudeTestRad = latitude2Rad - latitude1Rad;
                longitudeTestRad = longitude2Rad - longitude1Rad;

                Test = 0.0;

                // Up to eleven passes re-evaluate the radii at the mid-latitude of the current
                // estimate. Test is the series for the change in azimuth along the line, Betha_m =
                // α + Test/2 is the mid-point azimuth, and new Δλ and Δφ follow from it; the loop
                // stops once Test changes by less than 1e-9 rad.
                for (int iteration = 0; iteration <= 10; iteration++)
                {
                    // Compute the functions of Latitude12Mid.
                    latitude12MidRad = (latitude1Rad + latitude2Rad) / 2.0;
                    Cosph = System.Math.Cos(latitude12MidRad);
                    Sinph = System.Math.Sin(latitude12MidRad);
                    K1n = ParallelScale(latitude12MidRad) / System.Math.Cos(latitude12MidRad);
                    K2n = MeridianScale(latitude12MidRad);

                    if ((K1n == 0) || (K2n == 0))
                    {
                        break;
                    }

                    double tgmd = System.Math.Tan(latitude12MidRad);
                    double tgmd2 = tgmd * tgmd;

                    KP = EccSquare2 * Cosph * Cosph;
                    N1 = 1 + KP;
                    N1 *= N1;
                    const double P = 1.0/24.0;
                    poly1 = (1.0 + KP - 9.0*KP* tgmd2)/(24.0* N1);
                    poly2 = (1.0 - 2.0* KP)/24.0;
                    M = KP * (1.0 - tgmd2 )/(8.0*N1);
                    Dm = (1.0 + KP)/12.0;
                    Hm = (3.0 + 8.0 * KP)/(24.0* N1);

                    Eta_m = Test;
                    double longitudeTest2 = longitudeTestRad * longitudeTestRad;
                    double latitudeTest2 = latitudeTestRad * latitudeTestRad;
                    double cosph2 = Cosph * Cosph;
                    double sinph2 = Sinph * Sinph;

                    Test = longitudeTestRad * Sinph * (1 + Dm * longitudeTest2 * cosph2 + Hm * latitudeTest2);
                    Betha_m = azimutInitRad + Test/2.0;
                    longitudeTestRad = (1/K1n) * (geodesicLengthM * System.Math.Sin(Betha_m) / Cosph) * (1 - P * longitudeTest2 * sinph2 - poly1 * latitudeTest2);
                    latitudeTestRad = (1/K2n) * (geodesicLengthM * System.Math.Cos(Betha_m) / System.Math.Cos(longitudeTestRad / 2.0)) * (1 - poly2 * longitudeTestRad * longitudeTestRad * cosph2 - M * latitudeTest2);
                    latitude2Rad = latitude1Rad + latitudeTestRad;
                    longitude2Rad = longitude1Rad + longitudeTestRad;

                    if (System.Math.Abs(Test - Eta_m) < 1.0E-9) break;
                }
            }
            // Converts the final radians back to degrees; result[0] is latitude and result[1]
            // longitude.
            result[0] = (latitude2Rad * 180.0) / System.Math.PI;
            result[1] = (longitude2Rad * 180.0) / System.Math.PI;
            return result;
        }
    }
}
