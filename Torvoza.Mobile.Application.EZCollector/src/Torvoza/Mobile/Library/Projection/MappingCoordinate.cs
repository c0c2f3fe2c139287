/*
 * A plain coordinate holder with either latitude/longitude or planar X/Y values. IsLatLon tells
 * which pair is meaningful, and HasHeight tells whether EllipsHeight holds a value. The copy
 * constructor duplicates every field.
 */
namespace Torvoza.Mobile.Library.Projection
{
    public class MappingCoordinate
    {
        public MappingCoordinate ()
        {}

        public MappingCoordinate ( MappingCoordinate copy )
        {
            Latitude      = copy.Latitude;
            Longitude     = copy.Longitude;
            X             = copy.X;
            Y             = copy.Y;
            EllipsHeight  = copy.EllipsHeight;

            IsLatLon      = copy.IsLatLon;
            HasHeight     = copy.HasHeight;
        }

        //GeographicSystem Style
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool   IsLatLon { get; set; }

        public double X { get; set; }
        public double Y { get; set; }
        public double EllipsHeight { get; set; }
        public bool   HasHeight { get; set; }
    }
}
