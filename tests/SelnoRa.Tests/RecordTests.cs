/*
 * Checks LogRecord, LogRecordBuilder and LogTotals with short hand-made tracks. Records come from
 * builders, through Record or ToBuilder. A LogTotals is started on a first record, fed with Add
 * and closed with Complete, and each record then holds the totals as they stood when it was added.
 * Custom stats defined in StatDictionary last for the whole process, so records built before a
 * definition still read its default. Tack and leg deviations are set on completed totals and drive
 * their tack, aspect and VMG.
 */
using System;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class RecordTests
    {
        private static readonly DateTime Start = new DateTime(2016, 6, 14, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Only the record with index 0 passes true as the builder's second argument. The distance
        /// values are what the totals add up.
        /// </summary>
        private static LogRecord Record(int index, double lat, double lon, double speed, int seconds, double distance)
        {
            var builder = new LogRecordBuilder(index, index == 0);
            builder.lat = lat;
            builder.lon = lon;
            builder.speed = speed;
            builder.utc = Start.AddSeconds(seconds);
            builder.distance = distance;
            return builder.Build();
        }

        [Fact]
        public void TotalsACourseOverItsRecords()
        {
            LogRecord a = Record(0, 50.0, -1.0, 10, 0, 0);
            LogRecord b = Record(1, 50.001, -1.0, 0, 10, 111.2);
            LogRecord c = Record(2, 50.002, -1.0, 12, 20, 111.2);

            // a starts the totals, b is added and c completes them; c is the record that then
            // holds the finished totals.
            var totals = new LogTotals(LogRecord.Total.Course, a);
            totals.Add(b);
            totals.Complete(c);

            Assert.Same(totals, c.GetTotals(LogRecord.Total.Course));
            Assert.True(totals.IsComplete);
            // Distance sums the record distances: 0 + 111.2 + 111.2 = 222.4. Time runs from a to
            // c, 20 s. Speed is 222.4 m in 20 s, about 40.03 km/h. The bearing is 0 because the
            // longitude never changes.
            Assert.Equal(222.4, totals.Distance, 9);
            Assert.Equal(TimeSpan.FromSeconds(20), totals.Time);
            Assert.Equal(222.4 * 3.6 / 20, totals.SpeedKmh, 9);
            Assert.Equal(0, totals.Bearing, 6);
            // The minimum and maximum come from the record speeds: 0 at b and 12 at c.
            Assert.Equal(0, totals.MinSpeedKmh);
            Assert.Equal(12, totals.MaxSpeedKmh);
            // 0.002 degrees of latitude at 50 N
            Assert.Equal(222.46, totals.DirectDistance, 2);
            // b keeps the totals as they stood when it was added
            Assert.Equal(111.2, b.GetTotals(LogRecord.Total.Course).Distance, 9);
            Assert.False(b.GetTotals(LogRecord.Total.Course).IsComplete);
            // b took part in no leg totals, so asking for them gives null.
            Assert.Null(b.GetTotals(LogRecord.Total.Leg));
        }

        [Fact]
        public void CompletedTotalsRefuseMoreRecords()
        {
            LogRecord a = Record(0, 50.0, -1.0, 10, 0, 0);
            LogRecord b = Record(1, 50.001, -1.0, 10, 10, 111.2);
            var totals = new LogTotals(LogRecord.Total.Tack, a);
            totals.Complete(b);

            // After Complete, both Add and Complete throw, so totals can be closed only once.
            Assert.Throws<InvalidOperationException>(() => totals.Add(b));
            Assert.Throws<InvalidOperationException>(() => totals.Complete(b));
        }

        [Fact]
        public void ReadsAStatDefinedAfterTheRecordWasBuilt()
        {
            LogRecord record = Record(0, 50.0, -1.0, 10, 0, 0);
            StatDictionary.DefineCustomStat("LATESTAT", "Late", "LATE", 0, -1, -1, "", "F1", 7);

            // The record was built before LATESTAT existed, yet it reads the stat's default of 7.
            Assert.Equal(7, record.value("LATESTAT"));
            LogRecordBuilder builder = record.ToBuilder();
            builder.SetValue("LATESTAT", 3);
            Assert.Equal(3, builder.Build().value("LATESTAT"));
            // The indexer formats the value with the stat's F1 format.
            Assert.Equal("3.0", builder.Build()["LATESTAT"]);
        }

        [Fact]
        public void CustomTotalsArePaddedForStatsNotInUse()
        {
            StatDictionary.DefineCustomStat("PADUNUSED", "Unused", "PADU", 0, -1, -1, "", "F1", 0);
            StatDictionary.DefineCustomStat("PADUSED", "Used", "PADV", 0, -1, -1, "", "F1", 0);
            LogRecordBuilder builder = Record(0, 50.0, -1.0, 10, 0, 0).ToBuilder();
            LogRecord a = builder.Build();
            builder.SetValue("PADUSED", 4);
            builder.utc = Start.AddSeconds(10);
            LogRecord b = builder.Build();
            builder.SetValue("PADUSED", 6);
            builder.utc = Start.AddSeconds(20);
            LogRecord c = builder.Build();

            var totals = new LogTotals(LogRecord.Total.Leg, a);
            totals.Add(b);
            totals.Complete(c);

            // a, b and c carry 0, 4 and 6 for PADUSED, and the expected 5 equals the mean of 4 and
            // 6.
            Assert.Equal(5, totals.GetCustomTotal("PADUSED"));
            Assert.Equal(0, totals.GetCustomTotal("PADUNUSED"));
            // A stat never set on any record reads 0, and so does SPEED.
            Assert.Equal(0, totals.GetCustomTotal("SPEED"));
        }

        [Theory]
        [InlineData(-1, LogTotals.Tack.Port, LogTotals.Aspect.Unknown, -15, 0)]
        [InlineData(0, LogTotals.Tack.Port, LogTotals.Aspect.Close, -15, 0)]
        [InlineData(160, LogTotals.Tack.Starboard, LogTotals.Aspect.Reach, 0, 15)]
        [InlineData(220, LogTotals.Tack.Starboard, LogTotals.Aspect.Run, 0, 15)]
        public void TackDeviationWithAndWithoutWind(int windBearing, LogTotals.Tack tack, LogTotals.Aspect aspect, double port, double stbd)
        {
            double lat, lon;
            // The end point is 500 m from the start at bearing 45, so the track's bearing is 45
            // degrees.
            TtMath.ComputeLatLon(50, -1, 500, 45, out lat, out lon);
            var totals = new LogTotals(LogRecord.Total.Tack, Record(0, 50, -1, 10, 0, 0));
            totals.Complete(Record(1, lat, lon, 10, 180, 500));

            // Only the wind bearing changes between cases. A bearing of -1 gives an Unknown
            // aspect, yet still a port tack and a -15 deviation.
            totals.SetTackDeviation(30, windBearing);

            Assert.Equal(tack, totals.SailingTack);
            Assert.Equal(aspect, totals.SailingAspect);
            Assert.Equal(port, totals.PortDeviation, 1);
            Assert.Equal(stbd, totals.StbdDeviation, 1);
            // 500 m in 3 min is 10 km/h; 15 degrees off the tack gives 10 cos 15
            Assert.Equal(9.66, totals.VmgKmh, 2);
        }

        [Fact]
        public void LegVmgScalesSpeedByDirectOverSailedDistance()
        {
            var totals = new LogTotals(LogRecord.Total.Leg, Record(0, 50, -1, 10, 0, 0));
            // Before SetLegDeviation, the VMG equals the plain sailed speed.
            totals.Complete(Record(1, 50.001, -1, 10, 100, 200));
            // 200 m sailed in 100 s is 7.2 km/h
            Assert.Equal(7.2, totals.VmgKmh, 9);

            // 111.23 m direct over 200 m sailed
            totals.SetLegDeviation(-20, 30, 90);
            // 7.2 times 111.23 / 200 is about 4.004 km/h.
            Assert.Equal(4.00, totals.VmgKmh, 2);
            Assert.Equal("Reach", totals.AspectString());
        }

        [Fact]
        public void RecordVmgFollowsTheLegBearing()
        {
            LogRecordBuilder builder = Record(0, 50, -1, 10, 0, 0).ToBuilder();
            builder.Bearing = 100;
            // Without a leg bearing, the VMG is the full speed of 10.
            Assert.Equal(10, builder.Build().VmgKmh, 9);

            builder.LegBearing = 40;
            LogRecord record = builder.Build();
            Assert.Equal(60, record.Deviation, 9);
            // A leg bearing of 40 against a bearing of 100 is a 60 degree deviation, and 10 cos 60
            // is 5.
            Assert.Equal(5, record.VmgKmh, 9);
        }

        [Fact]
        public void BoundaryRecordMarksTheStartLine()
        {
            var builder = new LogRecordBuilder(3, false);
            builder.Poi = 2;
            builder.RcrCode = LogRecord.RCR.B;
            // A POI of 2 with RCR code B comes out as StartLine, and the RCR column shows the
            // code's letter.
            Assert.Equal((int)LogRecord.POI.StartLine, builder.Build().Poi);
            Assert.Equal("B", builder.Build()["RCR"]);
        }

        [Theory]
        [InlineData("2016-06-14", "12:30:15")]
        [InlineData("14/06/2016", "12:30:15")]
        [InlineData("2016-06-14T12:30:15Z", "")]
        [InlineData("2016-06-14 12:30:15", "")]
        public void BuilderSetsDateAndTimeFromText(string date, string time)
        {
            var builder = new LogRecordBuilder(0, false);
            builder.Millisecond = 250;
            // Millisecond is set before the date and survives it. Text holding both date and time,
            // in ISO form with T and Z or with a space, sets both at once.
            builder.SetDate(date);
            if (time.Length > 0)
            {
                builder.SetTime(time);
            }
            Assert.Equal(new DateTime(2016, 6, 14, 12, 30, 15, 250), builder.utc);
        }

        [Fact]
        public void BuilderKeepsTheDateForAnImpossibleDay()
        {
            var builder = new LogRecordBuilder(0, false);
            builder.SetDate("2016-06-14");
            // Day 32 cannot be a date, so the date from the earlier call stays.
            builder.SetDate("32/06/2016");
            Assert.Equal(new DateTime(2016, 6, 14), builder.utc.Date);
        }
    }
}
