namespace SelnoRa.Framework.Geometry
{
    /// <summary>
    /// A geographic point in degrees. NaN in either coordinate makes the point empty.
    /// </summary>
    public class LatLon
    {
        private readonly double _lat;
        private readonly double _lon;

        public LatLon(double lat, double lon)
        {
            _lat = lat;
            _lon = lon;
        }

        public double Lat
        {
            get { return _lat; }
        }

        public double Lon
        {
            get { return _lon; }
        }

        public bool IsEmpty
        {
            get { return double.IsNaN(_lat) || double.IsNaN(_lon); }
        }
    }
}
