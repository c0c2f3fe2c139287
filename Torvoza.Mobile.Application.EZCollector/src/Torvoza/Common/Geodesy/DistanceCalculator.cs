/*
 * Computes distances, bearings and area terms between latitude/longitude points in decimal
 * degrees, treating the Earth as a sphere of radius 6,371,000 m. Distances use the haversine
 * formula, and the point-to-segment distance builds a local flat frame from several such distances
 * before projecting the point onto the segment.
 */
using System;

namespace Torvoza.Common.Geodesy
{
    internal static class DistanceCalculator
    {
        const double RADIUS = 6371000;//Earth Radius

        public static double Radians(
            double x)
        {
            //transforme un angle en radians (0 - * 2Pi)
            //rad = deg * (Pi/180) 

            return (x * Math.PI) / 180.0d;
        }//end of Radians

        public static double DistanceBetweenPoints(
            double latitudeDD1,
            double longitudeDD1,
            double latitudeDD2,
            double longitudeDD2)
        {
            /* Calculation using the Haversine Formula */

            //return value in meter
            double dLon = Radians(longitudeDD2 - longitudeDD1);
            double dLat = Radians(latitudeDD2 - latitudeDD1);
            // For two points 1° of latitude apart on one meridian, dLat is 0.017453 rad, a is
            // about 7.615e-5, c equals dLat and the result is about 111,195 m.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(Radians(latitudeDD1)) * Math.Cos(Radians(latitudeDD2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return RADIUS * c;
        }//end of DistanceBetweenPoints

        public static double AreaBetweenPointsAndYAxis(
            double lat1,
            double lon1,
            double lat2,
            double lon2)
        {
            // Projects each point to plane metres, with x shrunk by the cosine of that point's own
            // latitude, and returns the signed trapezoid area between the segment and the y axis;
            // summed over a closed ring this gives the polygon area, its sign set by the direction
            // of travel.
            double x1, y1, x2, y2;

            /* function for area projection not Geodesic
             * result value in m2 */

            x1 = Radians(lon1) * RADIUS * Math.Cos(Radians(lat1));
            y1 = Radians(lat1) * RADIUS;

            x2 = Radians(lon2) * RADIUS * Math.Cos(Radians(lat2));
            y2 = Radians(lat2) * RADIUS;

            return (x1 + x2) * (y2 - y1) / 2;
        }//end of AreaBetweenPointsAndYAxis

        public static double AzimuthBetweenPoints(
            double latitudeDD1,
            double longitudeDD1,
            double latitudeDD2,
            double longitudeDD2)
        {
            //return between (0 and 360) in degree

            double dLon = Radians(longitudeDD2 - longitudeDD1);
            double y = Math.Sin(dLon) * Math.Cos(Radians(latitudeDD2));
            double x = Math.Cos(Radians(latitudeDD1)) * Math.Sin(Radians(latitudeDD2)) - Math.Sin(Radians(latitudeDD1)) * Math.Cos(Radians(latitudeDD2)) * Math.Cos(dLon);

            // atan2 yields radians in -π to π; dividing by Radians(1) converts to degrees, and
            // adding 360 before the modulo maps -90 to 270. Due east along the equator gives x = 0
            // and y > 0, hence 90.
            return (Math.Atan2(y, x) / Radians(1) + 360) % 360;
        }

        public static double DistanceBetweenPointAndSegment(
            double pointLatitudeDD,
            double pointLongitudeDD,
            double latitudeDD1,
            double longitudeDD1,
            double latitudeDD2,
            double longitudeDD2)
        {
            // Local frame in metres: distance and distance2 are the east and north components of
            // the point minus the first endpoint, made negative when the endpoint lies east or
            // north of the point; distance3 and distance4 do the same for the second endpoint.
            double distance = DistanceBetweenPoints(pointLatitudeDD, pointLongitudeDD, pointLatitudeDD, longitudeDD1);
            if(longitudeDD1 > pointLongitudeDD)
            {
                distance *= -1.0d;
            }

            double distance2 = DistanceBetweenPoints(pointLatitudeDD, pointLongitudeDD, latitudeDD1, pointLongitudeDD);
            if(latitudeDD1 > pointLatitudeDD)
            {
                distance2 *= -1.0d;
            }

            double distance3 = DistanceBetweenPoints(pointLatitudeDD, pointLongitudeDD, pointLatitudeDD, longitudeDD2);
            if(longitudeDD2 > pointLongitudeDD)
            {
                distance3 *= -1.0d;
            }

            double distance4 = DistanceBetweenPoints(pointLatitudeDD, pointLongitudeDD, latitudeDD2, pointLongitudeDD);
            if(latitudeDD2 > pointLatitudeDD)
            {
                distance4 *= -1.0d;
            }

            // distance5 and distance6 are the segment vector from the first endpoint to the
            // second.
            double distance5 = DistanceBetweenPoints(latitudeDD1, longitudeDD1, latitudeDD1, longitudeDD2);
            if(longitudeDD1 > longitudeDD2)
            {
                distance5 *= -1.0d;
            }

            double distance6 = DistanceBetweenPoints(latitudeDD1, longitudeDD1, latitudeDD2, longitudeDD1);
            if(latitudeDD1 > latitudeDD2)
            {
                distance6 *= -1.0d;
            }

            double dot = distance * distance5 + distance2 * distance6;
            double segmentLengthSquared = distance5 * distance5 + distance6 * distance6;
            // ratio is the point's projection parameter along the segment; a zero-length segment
            // keeps -1 and so returns the distance to the first endpoint. Below 0 or above 1 the
            // nearer endpoint is used, otherwise the gap to the projected point, so a point at the
            // segment's midpoint gives ratio 0.5 and distance 0.
            double ratio = -1.0;
            if(segmentLengthSquared != 0.0)
            {
                ratio = dot / segmentLengthSquared;
            }

            if(ratio < 0.0)
            {
                return Math.Sqrt(distance * distance + distance2 * distance2);
            }

            if(ratio > 1.0)
            {
                return Math.Sqrt(distance3 * distance3 + distance4 * distance4);
            }

            double dx = 0.0 - distance + ratio * distance5;
            double dy = 0.0 - distance2 + ratio * distance6;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }//end of DistanceCalculator
}
