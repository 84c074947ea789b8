/*
 * Base for readers of plain-text tables whose columns are aligned with spaces. ReadScStream skips
 * blank lines, passes '#' lines to NewComment, takes the first other line as the header and
 * derives each column's start offset from it, then cuts every later line at those offsets and
 * hands the trimmed values to NewLine. Either callback returning false stops reading. In Mixed
 * mode only the first fixedColumnCount columns are cut by position; the rest are split on spaces.
 */
using System.Collections.Generic;
using System.IO;
using SelnoRa.Framework.Geometry;

namespace SelnoRa.Framework
{
    public abstract class SpacedColumnReader
    {
        public enum ColumnType {LeftAligned, RightAligned, Mixed}

        /// <summary>
        /// Mixed uses the left-aligned header rules.
        /// </summary>
        ColumnType _columnType;
        int _fixedColumnCount; // used when ColumnType.Mixed

        protected SpacedColumnReader(ColumnType columnType, int fixedColumnCount = 0) 
        {
            _columnType = columnType; 
            _fixedColumnCount = fixedColumnCount;
        }

        protected abstract bool NewLine(List<string> data, object userData);
        protected virtual bool NewComment(string line, object userData) {return true;}
        /// <summary>
        /// Parallel lists: _offsets[i] is where column _headers[i] starts in every row.
        /// </summary>
        List<string> _headers = new List<string>();
        List<int> _offsets = new List<int>();

        /// <summary>
        /// Headers are reset on each call, so one instance can read several streams. Trailing
        /// spaces are trimmed first, which lets BuildHeaders close the last column at the end of
        /// the header line.
        /// </summary>
        protected void ReadScStream(TextReader scStream, object userData)
        {
            _headers.Clear();
            string line;
            while ((line = scStream.ReadLine()) != null)
            {
                line = line.TrimEnd();
                if (string.IsNullOrEmpty(line))
                    continue;
                if (line.TrimStart()[0] == '#')
                {
                    if (!NewComment(line.TrimStart(), userData))
                        break;
                    continue;
                }
                if (_headers.Count == 0)
                    BuildHeaders(line);
                else {
                    if (!ReadLine(line, userData))
                        break;
                }
            }
        }

        /// <summary>
        /// Looks a column up by header text; returns null when there is no such header.
        /// </summary>
        protected string GetValue(List<string> data, string key)
        {
            int idx = _headers.IndexOf(key);
            if (idx == -1)
                return null;
            return data[idx];
        }

        protected List<string> Headers { get { return _headers; } }

        #region private
        /// <summary>
        /// Left-aligned columns start where a word starts; right-aligned ones end where a word
        /// ends. The last column runs to the end of each row.
        /// </summary>
        void BuildHeaders(string headerLine)
        {
            _headers.Clear();
            _offsets.Clear();

            // Left-aligned: "Time   Lat  Lon" gives offsets 0, 7 and 12. Right-aligned: "  Time
            // Lat" gives 0 and 6, each column starting just after the previous header ends.
            int startIdx = 0;
            bool tokenSpace = false;
            for (int ii = 0; ii < headerLine.Length; ++ii)
            {
                if (!tokenSpace && headerLine[ii] != ' ')
                {
                    tokenSpace = true;
                    // The prefix check stops the first word from opening an empty column before
                    // it.
                    if (headerLine.Substring(0, ii).Trim().Length != 0 && _columnType != ColumnType.RightAligned)
                    {
                        _offsets.Add(startIdx);
                        _headers.Add(headerLine.Substring(startIdx, ii - startIdx).Trim());
                        startIdx = ii;
                    }
                }
                else if (tokenSpace && headerLine[ii] == ' ')
                {
                    tokenSpace = false;
                    if (ii != 0 && _columnType == ColumnType.RightAligned)
                    {
                        _offsets.Add(startIdx);
                        _headers.Add(headerLine.Substring(startIdx, ii - startIdx).Trim());
                        startIdx = ii;
                    }
                }
            }
            if (tokenSpace)
            {
                _offsets.Add(startIdx);
                _headers.Add(headerLine.Substring(startIdx).Trim());
            }
        }

        bool ReadLine(string line, object userData)
        {
            List<string> data = new List<string>();
            for (int ii = 0; ii < _headers.Count; ++ii)
            {
                int start = _offsets[ii];
                if (_columnType != ColumnType.Mixed || ii < _fixedColumnCount)
                {
                    // Each fixed column runs to the next column's offset, or to the end of the row
                    // for the last column.
                    int end = ii + 1 < _headers.Count ? _offsets[ii + 1] : line.Length;
                    // A row that ends before a fixed column ends (the last one: before it starts)
                    // is skipped but reading continues.
                    if (line.Length < end || end < start)
                        return true;
                    data.Add(line.Substring(start, end - start).Trim());
                }
                else
                {
                    // Words from this column's offset on fill the remaining columns in order;
                    // extra words are dropped, and a short row gives fewer values than headers.
                    string[] words = line.Substring(start).Split(' ');
                    foreach (string word in words)
                    {
                        string copy = word.Trim();
                        if (copy.Length != 0)
                        {
                            data.Add(copy);
                            if (data.Count == Headers.Count)
                                break;
                        }
                    }
                    break;
                }
            }
            // NewLine's result decides whether reading goes on.
            return NewLine(data, userData);
        }
        #endregion
    }
}
