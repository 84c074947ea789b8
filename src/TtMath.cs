using System;
using System.Globalization;
using SelnoRa.Framework.Geometry;

namespace SelnoRa.Framework
{
    /// <summary>
    /// The arithmetic of the tracking algorithms, mainly distance and angles
    /// between locations.
    /// </summary>
    public static class TtMath
    {
        public const double Deg2Rad = System.Math.PI / 180.0;

        // WGS84 ellipsoid
        private const double EquatorialRadius = 6378137.0;
        /// <summary>
        /// WGS84 flattening is 1/298.257223563. The squared eccentricity is f(2 - f).
        /// </summary>
        private const double Flattening = 0.0033528106647474805;
        private const double EccentricitySquared = 0.0066943799901413165;

        // Below this separation the equirectangular projection is used
        private const double EquirectangularLimitDegrees = 0.45;
        /// <summary>
        /// This is the square of EquirectangularLimitDegrees, so the comparison avoids a square
        /// root. The two values must be changed together.
        /// </summary>
        private const double EquirectangularLimitSquared = 0.2025;

        private static CultureInfo _culture = CultureInfo.InvariantCulture;
        
        // Lengths
        public static double LengthMeter(double lengthFeet)
        {
            // There are 3.2808399 feet per metre, so 100 ft is about 30.48 m.
            return lengthFeet / 3.2808399;
        }
        public static double LengthFeet(double lengthMeter)
        {
            return lengthMeter * 3.2808399;
        }
        public static double LengthNMFromMeter(double lengthMeter)
        {
            // One nautical mile is exactly 1852 m.
            return lengthMeter / 1852.0;
        }
        public static double LengthMeterFromNM(double lengthNM)
        {
            return lengthNM * 1852.0;
        }

        // String to double conversions
        public static double ParseDouble(string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                // A null or empty string reads as 0 rather than throwing.
                return 0;
            }

            // Uses the invariant culture, so "1.5" parses the same on every machine locale.
            return Double.Parse(str, NumberFormat);
        }
        public static bool TryParseDouble(string str, out double value)
        {
            try
            {
                // Any parse failure, including overflow, gives false with the value set to 0.
                value = ParseDouble(str);
                return true;
            }
            catch (Exception)
            {
                value = 0.0;
            }
            return false;
        }

        /// <summary>
        /// Convert formated latitude string to double.
        /// </summary>
        /// <param name="latStr">Latitude string</param>
        /// <returns>double latitude</returns>
        public static double ParseLat(string latStr)
        {
            bool south = false;
            latStr = latStr.Trim();
            double lat = Double.NaN;

            // Remove compass directions and store for sign indication
            int dirPos = latStr.IndexOfAny(new char[] { 's', 'S', 'n', 'N', 'e', 'E', 'w', 'W' });
            if (dirPos != -1)
            {
                south = latStr[dirPos] == 's' || latStr[dirPos] == 'S';
                latStr = latStr.Remove(dirPos, 1).Trim();
            }

            try
            {
                int spacePos = latStr.IndexOf(' ');
                if (spacePos == -1)
                {
                    // Basic simple parse of decimal degrees
                    lat = Double.Parse(latStr);
                    // Parsing uses the current culture, unlike ParseDouble, so the decimal
                    // separator depends on the machine.
                    if (lat < -90.0 || lat > 90)
                    {
                        return Double.NaN;
                    }
                }
                else
                {
                    string deg = latStr.Substring(0, spacePos).Trim();
                    lat = Double.Parse(deg);
                    // Only the degrees are range-checked. Minutes are added afterwards, so "90 30"
                    // gives 90.5.
                    if (lat < -90.0 || lat > 90)
                    {
                        return Double.NaN;
                    }
                    string min = latStr.Substring(spacePos + 1).Trim();
                    if (min.Length > 0)
                    {
                        double m = Double.Parse(min);
                        // Minutes take the sign of the degrees and are added before the hemisphere
                        // sign is applied. For example, "51 30.0 S" and "-51 30.0" give -51.5.
                        lat += (deg.StartsWith("-") ? -m : m) / 60.0;
                    }
                }
            }
            catch (Exception)
            {
                return Double.NaN;
            }
            if (south)
            {
                // A minus sign in the text and an S together cancel out, giving a positive result.
                lat = -lat;
            }
            return lat;
        }
        /// <summary>
        /// Convert formated longitude string to double.
        /// </summary>
        /// <param name="lonStr">Longitude string</param>
        /// <returns>double longitude</returns>
        public static double ParseLon(string lonStr)
        {
            bool west = false;
            lonStr = lonStr.Trim();
            double lon = Double.NaN;
            int dirPos = lonStr.IndexOfAny(new char[] { 's', 'S', 'n', 'N', 'e', 'E', 'w', 'W' });
            if (dirPos != -1)
            {
                // Only W makes the result negative. A latitude letter found here does not change
                // the sign.
                west = lonStr[dirPos] == 'w' || lonStr[dirPos] == 'W';
                lonStr = lonStr.Remove(dirPos, 1).Trim();
            }

            try
            {
                int spacePos = lonStr.IndexOf(' ');
                if (spacePos == -1)
                {
                    lon = Double.Parse(lonStr);
                    if (lon < -180.0 || lon > 180)
                    {
                        return Double.NaN;
                    }
                }
                else
                {
                    string deg = lonStr.Substring(0, spacePos).Trim();
                    lon = Double.Parse(deg);
                    if (lon < -180.0 || lon > 180)
                    {
                        return Double.NaN;
                    }
                    string min = lonStr.Substring(spacePos + 1).Trim();
                    if (min.Length > 0)
                    {
                        double m = Double.Parse(min);
                        // For example, "1 15 W" and "-1 15" give -(1 + 15/60) = -1.25.
                        lon += (deg.StartsWith("-") ? -m : m) / 60.0;
                    }
                }
            }
            catch (Exception)
            {
                return Double.NaN;
            }
            if (west)
            {
                lon = -lon;
            }
            return lon;
        }

