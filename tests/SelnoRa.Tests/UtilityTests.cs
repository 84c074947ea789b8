/*
 * Holds small xUnit classes for the framework utilities: reports written with XSL, JSON text, date
 * and Unix-time conversion, the expiring cache, formatting in the user's units, safe truncation
 * and the TestResult tally. Classes that change global Settings keep the old values in fields and
 * restore them in Dispose, which xUnit runs after each test. The XSL tests write real files under
 * ReportsDir, and the TestResult test sends Console output to a StringWriter so it can check the
 * printed summary.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Framework.Json;
using Xunit;

namespace SelnoRa.Tests
{
    public class XslTests
    {
        /// <summary>
        /// Text output from the race root: Winner followed by the boat element's value.
        /// </summary>
        private const string Sheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
            "<xsl:output method=\"text\"/><xsl:template match=\"/race\">Winner: <xsl:value-of select=\"boat\"/></xsl:template></xsl:stylesheet>";

        private static XmlDocument Race()
        {
            var document = new XmlDocument();
            document.LoadXml("<race><boat>Alpha</boat></race>");
            return document;
        }

        [Fact]
        public void WritesTheReportAndANumberedOneWhenTheFileIsHeld()
        {
            string sheet = TrackLibrary.ReportsDir + "race.xsl";
            File.WriteAllText(sheet, Sheet);
            string output = TrackLibrary.ReportsDir + "race.txt";

            // When the output file is free, the ref argument comes back unchanged and the file
            // holds the transformed text.
            XslTransformer.Transform(Race(), sheet, ref output);
            Assert.Equal("Winner: Alpha", File.ReadAllText(output));

            string second = output;
            // Opening without sharing holds the file, so the second transform must write
            // elsewhere. It reports race1.txt back through its ref argument.
            using (new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                XslTransformer.Transform(Race(), sheet, ref second);
            }
            Assert.EndsWith("race1.txt", second);
            Assert.Equal("Winner: Alpha", File.ReadAllText(second));
        }

        [Fact]
        public void MissingStyleSheetThrows()
        {
            string output = TrackLibrary.ReportsDir + "none.txt";
            // A missing stylesheet is expected to surface as FileNotFoundException, not as an
            // empty report.
            Assert.Throws<FileNotFoundException>(() => XslTransformer.Transform(Race(), TrackLibrary.ReportsDir + "none.xsl", ref output));
        }
    }

    public class JsonTests
    {
        [Fact]
        public void WritesMapsArraysStringsAndInts()
        {
            var map = new JsonMap();
            // The quote, backslash and newline must come out escaped as \", \\ and \n.
            map.Members["name"] = new JsonString("Bo \"Peep\"\\\n");
            map.Members["n"] = new JsonInt(3);
            map.Members["tags"] = JsonArray.FromListString(new[] { "a", "b" });
            map.Members["none"] = new JsonString(null);
            map.Members["empty"] = new JsonArray();

            // The expected text writes members in the order they were set and separates them with
            // a comma and a space. The int is written as the quoted string "3", a null string as
            // "", and an empty array as [].
            Assert.Equal("{\"name\":\"Bo \\\"Peep\\\"\\\\\\n\", \"n\":\"3\", \"tags\":[\"a\", \"b\"], \"none\":\"\", \"empty\":[]}", map.String());
        }
    }

    public class DateTests
    {
        [Theory]
        [InlineData("2010-05-01T10:00:00+02:00", 8, 0, 0)]
        [InlineData("2010-05-01T10:00:00-0500", 15, 0, 0)]
        [InlineData("2010-05-01T10:00:00+05", 5, 0, 0)]
        [InlineData("2010/05/01T10:00:00.250Z", 10, 0, 250)]
        [InlineData("2010-05-01T23:30:00-01:00", 24, 30, 0)]
        [InlineData("2010-05-01T10:00:07", 10, 0, 7000)]
        public void IsoTextToUtc(string text, int hour, int minute, int millisecond)
        {
            // Hours are added after midnight, so 23:30 at −01:00 gives 24 hours and 30 minutes,
            // which rolls into the next day at 00:30.
            DateTime expected = new DateTime(2010, 5, 1, 0, minute, 0, DateTimeKind.Utc).AddHours(hour).AddMilliseconds(millisecond);
            DateTime utc = DateUtils.DateFromDateTimeString(text);
            Assert.Equal(expected, utc);
            Assert.Equal(DateTimeKind.Utc, utc.Kind);
        }

        [Fact]
        public void TextWithoutATimeGivesABlankDate()
        {
            // A date with no time part is expected to give default(DateTime), not that day at
            // midnight.
            Assert.Equal(new DateTime(), DateUtils.DateFromDateTimeString("2010-05-01"));
        }

        [Fact]
        public void IntervalText()
        {
            // A single number means hours. In 1:xx the unreadable minutes are dropped, which
            // leaves one hour.
            Assert.Equal(new TimeSpan(1, 2, 3), DateUtils.RefIntervalFromTimeString("1:02:03"));
            Assert.Equal(new TimeSpan(5, 0, 0), DateUtils.RefIntervalFromTimeString("5"));
            Assert.Equal(new TimeSpan(1, 0, 0), DateUtils.RefIntervalFromTimeString("1:xx"));
            // Under an hour the short form is minutes and seconds. Passing false forces hours, and
            // a negative span takes a leading minus.
            Assert.Equal("05:03", DateUtils.ShortStringFromInterval(new TimeSpan(0, 5, 3)));
            Assert.Equal("00:05:03", DateUtils.ShortStringFromInterval(new TimeSpan(0, 5, 3), false));
            Assert.Equal("-01:02:03", DateUtils.ShortStringFromInterval(-new TimeSpan(1, 2, 3)));
        }

        [Fact]
        public void UnixSecondsAndMilliseconds()
        {
            var utc = new DateTime(2016, 6, 14, 12, 0, 0, 250, DateTimeKind.Utc);

            // Whole seconds drop the 250 ms, so going back from seconds loses them, while going
            // back from milliseconds round-trips exactly.
            Assert.Equal(1465905600, utc.ToUxTimeUtc());
            Assert.Equal(1465905600250, utc.ToUxTimeMsUtc());
            Assert.Equal(utc, DateUtils.FromUxTimeMsUtc(utc.ToUxTimeMsUtc()));
            Assert.Equal(utc.AddMilliseconds(-250), DateUtils.FromUxTimeUtc(utc.ToUxTimeUtc()));
            Assert.Equal("2016-06-14T12:00:00.250Z", utc.UtcToStringWithMs());

            DateTime parsed;
            Assert.True(DateUtils.TryParse("2016-06-14T12:00:00Z", out parsed));
            Assert.Equal(utc.AddMilliseconds(-250), parsed);
        }
    }

    public class CacheTests
    {
        [Fact]
        public void KeepsAndReplacesEntries()
        {
            // A one-minute lifetime and room for three entries.
            var cache = new Cache<string, int>(TimeSpan.FromMinutes(1), 3);
            cache.Add("a", 1);
            cache.Add("b", 2);
            // Adding an existing key replaces its value instead of keeping both.
            cache.Add("a", 3);

            Assert.Equal(3, cache.Get("a"));
            Assert.Equal(2, cache.Get("b"));
            cache.Invalidate("b");
            // A missing entry reads as the type's default, 0 for int.
            Assert.Equal(0, cache.Get("b"));
        }

        [Fact]
        public void EntriesExpireByAge()
        {
            var cache = new Cache<string, string>(TimeSpan.FromMilliseconds(50), 3);
            cache.Add("a", "x");
            // Sleeping 120 ms against a 50 ms lifetime leaves room for timer slack before the
            // entry is expected gone.
            Thread.Sleep(120);

            Assert.Null(cache.Get("a"));
        }

        [Fact]
        public void OldestIsDroppedWhenFull()
        {
            var cache = new Cache<int, string>(TimeSpan.FromMinutes(1), 2);
            cache.Add(1, "one");
            cache.Add(2, "two");
            // With room for two, the third Add pushes out key 1, the first one added.
            cache.Add(3, "three");

            Assert.Null(cache.Get(1));
            Assert.Equal("two", cache.Get(2));
            Assert.Equal("three", cache.Get(3));
        }
    }

    public class TtUtilsTests : IDisposable
    {
        private readonly Settings.LengthUnits _lengthUnits = Settings.DefaultLengthUnits;
        private readonly double _length = Settings.DefaultLength;
        private readonly Settings.SpeedUnits _speedUnits = Settings.DefaultSpeedUnits;

        public void Dispose()
        {
            Settings.DefaultLengthUnits = _lengthUnits;
            Settings.DefaultLength = _length;
            Settings.DefaultSpeedUnits = _speedUnits;
        }

        [Theory]
        [InlineData(Settings.LengthUnits.Meter, 9999, "9999m", 9999)]
        [InlineData(Settings.LengthUnits.Meter, 12345, "12.3km", 12345)]
        [InlineData(Settings.LengthUnits.Meter, 123456, "123km", 123456)]
        [InlineData(Settings.LengthUnits.Feet, 5, "16ft", 16.4041995)]
        [InlineData(Settings.LengthUnits.Feet, 914.4, "1000yrd", 3000)]
        [InlineData(Settings.LengthUnits.Feet, 3704, "2.000nm", 12152.231)]
        [InlineData(Settings.LengthUnits.Feet, 37040, "20.0nm", 121522.31)]
        public void LengthsInTheUsersUnits(Settings.LengthUnits units, double metres, string text, double localized)
        {
            Settings.DefaultLengthUnits = units;

            Assert.Equal(text, TtUtils.FormatDistance(metres));
            Assert.Equal(localized, TtUtils.LocalizedDistance(metres), 2);
        }

        [Theory]
        [InlineData(Settings.SpeedUnits.Knots, 10)]
        [InlineData(Settings.SpeedUnits.Mph, 11.5078)]
        [InlineData(Settings.SpeedUnits.Kmh, 18.52)]
        public void SpeedsInTheUsersUnits(Settings.SpeedUnits units, double localized)
        {
            Settings.DefaultSpeedUnits = units;

            // Input is km/h: 18.52 km/h is 10 knots or about 11.5078 mph. Converting back is
            // expected to return the original to nine decimals.
            Assert.Equal(localized, TtUtils.LocalizedSpeed(18.52), 3);
            Assert.Equal(18.52, TtUtils.SpeedKmhFromLocalizedSpeed(TtUtils.LocalizedSpeed(18.52)), 9);
        }

        [Fact]
        public void TruncatesWithoutSplittingASurrogatePair()
        {
            Assert.Equal("abc", TtUtils.Truncate("abcdef", 3));
            // Cutting at 3 would split the emoji's surrogate pair, so the text is cut to 2. Null
            // passes through, and a limit of 0 gives an empty string.
            Assert.Equal("ab", TtUtils.Truncate("ab\uD83D\uDE00", 3));
            Assert.Equal("ab", TtUtils.Truncate("ab", 3));
            Assert.Null(TtUtils.Truncate(null, 3));
            Assert.Equal("", TtUtils.Truncate("abc", 0));
        }
    }

    public class TestResultTests
    {
        [Fact]
        public void TalliesAndPrintsTheResults()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Output is captured for the text checks below. The finally block restores the console
            // even if a call throws.
            Console.SetOut(output);
            var result = new TestResult("tally");
            try
            {
                var child = new TestResult("child");
                child.test(true);
                child.test(false, "why");
                // Adding the child folds in its one pass and one fail. With the parent's own pass
                // and fail, that makes 2 of 4, or 50%.
                result.add(child);
                result.pass();
                result.fail();
                result.printSummary();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(2, result.passCount);
            Assert.Equal(2, result.failCount);
            string text = output.ToString();
            // The captured text should include the failure with its reason and the child's own
            // line. It should end with a dashed rule and then the parent's total.
            Assert.Contains(" FAIL ", text);
            Assert.Contains(": why", text);
            Assert.Contains("child: 1 / 2 = 50%", text);
            Assert.EndsWith("---------------------------" + Environment.NewLine + "tally: 2 / 4 = 50%" + Environment.NewLine, text);
        }
    }
}
