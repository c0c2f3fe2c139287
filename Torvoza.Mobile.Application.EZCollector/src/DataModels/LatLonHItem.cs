namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public class LatLonHItem
    {
        /// <summary>
        /// Latitude in degree
        /// </summary>
        public double LatitudeDegree { set; get; }
        /// <summary>
        /// Longitude in degree
        /// </summary>
        public double LongitudeDegree { set; get; }
        /// <summary>
        /// Ellipsoidal height in meters
        /// </summary>
        public double EllipsoidalHeight { set; get; }
        /// <summary>
        /// Leaves all three values at zero until they are set.
        /// </summary>
        public LatLonHItem() 
        {
        }
        /// <summary>
        /// Stores arguments as given without range checks, in latitude, longitude, height order.
        /// </summary>
        public LatLonHItem(double _Lat, double _Lon, double _H) 
        {
            LatitudeDegree = _Lat;
            LongitudeDegree = _Lon;
            EllipsoidalHeight = _H;
        }
    }
}