        public static IFormatProvider NumberFormat
        {
            get { return _culture.NumberFormat; }
        }

        public static IFormatProvider DateTimeFormat
        {
            get { return _culture.DateTimeFormat; }
        }

        /// <summary>
        /// Represent a latitude for display in the UI.
        /// </summary>
        /// <param name="lat">Latitude in degrees</param>
        /// <returns>Formatted latitude</returns>
        public static string FormatLatitude(double lat)
        {
            if (Settings.DefaultLatLonFormat == Settings.LatLonFormat.DegreesPlusDecimalMinutes)
            {
                string letter = lat < 0.0 ? "S" : "N";
                double absLat = Math.Abs(lat);
                double degreesPart = Math.Floor(absLat);
                // The minutes are the fractional degrees times 60. For example, 51.5125 becomes
                // "51 30.7500 N".
                double remainderPart = (absLat - degreesPart) * 60.0;

                // Formatting uses the current culture, so the decimal separator follows the
                // machine locale.
                string minutesString = remainderPart.ToString("F4");
                return string.Format("{0} {1} {2}", degreesPart, minutesString, letter);
            }
            else // different format to save space 22-5-17
            {
                // In decimal mode the sign carries the hemisphere and no letter is added.
                return lat.ToString("F6");
            }
        }
        /// <summary>
        /// Slightly shorter format for report space constraints.
        /// </summary>
        /// <param name="lat">Latitude value</param>
        /// <returns>Formatted to three decimal places minutes</returns>
        public static string FormatLatitudeForReport(double lat)
        {
            if (Settings.DefaultLatLonFormat == Settings.LatLonFormat.DegreesPlusDecimalMinutes)
            {
                string letter = lat < 0.0 ? "S" : "N";
                double absLat = Math.Abs(lat);
                double degreesPart = Math.Floor(absLat);
                double remainderPart = (absLat - degreesPart) * 60.0;

                string minutesString = remainderPart.ToString("F3");
                return string.Format("{0} {1} {2}", degreesPart, minutesString, letter);
            }
            else // different format to save space 22-5-17
            {
                return lat.ToString("F5");
            }
        }

        /// <summary>
        /// Represent a longitude for display in the UI.
        /// </summary>
        /// <param name="lon">Longitude in degrees</param>
        /// <returns>Formatted longitude</returns>
        public static string FormatLongitude(double lon)
        {
            if (Settings.DefaultLatLonFormat == Settings.LatLonFormat.DegreesPlusDecimalMinutes)
            {
                string letter = lon < 0.0 ? "W" : "E";
                double absLon = Math.Abs(lon);
                double degreesPart = Math.Floor(absLon);
                double remainderPart = (absLon - degreesPart) * 60.0;

                string minutesString = remainderPart.ToString("F4");
                return string.Format("{0} {1} {2}", degreesPart, minutesString, letter);
            }
            else // different format to save space 22-5-17
            {
                return lon.ToString("F6");
            }
        }
        /// <summary>
        /// Slightly shorter format for report space constraints.
        /// </summary>
        /// <param name="lon">Longitude value</param>
        /// <returns>Formatted to three decimal places minutes</returns>
        public static string FormatLongitudeForReport(double lon)
        {
            if (Settings.DefaultLatLonFormat == Settings.LatLonFormat.DegreesPlusDecimalMinutes)
            {
                string letter = lon < 0.0 ? "W" : "E";
                double absLon = Math.Abs(lon);
                double degreesPart = Math.Floor(absLon);
                double remainderPart = (absLon - degreesPart) * 60.0;

                string minutesString = remainderPart.ToString("F3");
                return string.Format("{0} {1} {2}", degreesPart, minutesString, letter);
            }
            else // different format to save space 22-5-17
            {
                return lon.ToString("F5");
            }
        }

