/*
 * Checks the navigation maths: distance, bearing and destination under each distance method,
 * coordinate parsing and formatting, line intersection, unit conversions and compass arithmetic.
 * The distance method and the lat/lon format are global settings that tests here change. The class
 * keeps their old values in fields and restores them in Dispose. Figures are compared to a set
 * number of decimals through Assert.Equal's precision argument, so a change of formula shows up as
 * a wrong digit.
 */
using System;
using SelnoRa.Framework;
using SelnoRa.Framework.Geometry;
using Xunit;

namespace SelnoRa.Tests
{
    public class TtMathTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a fresh instance for each test, so these fields hold the settings as they
        /// were before that test ran.
        /// </summary>
        private readonly Settings.DistCalculationMethod _method = Settings.DistanceCalculationMethod;
        private readonly Settings.LatLonFormat _format = Settings.DefaultLatLonFormat;

        public void Dispose()
        {
            Settings.DistanceCalculationMethod = _method;
            Settings.DefaultLatLonFormat = _format;
        }

        [Fact]
        public void DistanceBearingAndDestinationAgree()
        {
            Settings.DistanceCalculationMethod = Settings.DistCalculationMethod.Default;
            double lat, lon;
            // Goes 1000 m out on bearing 60 and measures back. Over so short a leg, the reverse
            // bearing is expected to be 60 + 180 = 240 to one decimal.
            TtMath.ComputeLatLon(50.77, -1.30, 1000, 60, out lat, out lon);

            Assert.Equal(1000, TtMath.ComputeDistance(50.77, -1.30, lat, lon), 0);
            Assert.Equal(60, TtMath.ComputeAngle(50.77, -1.30, lat, lon), 1);
            Assert.Equal(240, TtMath.ComputeAngle(lat, lon, 50.77, -1.30), 1);
            // A start at 0,0 is taken as missing data, whatever the method
            Assert.Equal(0, TtMath.ComputeDistance(0, 0, 50.8, -1.0));
        }

        [Theory]
        [InlineData(Settings.DistCalculationMethod.Default, 48623.1857)]
        [InlineData(Settings.DistCalculationMethod.Haversine, 48622.9770)]
        [InlineData(Settings.DistCalculationMethod.Legacy, 48456.2370)]
        [InlineData(Settings.DistCalculationMethod.Karney, 48622.9317)]
        public void EachMethodGivesItsOwnDistance(Settings.DistCalculationMethod method, double expected)
        {
            Settings.DistanceCalculationMethod = method;

            Assert.Equal(expected, TtMath.ComputeDistance(50.5, -1.5, 50.8, -1.0), 4);
        }

        [Fact]
        public void KarneyInverseMatchesPublishedFigures()
        {
            Settings.DistanceCalculationMethod = Settings.DistCalculationMethod.Karney;

            Assert.Equal(5551759.400, TtMath.ComputeDistance(40.6, -73.8, 51.6, -0.5), 3);
            Assert.Equal(51.1988828456, TtMath.ComputeAngle(40.6, -73.8, 51.6, -0.5), 8);
            // Nearly antipodal, so the astroid start is used; a 0,0 start needs the direct call
            Assert.Equal(19936288.579, TtMath.ComputeKarneyDistance(0, 0, 0.5, 179.5), 3);
            // ComputeAngle is expected to give a real bearing from a 0,0 start, so the
            // missing-data rule is tested only for distance.
            Assert.Equal(25.6718728683, TtMath.ComputeAngle(0, 0, 0.5, 179.5), 8);
            Assert.Equal(7220.356, TtMath.ComputeDistance(-33.9, 151.2, -33.95, 151.25), 3);
            Assert.Equal(140.1987146383, TtMath.ComputeAngle(-33.9, 151.2, -33.95, 151.25), 8);
            // Identical points give exactly zero, not a tiny remainder.
            Assert.Equal(0, TtMath.ComputeDistance(-33.9, 151.2, -33.9, 151.2));
        }

        [Theory]
        [InlineData(40.6, -73.8, 51.1988828456, 5551759.400, 51.6, -0.5)]
        [InlineData(-33.9, 151.2, 225, 50000, -34.2181394995, 150.8163209716)]
        public void KarneyDirectMatchesPublishedFigures(double lat1, double lon1, double azi1, double s12, double lat2, double lon2)
        {
            Settings.DistanceCalculationMethod = Settings.DistCalculationMethod.Karney;
            double lat, lon;

            TtMath.ComputeLatLon(lat1, lon1, s12, azi1, out lat, out lon);

            Assert.InRange(lat - lat2, -1e-8, 1e-8);
            Assert.InRange(lon - lon2, -1e-8, 1e-8);
        }

