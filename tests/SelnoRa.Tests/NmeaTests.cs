/*
 * Drives NmeaReader, NmeaWriter and NmeaCoder with hand-written and self-written sentences. The
 * cases are RMC into LogRecord, written RMC read back, checksum checks, custom stat definitions
 * and tags, metadata, and other sentence kinds. ReadOne wires NewLogRecordEvent to capture the
 * built record, so a record appears only when the reader decides a sentence completes one. The ref
 * date passed to Read supplies the day for sentences that carry only a time.
 */
using System;
using System.Collections.Generic;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class NmeaTests
    {
        private const string Rmc = "$GPRMC,033817.000,A,4902.8828,N,12212.0813,W,005.0,005.9,090109,017.8,E*7F";

        /// <summary>
        /// A fresh reader is made unless one is passed in. The record stays null if no event fires.
        /// </summary>
        private static LogRecord ReadOne(string sentence, NmeaReader reader = null)
        {
            reader = reader ?? new NmeaReader();
            LogRecord record = null;
            reader.NewLogRecordEvent += b => record = b.Build();
            DateTime date = DateTime.MinValue;
            reader.Read(sentence, ref date, new LogRecordBuilder(0, true));
            return record;
        }

        [Fact]
        public void ReadsRmcIntoRecord()
        {
            // 4902.8828 N is 49 degrees plus 2.8828 minutes, about 49.048047. 12212.0813 W turns
            // negative, about -122.201355. A speed of 5.0 knots is 9.26 km/h, and the date field
            // 090109 is read as day, month, year.
            LogRecord record = ReadOne(Rmc);

            Assert.NotNull(record);
            Assert.Equal(new DateTime(2009, 1, 9, 3, 38, 17), record.utc);
            Assert.Equal(49.04805, record.lat, 5);
            Assert.Equal(-122.201355, record.lon, 5);
            Assert.Equal(9.26, record.speed, 5);
            Assert.True(record.IsValid);
        }

        [Fact]
        public void WrittenRmcReadsBack()
        {
            LogRecord record = ReadOne("$GPRMC,101502.250,V,0507.5000,S,00130.0000,E,6.5,,311215,,*00");

            // The record from a V-status sentence is written and read again, so the round trip
            // must keep the no-fix code, the milliseconds and the hemisphere signs.
            string sentence = NmeaWriter.EncodeGPRMC(record);
            LogRecord copy = ReadOne(sentence);

            string id;
            string[] words;
            Assert.True(NmeaCoder.Decode(ref sentence, out id, out words));
            Assert.Equal("GPRMC", id);
            Assert.Equal(new DateTime(2015, 12, 31, 10, 15, 2, 250), copy.utc);
            // 0507.5000 S is 5 degrees 7.5 minutes south, which is -5.125. 00130.0000 E is 1.5.
            Assert.Equal(-5.125, copy.lat, 9);
            Assert.Equal(1.5, copy.lon, 9);
            Assert.Equal(record.speed, copy.speed, 3);
            Assert.Equal(LogRecord.Valid.NO_FIX, copy.ValidCode);
        }

        [Theory]
        [InlineData(Rmc, true)]
        [InlineData("$GPRMC,033817.000,A,4902.8828,N,12212.0813,W,005.0,005.9,090109,017.8,E*7E", false)]
        [InlineData("$GPRMC,033817.000,A", false)]
        [InlineData("", false)]
        [InlineData("$*00", true)]
        public void Checksums(string sentence, bool valid)
        {
            string cmd;
            // Three cases fail: a changed checksum digit, a sentence cut short before its
            // checksum, and an empty string. In "$*00" the empty body XORs to 0, so it passes.
            Assert.Equal(valid, NmeaCoder.Decode(ref sentence, out cmd));
        }

        [Fact]
        public void EncodeAppendsTheChecksumOfTheBody()
        {
            string sentence = NmeaCoder.Encode("TTMD", new[] { "a", "b", "c" });
            // The checksum is the XOR of every character between $ and *. TTMD XORs to 0x09, and
            // the commas and a, b and c bring it to 0x45.
            Assert.Equal("$TTMD,a,b,c*45", sentence);
        }

        [Fact]
        public void RmcWithoutADateFiresNoEvent()
        {
            var reader = new NmeaReader();
            var builder = new LogRecordBuilder(0, true);
            bool fired = false;
            reader.NewLogRecordEvent += b => fired = true;
            DateTime date = DateTime.MinValue;

            // With the date field empty, Read still returns true and updates the builder's
            // position, but fires no record event.
            Assert.True(reader.Read("$GPRMC,033817.000,A,4902.8828,N,12212.0813,W,005.0,005.9,,017.8,E*00", ref date, builder));
            Assert.False(fired);
            Assert.Equal(49.04805, builder.lat, 5);
        }

        [Fact]
        public void CustomStatDefinitionAndTagRoundTrip()
        {
            var def = new StatDictionary.StatDef
            {
                Key = "HEELNMEA", Name = "Heel", TagName = "TTHEEL", TagIndex = 1, DateIndex = -1, TimeIndex = 0,
                Units = "deg", Format = "F1", DefaultValue = 0
            };
            var reader = new NmeaReader();
            DateTime date = new DateTime(2016, 6, 14);
            // Reading the sentence made by EncodeStatDef registers the definition, which is what
            // lets FindTags find TTHEEL below. StatDictionary is process-wide, so the definition
            // stays for later tests.
            Assert.True(reader.Read(NmeaWriter.EncodeStatDef(def), ref date, new LogRecordBuilder(0, true)));

            var builder = new LogRecordBuilder(0, true);
            builder.utc = new DateTime(2016, 6, 14, 12, 0, 5);
            builder.SetValue("HEELNMEA", 12.5);
            List<StatDictionary.StatDef> defs = new List<StatDictionary.StatDef>(StatDictionary.FindTags("TTHEEL"));
            string sentence = NmeaWriter.EncodeCustomStats(defs, builder.Build());

            var read = new LogRecordBuilder(1, false);
            // The time goes in field 0 and the value in field 1, as TimeIndex and TagIndex say,
            // with eight decimals.
            Assert.StartsWith("$TTHEEL,120005.000,12.50000000*", sentence);
            Assert.True(reader.Read(sentence, ref date, read));
            Assert.Equal(12.5, read.value("HEELNMEA"));
            // With DateIndex -1 the sentence carries no date, so the day comes from the ref date
            // passed to Read.
            Assert.Equal(new DateTime(2016, 6, 14, 12, 0, 5), read.utc);
            // LongName joins the name and the units in parentheses.
            Assert.Equal("Heel (deg)", StatDictionary.GetDefs("HEELNMEA").LongName);
        }

        [Fact]
        public void MetaDataRoundTrip()
        {
            var reader = new NmeaReader();
            DateTime date = DateTime.MinValue;

            string sentence = NmeaWriter.EncodeMetaData("Club, race 3", "Light airs", "Red,Blue");

            Assert.True(reader.Read(sentence, ref date, new LogRecordBuilder(0, true)));
            // Commas would split NMEA fields, so the comma in the name reads back as a space and
            // the one in the colour as a hyphen.
            Assert.Equal("Club  race 3", reader.Name);
            Assert.Equal("Light airs", reader.Details);
            Assert.Equal("Red-Blue", reader.Color);
        }

        [Fact]
        public void OtherSentencesUpdateTheRecord()
        {
            var reader = new NmeaReader();
            var builder = new LogRecordBuilder(0, true);
            DateTime date = new DateTime(2016, 6, 14);

            Assert.True(reader.Read("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47", ref date, builder));
            // 4807.038 N is 48 degrees 7.038 minutes, which is 48.1173. 01131.000 E is 11 degrees
            // 31 minutes, about 11.516667. GGA carries only a time, which joins the ref date.
            Assert.Equal(48.1173, builder.lat, 4);
            Assert.Equal(11.516667, builder.lon, 6);
            Assert.Equal(new DateTime(2016, 6, 14, 12, 35, 19), builder.utc);

            Assert.True(reader.Read("$ADPMB,1*00", ref date, builder));
            // PMB sets the point of interest from its field. A WPL then sets the RCR code to B and
            // the POI to StartLine.
            Assert.Equal(1, builder.Poi);
            Assert.True(reader.Read("$GPWPL,4807.038,N,01131.000,E,WPTNME*5C", ref date, builder));
            Assert.Equal(LogRecord.RCR.B, builder.RcrCode);
            Assert.Equal((int)LogRecord.POI.StartLine, builder.Poi);

            // An unknown sentence kind makes Read return false. Text ahead of the $ still lets the
            // RMC yield a record.
            Assert.False(reader.Read("$GPXYZ,1,2*00", ref date, builder));
            Assert.NotNull(ReadOne("xx" + Rmc));
        }
    }
}
