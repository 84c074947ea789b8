/*
 * Loads a whole CSV file when constructed and keeps its comment lines and data rows in memory. The
 * base reader parses the stream and calls NewLine for each row and NewComment for each comment,
 * and these append to the two lists. DeleteColumn later edits the headers and rows in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SelnoRa.Framework
{
    public class CsvReaderHelper : CsvReader
    {
        public CsvReaderHelper(String csvPath)
            : base(true)
        {
            this._csvPath = csvPath;
            // The file is read at once, so a missing or locked file makes the constructor throw.
            ReadCsvData();
        }

        public String CsvPath { get { return _csvPath; } }

        public String[] Comments { get { return _comments.ToArray(); } }

        /// <summary>
        /// ToArray copies only the outer array. The row lists inside are the same objects that
        /// DeleteColumn edits.
        /// </summary>
        public List<String>[] Data { get { return _data.ToArray(); } }

        public new List<String> Headers { get { return base.Headers; } }

        public void DeleteColumn(int colIx)
        {
            // Headers returns the base class's own list, so this removal changes the headers the
            // base reader holds. Every row must have at least colIx + 1 cells, or RemoveAt throws.
            Headers.RemoveAt(colIx);

            foreach (List<String> row in _data)
            {
                row.RemoveAt(colIx);
            }
        }

        private void ReadCsvData()
        {
            _comments.Clear();
            _data.Clear();

            using (FileStream stream = new FileStream(_csvPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader sreader = new StreamReader(stream))
                {
                    base.ReadCsvStream(sreader, null);
                }
            }
        }

        protected override bool NewLine(int index, List<String> data, object userData)
        {
            _data.Add(data);
            return true;
        }

        protected override bool NewComment(string line, object userData)
        {
            _comments.Add(line);
            return true;
        }

        private String _csvPath;
        private List<String> _comments = new List<String>();
        private List<List<String>> _data = new List<List<String>>();
    }

}
