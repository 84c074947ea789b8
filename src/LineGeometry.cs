using System;
using SelnoRa.Framework.Geometry;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Provides the geometry of a line between two geographic points to support
    /// the calculation of start line intersections. Positions along the line are
    /// measured in metres from the first end, the starting point of which is at 
    /// zero.
    /// The length of the line is intended to be a few kilometres (say 10 at most) 
    /// so that the error of introducing a spherical co-ordinate system is 
    /// insignificant. The underlying geographic co-ordinates are used to compute
    /// the length in metres.
    /// </summary>
    public class LineGeometry
    {
        // reference point, datum for the local coordinate system
        private readonly double _latA;
        /// <summary>
        /// Longitude of A, the origin of the local frame. X measures east of it and Y measures
        /// north of it.
        /// </summary>
        private readonly double _lonA;
        /// <summary>
        /// Metres per degree of latitude at A, taken from the meridian radius.
        /// </summary>
        private readonly double _metresPerDegLat;
        /// <summary>
        /// Metres per degree of longitude at A. This shrinks with cos(latitude), so it is about
        /// half the equatorial value at 60 degrees.
        /// </summary>
        private readonly double _metresPerDegLon;
        private readonly double _bx;        // B component in local coordinates
        private readonly double _by;        // B in local coordinates
        private readonly double _length;    // also the module of _b
        // unit vector of line axis
        private readonly double _ux;
        private readonly double _uy;

        /// <summary>
        /// Construct local co-ordinate system data.
        /// </summary>
        /// <param name="latA">Latitude of A in degrees</param>
        /// <param name="lonA">Longitude of A in degrees</param>
        /// <param name="latB">Latitude of B in degrees</param>
        /// <param name="lonB">Longitude of B in degrees</param>
        public LineGeometry(double latA, double lonA, double latB, double lonB)
        {
            _latA = latA;
            _lonA = lonA;
            double latARad = latA * TtMath.Deg2Rad;
            _metresPerDegLat = TtMath.MeridianRadius(latARad) * TtMath.Deg2Rad;
            _metresPerDegLon = TtMath.PrimeVerticalRadius(latARad) * Math.Cos(latARad) * TtMath.Deg2Rad;
            _bx = X(lonB);
            _by = Y(latB);
            _length = Math.Sqrt(_bx * _bx + _by * _by);
            // When A and B coincide, the unit vector stays at zero, so SideDistance and
            // AlongDistance return 0 for every point.
            if (_length > 0.0)
            {
                // Equation of line in 2d space
                _ux = _bx / _length;
                _uy = _by / _length;
            }
        }

        /// <summary>
        /// Construct local co-ordinate system data.
        /// </summary>
        /// <param name="a">Left end of line</param>
        /// <param name="b">Right end of line</param>
        public LineGeometry(LatLon a, LatLon b)
            : this(a.Lat, a.Lon, b.Lat, b.Lon)
        {
        }
        
        /// <summary>
        /// Length of line in metres
        /// </summary>
        public double Length
        {
            get { return _length; }
        }

        /// <summary>
        /// Line has a distinct direction and length.
        /// </summary>
        public bool IsValid
        {
            get { return _length > 0.0; }
        }

        /// <summary>
        /// Position of a point relative to the infinite line from which
        /// the length A to B is derived.
        /// If the point is on A->B's left the result is positive, otherwise negative.
        /// </summary>
        /// <param name="lat">Latitude of the point</param>
        /// <param name="lon">Longitude of the point</param>
        public double SideDistance(double lat, double lon)
        {
            // This is the 2D cross product of the unit axis with the point vector. A point 10 m
            // north of A on a line pointing east gives +10.
            return _ux * Y(lat) - _uy * X(lon);
        }

        /// <summary>
        /// Distance from the plane at the 'left end' (A) of the line measured
        /// along the line of the line. The corresponding plane is perpendicular
        /// to the line of the line.
        /// </summary>
        /// <param name="lat">Latitude of the point</param>
        /// <param name="lon">Longitude of the point</param>
        /// <returns>Distance in metres </returns>
        public double AlongDistance(double lat, double lon)
        {
            // This is the dot product with the unit axis, so it is negative for points behind A
            // and greater than Length for points beyond B.
            return _ux * X(lon) + _uy * Y(lat);
        }

        /// <summary>
        /// Test whether a point is between the two ends of the line. Either side
        /// is invalid.
        /// </summary>
        /// <param name="lat">Latitude of the point</param>
        /// <param name="lon">Longitude of the point</param>
        /// <param name="tolerance">Distance outside the line enes in metres</param>
        /// <returns>True if the point is within the line ends</returns>
        public bool WithinEnds(double lat, double lon, double tolerance)
        {
            double dist = AlongDistance(lat, lon);
            return dist >= -tolerance && dist <= _length + tolerance;
        }

        /// <summary>
        /// Computes the distance to the start line from a couple of points, one on 
        /// the leading line and the other on a vertical belonging to a mark,
        /// where the mark must be in the sector to meet the start line. No mark is 
        /// handled as a virtual mark on the stern. This is the representative 
        /// distance to the start, but much faster to compute.
        /// The result is the lesser distance of the tip of a triangle and a projection
        /// onto the line, hence the name. 
        /// </summary>
        /// <param name="lat">Boat latitude</param>
        /// <param name="lon">Boat longitude in degrees</param>
        /// <param name="markLat">Latitude of mark</param>
        /// <param name="markLon">Longitude of mark in degrees</param>
        /// <returns>Minimum distance in metres</returns>
        public double TriangleDistance(double lat, double lon, 
            double markLat, double markLon)
        {
            const double Eps = 1e-6;
            
            // computing bearing to sector verticals will generate a spurious start
            // here because the bearing calculation is inaccurate when points are 
            // close - use known direction and find normal to start line
            double markX = X(markLon);
            double markY = Y(markLat);
            double x = X(lon);
            double y = Y(lat);

            double sideMark = SideDistance(markLat, markLon);
            // The boat's sign comes from the mark's side. The minimum below is taken with positive
            // values meaning the mark's side of the line.
            double sideBoat = sideMark >= 0.0 ? 1.0 : -1.0;

            // The original code has mixed section and line left/right tests which
            // may be right or wrong. In this version, left/right sides are computed
            // locally. Double negation (left test of both lines) cancels. Testing
            // opposite states (left+right/right+left) is the desired behaviour and
            // as long as the sense of the tests is the same they will test the
            // expected result. The section and line left/right tests are consistent.
            double lineMark = LeftDistance(0.0, 0.0, _bx, _by, x, y);
            // Distances to the triangle edges from B to the mark and from the mark to A. The edge
            // orientations are chosen so the sign convention matches the start-line edge.
            double sectionMark = LeftDistance(_bx, _by, markX, markY, x, y);
            double sectionStern = LeftDistance(markX, markY, 0.0, 0.0, x, y);
            // Line condition may be a bit crude, but handles the case where the mark
            // is almost exactly along the start line
            if (Double.IsNaN(lineMark) || Double.IsNaN(sectionMark) || 
                Double.IsNaN(sectionStern) || Math.Abs(LeftDistance(0.0, 0.0, _bx, _by, markX, markY)) < Eps)
            {
                // Could error out but return value used for engine control ...
                return Double.MinValue;
            }
            // The result is the smallest signed distance to any edge of triangle A, B, mark. It is
            // positive only when the boat is inside the triangle.
            return Math.Min(sideBoat * lineMark, 
                Math.Min(sideBoat * sectionMark, sideBoat * sectionStern));
        }

        // Computes a left positive distance from line AB to a point P in local XY
        private static double LeftDistance(double ax, double ay, double bx, double by, 
            double px, double py)
        {
            double x = bx - ax;
            double y = by - ay;
            double length = Math.Sqrt(x * x + y * y);
            if (length == 0.0)
            {
                return Double.NaN;
            }
            // The cross product is divided by the edge length, giving metres to the left of the
            // direction from A to B.
            return (x * (py - ay) - y * (px - ax)) / length;
        }

        /// <summary>
        /// Convert a longitude from degrees to metres on this line. The digrees are assumed
        /// to be local and within a few km, so a simple mean is good.
        /// </summary>
        /// <param name="lon">Longitude in degrees</param>
        /// <returns>Distance in metres</returns>
        private double X(double lon)
        {
            // Normalising keeps lines that cross the antimeridian continuous. For example, 179.9
            // to -179.9 becomes +0.2 degrees.
            return TtMath.NormalizeLongitude(lon - _lonA) * _metresPerDegLon;
        }

        /// <summary>
        /// Convert a latitude from degrees to metres on this line.
        /// </summary>
        /// <param name="lat">Latitude in degrees</param>
        /// <returns>Distance in metres</returns>
        private double Y(double lat)
        {
            return (lat - _latA) * _metresPerDegLat;
        }
    }
}
