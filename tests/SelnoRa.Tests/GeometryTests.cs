/*
 * Checks LineGeometry's distances from a start line, and KalmanFilter's smoothing of a bank of
 * values, against hand-worked numbers. All line tests share one line that runs west to east, so
 * each sign and end check is read against that direction. Each Kalman test builds its own filter.
 */
using System;
using SelnoRa.Framework;
using SelnoRa.Framework.Geometry;
using Xunit;

namespace SelnoRa.Tests
{
    public class LineGeometryTests
    {
        // A start line about 700 m long running east along latitude 50
        private readonly LineGeometry _line = new LineGeometry(new LatLon(50, 0), new LatLon(50, 0.01));

        [Fact]
        public void MeasuresPointsAgainstTheLine()
        {
            Assert.True(_line.IsValid);
            // The four-number constructor gives the same line as the LatLon pair. Its length is
            // 717.0 m to one decimal, so at 50 N each 0.001 degree of longitude along it is about
            // 71.7 m.
            Assert.Equal(717.0, new LineGeometry(50, 0, 50, 0.01).Length, 1);
            // 0.001 degrees of latitude north of the middle of the line
            Assert.Equal(111.229, _line.SideDistance(50.001, 0.005), 3);
            // This is half of the 717 m length, because the point lies level with the middle of
            // the line.
            Assert.Equal(358.5, _line.AlongDistance(50.001, 0.005), 1);
        }

        [Theory]
        [InlineData(50.001, 0.005, true, true)]    // north of the line, between the ends
        [InlineData(49.999, 0.005, false, true)]   // south of the line
        [InlineData(50.001, 0.0102, true, false)]  // beyond the east end
        [InlineData(50.001, -0.0002, true, false)] // behind the west end
        public void SideAndEnds(double lat, double lon, bool left, bool withinEnds)
        {
            // A positive side distance marks the north side, which is the left when going east
            // from the first point.
            Assert.Equal(left, _line.SideDistance(lat, lon) > 0);
            Assert.Equal(withinEnds, _line.WithinEnds(lat, lon, 0));
        }

        [Fact]
        public void WithinEndsAllowsTheTolerance()
        {
            // Longitude 0.0102 is 0.0002 degrees past the east end, about 14.3 m at 71.7 m per
            // 0.001 degree. A 10 m tolerance therefore excludes it and a 20 m tolerance includes
            // it.
            Assert.False(_line.WithinEnds(50, 0.0102, 10));
            Assert.True(_line.WithinEnds(50, 0.0102, 20));
        }

        [Fact]
        public void TriangleDistanceIsPositiveOnlyInsideTheMarksTriangle()
        {
            // The mark lies 1 km south of the middle of the line
            double markLat = 49.991, markLon = 0.005;

            // A point just south of the middle lies between the line and the mark. A point north
            // of the line, or south of the west end, lies outside the triangle and gives a
            // negative result.
            Assert.True(_line.TriangleDistance(49.999, 0.005, markLat, markLon) > 0);
            Assert.True(_line.TriangleDistance(50.001, 0.005, markLat, markLon) < 0);
            Assert.True(_line.TriangleDistance(49.999, 0.0, markLat, markLon) < 0);
            // With the mark on the line's own latitude beyond the east end, the result is
            // double.MinValue rather than a distance.
            Assert.Equal(double.MinValue, _line.TriangleDistance(49.999, 0.005, 50, 0.02));
        }
    }

    public class KalmanTests
    {
        [Fact]
        public void SmoothsEachValueOfTheBank()
        {
            var filter = new KalmanFilter(2);
            filter.Settings = new KalmanSettings(0.01, 0.01, 1);
            for (int i = 0; i < 200; i++)
            {
                // Two hundred predict-and-correct rounds with constant measurements let both
                // values settle to six decimal places.
                filter.Predict(1);
                filter.CorrectMulti(new[] { 10.0, -4.0 });
            }
            double[] values = filter.GetMulti(2);
            Assert.Equal(10, values[0], 6);
            Assert.Equal(-4, values[1], 6);

            // A step in the measurement is followed only part of the way at once
            filter.Predict(1);
            filter.Correct(20);
            // From 10, a measurement of 20 moves the value only part of the way, so it lands
            // strictly between the two.
            Assert.InRange(filter.Get(), 12, 18);
        }

        [Fact]
        public void CorrectWeighsTheMeasurementOfTheFirstState()
        {
            var filter = new KalmanFilter(1);
            filter.Settings = new KalmanSettings(0.01, 0.01, 1);
            filter.Predict(1);
            // The state starts at 0, so the result is the gain times 10: 4.01 / 5.01 is about
            // 0.8004, giving about 8.004.
            filter.Correct(10);
            // Predicted P00 is 4.01, so the gain is 4.01 / (4.01 + R)
            Assert.Equal(10 * 4.01 / 5.01, filter.Get(), 9);
        }

        [Fact]
        public void NoiseSettingsAreClampedAndResetTheModels()
        {
            var settings = new KalmanSettings();
            Assert.Equal(1, settings.ProcessNoise);
            settings.ProcessNoise = 29;
            Assert.Equal(29, settings.ProcessNoise);
            settings.MeasurementNoise = 29;
            Assert.Equal(29, settings.MeasurementNoise);
            settings.ProcessNoise = 250;
            settings.MeasurementNoise = 0;
            // ProcessNoise 250 comes back as 1.0 in both parts of Q, and MeasurementNoise 0 comes
            // back as an R of 0.01, so both setters clamp.
            Assert.Equal(1.0, settings.Q.x);
            Assert.Equal(1.0, settings.Q.y);
            Assert.Equal(0.01, settings.R);

            var filter = new KalmanFilter(1);
            filter.Set(5);
            // Assigning Settings resets the filter, dropping the 5 set just before.
            filter.Settings = settings;
            Assert.Equal(0, filter.Get());
        }

        [Fact]
        public void CorrectIgnoresAnIndexOutsideTheBank()
        {
            var filter = new KalmanFilter(1);
            // Correct ignores an index outside the bank, while Get with the same index throws.
            filter.Correct(5, 3);
            Assert.Equal(0, filter.Get());
            Assert.Throws<IndexOutOfRangeException>(() => filter.Get(3));
        }
    }
}
