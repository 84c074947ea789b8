using System;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class NmeaTests
    {
        [Fact]
        public void ReadsRmcIntoRecord()
        {
            var reader = new NmeaReader();
            var builder = new LogRecordBuilder(0, true);
            LogRecord record = null;
            reader.NewLogRecordEvent += b => record = b.Build();
            DateTime date = DateTime.MinValue;

            Assert.True(reader.Read("$GPRMC,033817.000,A,4902.8828,N,12212.0813,W,005.0,005.9,090109,017.8,E*5E", ref date, builder));

            Assert.NotNull(record);
            Assert.Equal(new DateTime(2009, 1, 9, 3, 38, 17), record.utc);
            Assert.Equal(49.04805, record.lat, 5);
            Assert.Equal(-122.201355, record.lon, 5);
            Assert.Equal(9.26, record.speed, 5);
            Assert.True(record.IsValid);
        }
    }
}