        /// <summary>
        /// Compute distance between two points in degrees decimal.
        /// </summary>
        /// <param name="startLat">start latitude in degrees</param>
        /// <param name="startLon">start longitude in degrees</param>
        /// <param name="stopLat">stop latitude in degrees</param>
        /// <param name="stopLon">stop longitude in degrees</param>
        /// <returns>Distance in metres</returns>
        public static double ComputeDistance(double startLat, double startLon, 
            double stopLat, double stopLon)
        {
            // A start at exactly 0,0 is treated as missing data and gives a distance of 0.
            if (startLat == 0.0 && startLon == 0.0)
            {
                return 0.0; // bad data
            }
            switch (Settings.DistanceCalculationMethod)
            {
                // The Legacy and Karney methods return here. The code below runs for Haversine and
                // for any other setting.
                case Settings.DistCalculationMethod.Legacy:
                    return ComputeLegacyDistance(startLat, startLon, stopLat, stopLon);
                case Settings.DistCalculationMethod.Karney:
                    return ComputeKarneyDistance(startLat, startLon, stopLat, stopLon);
            }

            //radius at mean latitude
            // Elements of the approximate distance formula
            double deltaLat = Math.Abs(stopLat - startLat);
            double deltaLon = Math.Abs(stopLon - startLon);    
            // The longitude difference takes the short way round. For example, a difference of 350
            // degrees is treated as 10 degrees.
            double lon = deltaLon > 180.0 ? 360.0 - deltaLon : deltaLon;
            double meanLat = (startLat + stopLat) * 0.5 * Deg2Rad;
            double rmean = EulerRadius(meanLat, deltaLat * Deg2Rad, lon * Deg2Rad);

			if (Settings.DistanceCalculationMethod == Settings.DistCalculationMethod.Haversine)
			{
                return ComputeHaversineDistance(rmean, startLat, startLon, stopLat, stopLon);
			}

			//Select Algorithm
			double scaledDeltaLon = lon * Math.Cos(meanLat);
			double separationSquared = deltaLat * deltaLat + scaledDeltaLon * scaledDeltaLon;
			// The comparison is in degrees squared, using cos(mean latitude) to scale longitude.
			// Separations below about 0.45 degrees use the equirectangular formula and larger ones
			// use haversine.
			if (separationSquared <= EquirectangularLimitSquared)
			{
				return ComputeEquirectangularDistance(rmean, startLat, startLon, stopLat, stopLon);
			}
			else
			{
                return ComputeHaversineDistance(rmean, startLat, startLon, stopLat, stopLon);
			}
        }

        /// <summary>
        /// Returns a radius that blends the meridian and prime vertical radii according to the
        /// direction of travel.
        /// </summary>
        public static double EulerRadius(double meanLatRad, double deltaLatRad, double deltaLonRad)
        {
            double meridian = MeridianRadius(meanLatRad);
            double normal = PrimeVerticalRadius(meanLatRad);

            // The weights for a mixed-radius euler mean
            double yHeight = deltaLatRad * meridian;
            double xHeight = deltaLonRad * Math.Cos(meanLatRad) * normal;
            double total = yHeight * yHeight + xHeight * xHeight;
            
            // Coincident points
            if (total == 0.0)
            {
                // For coincident points, any radius gives a distance of 0.
                return normal;
            }
            // The weights are the squared north and east components as fractions of the total, so
            // pure north travel uses the meridian radius alone.
            double northWeight = yHeight * yHeight / total;
            double eastWeight = xHeight * xHeight / total;
            
            // weight the radii and compute mean
            return 1.0 / (northWeight / meridian + eastWeight / normal);
        }
        /// <summary>
        /// Radius normal to surface in meridian direction at a given latitude
        /// </summary>
        /// <param name="latRad">Latitude in radians</param>
        /// <returns>Radius in metres</returns>
        public static double MeridianRadius(double latRad)
        {
            // The semi-major axis times (1 - e²). This must match EquatorialRadius and
            // EccentricitySquared above.
            const double b = 6335439.3272928195;   // a * (1 - e2)
            double SinLat = Math.Sin(latRad);
            double temp2 = 1.0 - EccentricitySquared * SinLat * SinLat;
		    // M = a(1 - e²) / (1 - e² sin²φ)^1.5.
		    return (b / (temp2 * Math.Sqrt(temp2)));
        }

