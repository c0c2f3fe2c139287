// Stands in for GeoJSON.Net's IPosition and Position: a latitude, a longitude and an optional altitude, written [longitude, latitude(, altitude)].
namespace GeoJSON.Net.Geometry
{
    public interface IPosition
    {
        double? Altitude { get; }

        double Latitude { get; }

        double Longitude { get; }
    }

    /// <summary>
    /// Equality is by reference here; GeoJSON.Net's Position compares the coordinates.
    /// </summary>
    public class Position : IPosition
    {
        public Position(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double? Altitude { get; }

        public double Latitude { get; }

        public double Longitude { get; }
    }
}
