/*
 * Runs the delimited reader, its file helper and the spaced-column reader over small sample texts
 * and checks the rows that come out. Rows and Columns subclass the readers only to feed a string
 * through the stream methods from their constructors and keep every row that NewLine hands over.
 * The cases cover comment and blank lines, upper-cased headers with the index column dropped, the
 * separator chosen from the header, and cells cut by left, right or mixed alignment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class TableTests
    {
        private class Rows : CsvReader
        {
            public readonly List<List<string>> Data = new List<List<string>>();

            public Rows(string text, bool ignoreIndex = true) : base(ignoreIndex)
            {
                ReadCsvStream(new StringReader(text), null);
            }

            protected override bool NewLine(int index, List<string> data, object userData)
            {
                Data.Add(data);
                // Returning false ends the read. In the index test the header Stop matches the key
                // STOP, and the first row's empty cell is not null, so only one row is read.
                return GetValue(data, "STOP") == null;
            }
        }

        private class Columns : SpacedColumnReader
        {
            public readonly List<List<string>> Data = new List<List<string>>();

            public Columns(ColumnType type, string text, int fixedColumnCount = 0) : base(type, fixedColumnCount)
            {
                ReadScStream(new StringReader(text), null);
            }

            public List<string> Names { get { return Headers; } }

            protected override bool NewLine(List<string> data, object userData)
            {
                Data.Add(data);
                return true;
            }
        }

        [Fact]
        public void ReadsADelimitedFile()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "track.csv");
            // The sample has a leading comment, a blank line, a header with a trailing separator,
            // a quoted cell, a short row, a row with one extra field and a trailing comment.
            File.WriteAllText(path, "# exported track\n\nIndex;Time;Speed;Note;\n0;12:00:00;5.5;\"start\"\n1;12:00:05\n2;12:00:10;6.0;x;extra\n# end\n");

            var csv = new CsvReaderHelper(path);

            // Comments are kept in file order, and the header is expected upper-cased with Index
            // and the empty trailing header left out.
            Assert.Equal(new[] { "# exported track", "# end" }, csv.Comments);
            Assert.Equal(new[] { "TIME", "SPEED", "NOTE" }, csv.Headers);
            // The short second row is dropped, quotes are stripped and the surplus field is cut,
            // which leaves two rows of three cells.
            Assert.Equal(2, csv.Data.Length);
            Assert.Equal(new[] { "12:00:00", "5.5", "start" }, csv.Data[0]);
            Assert.Equal(new[] { "12:00:10", "6.0", "x" }, csv.Data[1]);

            // Column 1 counts after Index is removed, so SPEED goes from the headers and from
            // every row.
            csv.DeleteColumn(1);
            Assert.Equal(new[] { "TIME", "NOTE" }, csv.Headers);
            Assert.Equal(new[] { "12:00:10", "x" }, csv.Data[1]);
        }

        [Theory]
        [InlineData("A:B,C\n1:2,3", new[] { "1:2", "3" })]
        [InlineData("A-B\n1-2", new[] { "1", "2" })]
        public void SeparatorComesFromTheHeader(string text, string[] row)
        {
            // With header A:B,C the comma is the separator and 1:2 stays whole; with A-B the dash
            // splits the row.
            Assert.Equal(row, new Rows(text).Data[0]);
        }

        [Fact]
        public void IndexColumnIsKeptWhenAskedAndANewLineCanStopTheRead()
        {
            // With ignoreIndex false the Index value 1 stays as the first cell.
            var rows = new Rows("Index,Stop\n1,\n2,\n", false);

            Assert.Single(rows.Data);
            Assert.Equal(new[] { "1", "" }, rows.Data[0]);
        }

        [Fact]
        public void ReadsLeftAlignedColumns()
        {
            var table = new Columns(SpacedColumnReader.ColumnType.LeftAligned,
                "# boats\nBOAT     CLASS  SAIL\nAlpha    Laser  12345\nBeta Two Topper 54321\nGamma    Laser  12\nCut\n");

            Assert.Equal(new[] { "BOAT", "CLASS", "SAIL" }, table.Names);
            Assert.Equal(3, table.Data.Count);
            Assert.Equal(new[] { "Alpha", "Laser", "12345" }, table.Data[0]);
            Assert.Equal(new[] { "Beta Two", "Topper", "54321" }, table.Data[1]);
            Assert.Equal(new[] { "Gamma", "Laser", "12" }, table.Data[2]);
        }

        [Fact]
        public void ReadsRightAlignedColumns()
        {
            var table = new Columns(SpacedColumnReader.ColumnType.RightAligned,
                "LAP   TIME\n  1  612.5\n 12   98.0\n");

            Assert.Equal(new[] { "LAP", "TIME" }, table.Names);
            Assert.Equal(2, table.Data.Count);
            Assert.Equal(new[] { "1", "612.5" }, table.Data[0]);
            Assert.Equal(new[] { "12", "98.0" }, table.Data[1]);
        }

        [Fact]
        public void ReadsMixedColumns()
        {
            var table = new Columns(SpacedColumnReader.ColumnType.Mixed,
                "Name      Sail Crew\nAlpha     12 3 spare\nBo Peep   5   4\n", 1);

            Assert.Equal(new[] { "Alpha", "12", "3" }, table.Data[0]);
            Assert.Equal(new[] { "Bo Peep", "5", "4" }, table.Data[1]);
        }
    }
}