        /// <summary>
        /// Radius normal to surface in prime vertical direction at a given latitude
        /// </summary>
        /// <param name="latRad">Latitude in radians</param>
        /// <returns>Radius in metres</returns>
        public static double PrimeVerticalRadius(double latRad)
        {
            double SinLat = Math.Sin(latRad);
            // N = a / sqrt(1 - e² sin²φ). N is never smaller than M, and the two are equal at the
            // poles.
            return EquatorialRadius / Math.Sqrt(1.0 - EccentricitySquared * SinLat * SinLat);
        }

        /// <summary>
        /// Compute distance between two points in degrees decimal using 
        /// Charles Karney's Geodesic class.
        /// </summary>
        /// <param name="startLat">start latitude in degrees</param>
        /// <param name="startLon">start longitude in degrees</param>
        /// <param name="stopLat">stop latitude in degrees</param>
        /// <param name="stopLon">stop longitude in degrees</param>
        /// <returns>Distance in metres</returns>
        public static double ComputeKarneyDistance(double startLat, 
            double startLon, double stopLat, double stopLon)
        {
            return Geodesic.Inverse(startLat, startLon, stopLat, stopLon);
        }

        /// <summary>
        /// Compute distance between two points in degrees decimal using 
        /// Haversine formula.
        /// </summary>
        /// <param name="radius">radius value, doesn't have to be mean radius</param>
        /// <param name="startLat">start latitude in degrees</param>
        /// <param name="startLon">start longitude in degrees</param>
        /// <param name="stopLat">stop latitude in degrees</param>
        /// <param name="stopLon">stop longitude in degrees</param>
        /// <returns>Distance in metres</returns>
        public static double ComputeHaversineDistance(double radius, double startLat, 
            double startLon, double stopLat, double stopLon)
        {
			// Convert to radians first
			double latARad = startLat * Deg2Rad;
			double latBRad = stopLat * Deg2Rad;
			double deltaLat = (stopLat - startLat) * Deg2Rad;
			double deltaLon = Math.Abs(stopLon - startLon);
            double lonRad = (deltaLon > 180.0 ? 360.0 - deltaLon :
                deltaLon) * Deg2Rad;
        	
			// These are the sine values of half the angles, which the next step squares.
			double sinHalfDeltaLat = Math.Sin(deltaLat * 0.5);
			double sinHalfDeltaLon = Math.Sin(lonRad * 0.5);
        
			//Compute Haversine Formula.
			double a = sinHalfDeltaLat * sinHalfDeltaLat + Math.Cos(latARad) * 
                Math.Cos(latBRad) * (sinHalfDeltaLon * sinHalfDeltaLon);
			// atan2 keeps the central angle accurate for near-antipodal points where a is close to
			// 1.
			double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1-a));
        
			// Distance in metres (must come after conversion to radians)
			return radius * c;
        }

        /// <summary>
        /// Compute distance between two points in degrees decimal using
        /// Equilirectangular Projection.
        /// </summary>
        /// <param name="radius">radius value, doesn't have to be mean radius</param>
        /// <param name="startLat">start latitude in degrees</param>
        /// <param name="startLon">start longitude in degrees</param>
        /// <param name="stopLat">stop latitude in degrees</param>
        /// <param name="stopLon">stop longitude in degrees</param>
        /// <returns>Distance in metres</returns>
        public static double ComputeEquirectangularDistance(double radius, 
            double startLat, double startLon, double stopLat, double stopLon)
        {
            // Convert to radians first
            double deltaLat = (stopLat - startLat) * Deg2Rad;
            double deltaLon = Math.Abs(stopLon - startLon);
            double lon = (deltaLon > 180.0 ? 360.0 - deltaLon : 
                deltaLon) * Deg2Rad;
            double avLat = (startLat + stopLat) * 0.5 * Deg2Rad;
            
            //Compute Equirectangular Projection
            double x = lon * Math.Cos(avLat);

            // Distance in metres
            return radius * Math.Sqrt(x * x + deltaLat * deltaLat);
        }

        /// <summary>
        /// Compute distance between two points in degrees decimal using
        /// original library function.
        /// </summary>
        /// <param name="startLat">start latitude in degrees</param>
        /// <param name="startLon">start longitude in degrees</param>
        /// <param name="stopLat">stop latitude in degrees</param>
        /// <param name="stopLon">stop longitude in degrees</param>
        /// <returns>Distance in metres</returns>
        public static double ComputeLegacyDistance(double startLat, 
            double startLon, double stopLat, double stopLon)
        {
            // Any start with a zero latitude or a zero longitude gives 0. This is broader than the
            // 0,0 check in ComputeDistance.
            if (startLat != 0 && startLon != 0)
            {
				// A fixed 111205.67 m per degree is used, with no longitude wrap, so tracks across
				// the antimeridian give large results.
				double latSq = Math.Abs(111205.67 * (stopLat - startLat));
                double lonSq = Math.Abs(111205.67 * (stopLon - startLon) * 
                    Math.Cos(stopLat * Math.PI / 180));
                return Math.Sqrt(lonSq * lonSq + latSq * latSq);
            }
            else
            {
                return 0;
            }
        }
        
		/// <summary>
		/// More detailed computation of angle from North, clockwise. 
		/// Several options available
		/// </summary>
		/// <param name="startLat">start latitude in degrees</param>
		/// <param name="startLon">start longitude in degrees</param>
		/// <param name="stopLat">stop latitude in degrees</param>
		/// <param name="stopLon">stop longitude in degrees</param>
        /// <returns>angle in degrees</returns>
        public static double ComputeAngle(double startLat, double startLon, 
            double stopLat, double stopLon)
        {
			double lon = stopLon - startLon;
			if (lon > 180.0)
			{
				// Wraps the longitude difference to ±180 so the bearing follows the short way
				// across the antimeridian.
				lon -= 360;
			}
			else if (lon < -180.0)
			{
				lon += 360;
			}
			double lat = stopLat - startLat;
			if (lon == 0.0 && lat == 0.0)
			{
				return 0;
			}

            double result;
            if (Settings.DistanceCalculationMethod == Settings.DistCalculationMethod.Karney)
            {
                // result is negative if for some reason its outside 180 to -180
                double azi;
                double azi2;
                Geodesic.Inverse(startLat, startLon, stopLat, stopLon, out azi, out azi2);
                if (azi < 0.0)
                {
                    // The geodesic azimuth runs from -180 to 180 and is shifted into 0 to 360.
                    azi += 360.0;
                }
                return azi;
            }
            // standard algorithm takes account of meridian and prime vertical
            double meanLat = (startLat + stopLat) * 0.5 * Deg2Rad;
            double deltaLat = lat * Deg2Rad * MeridianRadius(meanLat);
            double deltaLon = lon * Deg2Rad * Math.Cos(meanLat) * PrimeVerticalRadius(meanLat);

            // atan2 takes east before north, so the result is measured clockwise from north.
            result = Math.Atan2(deltaLon, deltaLat) / Deg2Rad;
            // Math.Atan2() returns values (-180 --> 180) instead of (0 --> 360)
            if (result < 0.0)
            {
                result += 360;
            }
			return result;
        }

		/// <summary>
		/// Computes a point on the sphere defined by a bearing and a distance 
		/// from a reference point.
		/// Uses the spheroid approximation radius.
		/// </summary>
		/// <param name="refLat">Reference latitude in degrees</param>
		/// <param name="refLon">Reference longitude in degrees</param>
		/// <param name="distanceMeter">Distance in metres</param>
		/// <param name="bearing">Bearing from reference point</param>
        /// <param name="newLat">new point latitude in degrees</param>
        /// <param name="newLon">new point longitude in degrees</param>
        public static void ComputeLatLon(double refLat, double refLon, 
            double distanceMeter, double bearing, out double newLat, out double newLon)
        {
            if (Settings.DistanceCalculationMethod == Settings.DistCalculationMethod.Karney)
            {
                Geodesic.Direct(refLat, refLon, bearing, distanceMeter, out newLat, out newLon);
            }
            else // simple spherical coordinate system too inaccurate for long distances
            {
                // distance to travel in each axis
                double bearingRadians = bearing * Deg2Rad;
                double distY = distanceMeter * Math.Cos(bearingRadians);
                double distX = distanceMeter * Math.Sin(bearingRadians);

                // new position
                double latOffset = ComputeLatOffset(refLat, distY);
                newLat = refLat + latOffset;
                // The longitude scale is taken at the mid latitude of the step, which reduces
                // error on north-south legs.
                newLon = NormalizeLongitude(refLon + ComputeLonOffset(refLat + latOffset * 0.5, distX));
            }
        }

        /// <summary>
        /// Set result to a value in the interval [-180, 180]. The result is unchanged
        /// if it is already within the interval.
        /// </summary>
        /// <param name="lonArg">Unset result</param>
        /// <returns>Result</returns>
        public static double NormalizeLongitude(double lonArg)
        {
            // The explicit comparison with 180.0 improves the accuracy and removes
            // the requirement to return 180.0 in some circumstances.
            double lon = lonArg % 360.0;
            if (lon > 180.0)
            {
                lon -= 360.0;
            }
            else if (lon < -180.0)
            {
                lon += 360.0;
            }
            return lon;
        }

        /// <summary>
        /// Computes the latitude and longitude of the point of intersection of 
        /// the 2 lines, and returns distance from the first line's startLat, 
        /// startLon
        /// </summary>
        /// <param name="startLat">line 1 start latitude</param>
        /// <param name="startLon">line 1 start longitude</param>
        /// <param name="endLat">line 1 stop latitude</param>
        /// <param name="endLon">line 1 stop longitude</param>
        /// <param name="startLat2">line 2 start latitude</param>
        /// <param name="startLon2">line 2 start longitude</param>
        /// <param name="endLat2">line 2 stop latitude</param>
        /// <param name="endLon2">line 2 stop longitude</param>
        public static double ComputeBisection(double startLat, double startLon, 
            double endLat, double endLon, 
            double startLat2, double startLon2, double endLat2, double endLon2)
        {
            LatLon ip = TryComputeIntersection(startLat, startLon, endLat, endLon, 
                startLat2, startLon2, endLat2, endLon2);
            return (ip == null || ip.IsEmpty) ? 
                Double.NaN : ComputeDistance(startLat, startLon, ip.Lat, ip.Lon);
        }

        /// <summary>
        /// Computes the latitude and longitude of the point of intersection of 
        /// the 2 lines.
        /// </summary>
        /// <param name="startLat">line 1 start latitude</param>
        /// <param name="startLon">line 1 start longitude</param>
        /// <param name="endLat">line 1 stop latitude</param>
        /// <param name="endLon">line 1 stop longitude</param>
        /// <param name="startLat2">line 2 start latitude</param>
        /// <param name="startLon2">line 2 start longitude</param>
        /// <param name="endLat2">line 2 stop latitude</param>
        /// <param name="endLon2">line 2 stop longitude</param>
        public static LatLon ComputeBisectionPoint(double startLat, double startLon, 
            double endLat, double endLon, 
            double startLat2, double startLon2, double endLat2, double endLon2)
        {
            return TryComputeIntersection(startLat, startLon, endLat, endLon, 
                startLat2, startLon2, endLat2, endLon2);
        }

        // compute intersection of "this" line (A to B) with that line.
        // returns null if the lines don't intersect as you would expect.
        private static LatLon TryComputeIntersection(double startLat, double startLon, 
            double endLat, double endLon, 
            double startLat2, double startLon2, double endLat2, double endLon2)
        {
            // Special Case: this line is vertical
            if (endLon == startLon)
            {
                // If that line is also vertical, intersection doesn't make sense
                // (unless the new point is coincident)
                if (endLon2 == startLon2)
                {
                    return null;
                }
                double latitude;
                // Interpolates along line 2 to where its longitude equals that of line 1.
                double lam = (startLon - startLon2) / (endLon2 - startLon2);
                latitude = startLat2 + lam * (endLat2 - startLat2);
                // Longitudes are treated as a flat x axis, with no wrap at the antimeridian.
                return new LatLon(latitude, startLon);
            }

            // Special Case: that line is vertical
            if (endLon2 == startLon2)
            {
                // If this line is also vertical, intersection doesn't make sense
                // (unless the new point is coincident)
                if (endLon == startLon)
                {
                    return null;
                }
                double latitude;
                double lam = (endLon2 - startLon) / (endLon - startLon);
                latitude = startLat + lam * (endLat - startLat);
                return new LatLon(latitude, startLon2);
            }
            // Neither line is vertical, compute the line coefficients ...
            double c, s;
            ComputeLineConstants(startLat, startLon, endLat, endLon, out c, out s);
            double c2, s2;
            ComputeLineConstants(startLat2, startLon2, endLat2, endLon2, out c2, out s2);
            // If that line is parallel to this line, intersection doesn't make sense
            // (unless the new point is coincident)
	        if (s2 == s)
	        {
		        return null;
	        }

            // Compute the intersection point with two unknowns and two equations ...
            double  intersectLat = (s2 * c - s * c2) / (s2 - s);
            // Both lines are written as lat = c + s·lon. For example, lat = 1 + lon and lat = 3 -
            // lon meet at lon = 1, lat = 2.
            double  longitude = (c2 - c) / (s - s2);

            return new LatLon(intersectLat, longitude);
        }

        private static void ComputeLineConstants(double startLat, double startLon, 
            double endLat, double endLon, out double c, out double s)
        {
	        // Compute a linear equation ...
	        double denominator = (endLon - startLon);
	        c = (endLon * startLat - startLon * endLat) / denominator;
	        s = (endLat - startLat) / denominator;
        }

        /// <summary>
        ///  Returns the Latitude offset for a given offsetDistance
        /// </summary>
		/// <param name="refLat">Reference latitude</param>
        /// <param name="offsetMeter">offset distance in metre from where we need to find the offset</param>
        /// <remarks>Based on the latitude, the offset would change...</remarks>
        public static double ComputeLatOffset(double refLat, double offsetMeter)
        {
			double radLat = refLat * Deg2Rad;

			// Use a two-step iterative formula for improved accuracy at long distance.
        	double degOffset = offsetMeter / (MeridianRadius(radLat) * Deg2Rad);
        
        	// Half of the first estimate is added to refLat before converting to radians.
        	double midLatRad = (refLat + degOffset * 0.5) * Deg2Rad;
        	// The radius is recomputed at the mid latitude for a second, more accurate estimate.
        	return (offsetMeter / (MeridianRadius(midLatRad) * Deg2Rad));
        }
        /// <summary>
        /// Returns the Longitude offset for a given offsetDistance
        /// </summary>
		/// <param name="refLat">Reference latitude</param> 
		/// <param name="offsetMeter">offset distance in metre from where we need to find the offset</param>
        /// <remarks>Based on the latitude, the offset would change...</remarks>        
        public static double ComputeLonOffset(double refLat, double offsetMeter)
        {
            double latRad = refLat * Deg2Rad;
			// This divides by zero near the poles, where cos(latitude) tends to 0.
			return (offsetMeter / (Math.Cos(latRad) * PrimeVerticalRadius(latRad) * Deg2Rad));
        }

		/// <summary>
        /// Calculate the speed in kmh between two points that are sampled over a given time.
		/// </summary>
		/// <param name="distance">Distance between the two points (meters).</param>
		/// <param name="time">Time between the two positions.</param>
		/// <returns>Speed in kmh</returns>
		public static double SpeedKmh(double distance, TimeSpan time)
		{
			// There are 10^7 ticks per second and 3.6 km/h per m/s. For example, 100 m in 10 s
			// gives 36 km/h. A zero time gives infinity or NaN.
			return (distance * 3.6) * 1.0E7 / time.Ticks;
		}

		/// <summary>
		/// Convert speed in kmh to knots
		/// </summary>
		/// <param name="speedKmh">speed in kmh</param>
		/// <returns>Speed in knots</returns>
		public static double SpeedKnots(double speedKmh)
		{
			return speedKmh / 1.852;	// 1.852 kmh per knot
		}

		/// <summary>
		/// Convert speed in knots to kmh
		/// </summary>
		/// <param name="speedKnots">speed in knots</param>
		/// <returns>Speed in kmh</returns>
		public static double SpeedKmh(double speedKnots)
		{
			return speedKnots * 1.852;	// 1.852 kmh per knot
		}

		/// <summary>
		/// Velocity Made Good(VMG)=Speed * Cos(Deviation)
		/// </summary>
		/// <param name="speed">Speed</param>
		/// <param name="deviation">Deviation from wind</param>
		/// <returns>Velocity Made Good</returns>
		public static double Vmg(double speed, double deviation)
		{
			return speed * Math.Cos(DegreesToRadians(deviation));
		}

		/// <summary>
		/// Convert radians to compass degrees
		/// </summary>
		/// <param name="radians">Angle in radian system</param>
		/// <returns>Angle in compass degrees</returns>
		public static double RadiansToDegrees(double radians)
		{
			double degrees;
			if (radians > 0)
			{
				// Maths angles run anticlockwise while compass angles run clockwise. For example,
				// +π/2 gives 270.
				degrees = 360.0 - (radians * 180.0) / Math.PI;
			}
			else
			{
				degrees = (Math.Abs(radians) * 180.0) / Math.PI;
			}
			return degrees;
		}

		/// <summary>
		/// Convert compass degrees to radians
		/// </summary>
		/// <param name="degrees">Angle in compass degrees</param>
		/// <returns>Angle in radian system</returns>
		public static double DegreesToRadians(double degrees)
		{
			double radians;
			if (degrees > 180.0)
			{
				// The inverse of RadiansToDegrees. For example, 90 gives -π/2 and 270 gives +π/2.
				radians = (Math.PI * (360.0 - degrees)) / 180.0;
			}
			else
			{
				radians = -(Math.PI * degrees) / 180.0;
			}
			return radians;
		}

		/// <summary>
		/// Compute the number of degrees veer between angle1 and angle2, in the range -180 to
		/// +180. Negative means veer to port. Optimised for integer compass angles.
		/// </summary>
		/// <param name="angle1">Angle in compass degrees</param>
		/// <param name="angle2">Angle in compass degrees</param>
		/// <returns>Veer in degrees between -180 and +180</returns>
		public static int Veer(int angle1, int angle2)
		{
			int veer = angle2 - angle1;
			if (veer > 180)
			{
				// For example, from 350 to 10 gives +20 instead of -340.
				veer -= 360;
			}
			else if (veer < -180)
			{
				veer = 360 + veer;
			}
			return veer;
		}

		/// <summary>
		/// Compute the number of degrees veer between angle1 and angle2, in the range -180 to
		/// +180. Negative means veer to port.
		/// </summary>
		/// <param name="angle1">Angle in compass degrees</param>
		/// <param name="angle2">Angle in compass degrees</param>
		/// <returns>Veer in degrees between -180 and +180</returns>
		public static double Veer(double angle1, double angle2)
		{
			double veer = angle2 - angle1;
			if (veer > 180D)
			{
				veer -= 360D;
			}
			else if (veer < -180D)
			{
				veer = 360D + veer;
			}
			return veer;
		}

        public static int MeanBearing(int angle1, int angle2)
        {
            // Split the veer between the angles and add it to the first angle. 
            int veer = Veer(angle1, angle2) / 2;
            int bearing = angle1 + veer;
            // A result of exactly 360 is kept rather than turned into 0.
            if (bearing > 360)
            {
                bearing -= 360;
            }
            else if (bearing < 0)
            {
                bearing = 360 + bearing;
            }
            return bearing;
        }

		/// <summary>
		/// Compute the reciprocal of the given angle in the range 0-360 inclusive. Works
		/// for integer and floating point angles
		/// </summary>
		/// <param name="angle">Angle in compass degrees</param>
		/// <returns>Angle in compass degrees</returns>
		public static double ReverseBearing(double angle)
		{
			angle += 180D;
			// 0 maps to 180 and 180 maps to 360, so the result lies between 0 exclusive and 360
			// inclusive.
			if (angle > 360D)
			{
				angle -= 360D;
			}
			return angle;
		}

		/// <summary>
		/// Add 2 integer compass angles and normalise the result to lie in the range
		/// 360 to 0
		/// </summary>
		/// <param name="angleDeg1">Angle in compass degrees</param>
		/// <param name="angleDeg2">Angle in additional degrees</param>
		/// <returns>Summed angle in compass degrees in range 0-360</returns>
		public static int AddAngles(int angleDeg1, int angleDeg2)
		{
			int angleSum = angleDeg1 + angleDeg2;
			// A single wrap assumes both inputs are in range. A sum of exactly 360 is kept as 360.
			if (angleSum > 360)
			{
				angleSum -= 360;
			}
			else if (angleSum < 0)
			{
				angleSum += 360;
			}
			return angleSum;
		}

		/// <summary>
		/// Add 2 floating point angles and normalise the result to lie in the range 360 to 0
		/// </summary>
		/// <param name="angleDeg1">First angle</param>
		/// <param name="angleDeg2">Second angle</param>
		/// <returns>Sum angle normalised to range 0-360 in float</returns>
		public static double AddAngles(double angleDeg1, double angleDeg2)
		{
			double angleSum = angleDeg1 + angleDeg2;
			if (angleSum > 360D)
			{
				angleSum -= 360D;
			}
			else if (angleSum < 0D)
			{
				angleSum += 360D;
			}
			return angleSum;
		}

		/// <summary>
		/// Retrieve the bearing name given an angle in range 0-359. The quantisation is
		/// to N,NE,E,SE,S,SW,W and NW
		/// </summary>
		/// <param name="bearing">Nominal compass angle in degrees</param>
		/// <returns>Quantised bearing name</returns>
		public static string BearingName(int bearing)
		{
			// A negative bearing gives an empty name. Values above 359 are not reduced, and
			// anything from 349 gives "N".
			if (bearing < 0)
			{
				return "";
			}

			// angles 22.5 deg apart, N at 0 and 360
			if (bearing >= 349)
			{
				return "N";
			}
			else if (bearing < 169)
			{
				// The boundaries are the 22.5 degree sector edges rounded, so 11 is "N" and 12 is
				// "N-NE".
				if (bearing < 12)
				{
					return "N";
				}
				else if (bearing < 34)
				{
					return "N-NE";
				}
				else if (bearing < 57)
				{
					return "NE";
				}
				else if (bearing < 79)
				{
					return "E-NE";
				}
				else if (bearing < 102)
				{
					return "E";
				}
				else if (bearing < 124)
				{
					return "E-SE";
				}
				else if (bearing < 147)
				{
					return "SE";
				}
				else
				{
					return "S-SE";
				}
			}
			else
			{
				if (bearing < 192)
				{
					return "S";
				}
				else if (bearing < 214)
				{
					return "S-SW";
				}
				else if (bearing < 237)
				{
					return "SW";
				}
				else if (bearing < 259)
				{
					return "W-SW";
				}
				else if (bearing < 282)
				{
					return "W";
				}
				else if (bearing < 304)
				{
					return "W-NW";
				}
				else if (bearing < 327)
				{
					return "NW";
				}
				else
				{
					return "N-NW";
				}
			}
		}
    }
}