        [Theory]
        [InlineData("51 30.0 S", -51.5)]
        [InlineData("-51 30.0", -51.5)]
        [InlineData("N 49.25", 49.25)]
        [InlineData("91", double.NaN)]
        [InlineData("ab N", double.NaN)]
        public void ParseLat(string text, double expected)
        {
            // Degrees and minutes combine as 51 + 30/60 = 51.5. An S or a leading minus makes it
            // negative, and the hemisphere letter may come first. 91 is beyond the pole, and a
            // non-number gives NaN.
            Assert.Equal(expected, TtMath.ParseLat(text), 9);
        }

        [Theory]
        [InlineData("1 15 W", -1.25)]
        [InlineData("-1 15", -1.25)]
        [InlineData("122 12.0 E", 122.2)]
        [InlineData("181", double.NaN)]
        public void ParseLon(string text, double expected)
        {
            // 15 minutes add 0.25 and 12.0 minutes add 0.2; W or a minus gives the west sign, and
            // 181 is out of range.
            Assert.Equal(expected, TtMath.ParseLon(text), 9);
        }

        [Fact]
        public void FormatsLatLonInTheChosenFormat()
        {
            Settings.DefaultLatLonFormat = Settings.LatLonFormat.DegreesPlusDecimalMinutes;
            // 0.5125 degrees × 60 = 30.75 minutes, shown with four decimals and S in place of the
            // sign. The report form shows three decimals.
            Assert.Equal("51 30.7500 S", TtMath.FormatLatitude(-51.5125));
            Assert.Equal("1 15.000 W", TtMath.FormatLongitudeForReport(-1.25));

            Settings.DefaultLatLonFormat = Settings.LatLonFormat.DecimalDegrees;
            // Decimal degrees keep the sign and six decimals.
            Assert.Equal("-51.512500", TtMath.FormatLatitude(-51.5125));
        }

        [Fact]
        public void IntersectsLinesAndRefusesParallelOnes()
        {
            // lat = 1 + lon and lat = 3 - lon meet at lon 1, lat 2
            LatLon ip = TtMath.ComputeBisectionPoint(1, 0, 3, 2, 3, 0, 1, 2);
            Assert.Equal(2, ip.Lat, 9);
            Assert.Equal(1, ip.Lon, 9);

            // Both calls use parallel pairs: two lines that both rise one degree of lat per degree
            // of lon, then two meridians. NaN is the result when lines do not meet.
            Assert.True(double.IsNaN(TtMath.ComputeBisection(50, -1, 51, 0, 50, -0.5, 51, 0.5)));
            Assert.True(double.IsNaN(TtMath.ComputeBisection(50, -1, 51, -1, 50, 0, 51, 0)));
        }

        [Fact]
        public void UnitsSpeedsVmgVeerAndBearingNames()
        {
            // 100 ft is 30.48 m. 100 m in 10 s is 10 m/s, or 36 km/h. 18.52 km/h is 10 knots. VMG
            // is 10 × cos 60 = 5.
            Assert.Equal(30.48, TtMath.LengthMeter(100), 2);
            Assert.Equal(1.0, TtMath.LengthNMFromMeter(1852));
            Assert.Equal(36, TtMath.SpeedKmh(100, TimeSpan.FromSeconds(10)), 9);
            Assert.Equal(10, TtMath.SpeedKnots(18.52), 9);
            Assert.Equal(5, TtMath.Vmg(10, 60), 9);
            // Veer is the signed shortest turn, +20 clockwise across north and −20 back. The mean
            // of 350 and 30 is 10, not 190.
            Assert.Equal(20, TtMath.Veer(350, 10));
            Assert.Equal(-20.0, TtMath.Veer(10.0, 350.0));
            Assert.Equal(10, TtMath.MeanBearing(350, 30));
            // Compass degrees run clockwise, radians anticlockwise
            Assert.Equal(-1.5707963268, TtMath.DegreesToRadians(90), 9);
            // One radian is about 57.2958 degrees; flipped to clockwise and wrapped, it reads 360
            // − 57.2958 = 302.7042.
            Assert.Equal(302.7042204869, TtMath.RadiansToDegrees(1), 9);
            Assert.Equal(10, TtMath.AddAngles(350, 20));
            // Sums wrap into 0–360, so 350 + 20 is 10, and longitude wraps so 190 becomes −170.
            Assert.Equal(-170, TtMath.NormalizeLongitude(190), 9);
        }

        [Theory]
        [InlineData(11, "N")]
        [InlineData(12, "N-NE")]
        [InlineData(200, "S-SW")]
        [InlineData(350, "N")]
        [InlineData(-1, "")]
        public void BearingName(int bearing, string name)
        {
            // 11 still reads N and 12 already reads N-NE. 350 wraps back to N, and a negative
            // bearing gives an empty name.
            Assert.Equal(name, TtMath.BearingName(bearing));
        }
    }
}
