/*
 * Reads delimited text line by line and hands each data line to a subclass. Blank lines are
 * skipped and lines starting with '#' go to NewComment. The first other line becomes the
 * upper-cased header list, and every later line goes to NewLine as a list of fields. Either
 * callback can stop the read by returning false. BuildHeaders stores the separator and the header
 * positions in fields, and ReadLine uses them for every data line.
 */
using System.Collections.Generic;
using System.IO;

namespace SelnoRa.Framework
{
	public abstract class CsvReader
	{
		/// <summary>
		/// Checked in this order, and the first one present in the header line wins, so "A;B-C"
		/// splits on ';'.
		/// </summary>
		private static readonly char[] _possibleSepChars = new[] { ',', ';', ':', '-' };

		private char[] _sep;
		private readonly List<string> _headers = new List<string>();
		private int _indexIndex = -1;
		private bool _ignoreIndex;

		protected CsvReader(bool ignoreIndex = true)
		{
			_ignoreIndex = ignoreIndex;
		}

		public void ReadCsvStream(TextReader csvStream, object userData)
		{
			string line;
			int index = 0;
			
			_headers.Clear();
			while ((line = csvStream.ReadLine()) != null)
			{
				line = line.Trim();
				if (string.IsNullOrEmpty(line))
				{
					continue; // completely skip empty lines
				}
				if (line[0] == '#')
				{
					if (!NewComment(line, userData))
					{
						return; // comment aborted the read
					}
					// ignore but do not abort for default comment handling
				}
				else if (_headers.Count == 0)
				{
					BuildHeaders(line);
				}
				else if (!ReadLine(index++, line, userData))
				{
					return; // new line handling aborted the read
				}
			}
		}

		protected abstract bool NewLine(int index, List<string> data, object userData);

		protected virtual bool NewComment(string line, object userData)
		{
			// default comment handling does nothing and continues the read/parse process
			return true;
		}

		/// <summary>
		/// Headers are stored upper-case, so key must be upper-case to match; an unknown key gives
		/// null.
		/// </summary>
		protected string GetValue(List<string> data, string key)
		{
			var index = _headers.IndexOf(key);
			return (index == -1) ? null : data[index];
		}

		protected List<string> Headers
		{
			get { return _headers; }
		}

		public void InsertHeader(int ix, string header)
		{
			_headers.Insert(ix, header);
		}

		private void BuildHeaders(string headerLine)
		{
			_headers.Clear();
			foreach (var possibleSepChar in _possibleSepChars)
			{
				if (headerLine.IndexOf(possibleSepChar) != -1)
				{
					_sep = new[] { possibleSepChar };
					break;
				}
			}
			// With no separator found, the headers stay empty, so the next non-comment line is
			// tried as the header again.
			if (_sep == null)
			{
				return; // nothing to split
			}
			var values = headerLine.Split(_sep);
			for (int i = 0; i < values.Length; i++)
			{
				var trimmedValue = values[i].Trim().ToUpper();
				if (i + 1 == values.Length && string.IsNullOrEmpty(trimmedValue))
				{
					return; // do not add the last empty field
				}
				// An INDEX column is remembered by position and left out of the headers, so
				// ReadLine drops the same column.
				if (_ignoreIndex && trimmedValue == "INDEX")
				{
					_indexIndex = i;
				}
				else
				{
					_headers.Add(trimmedValue);
				}
			}
		}

		private bool ReadLine(int index, string line, object userData)
		{
			var values = line.Split(_sep);
			var data = new List<string>();
			var i = 0;
			foreach (var val in values)
			{
				// Fields are delivered as soon as their count matches the header count, and extra
				// trailing fields are ignored. With INDEX at 0 and headers NAME,TIME, the line "3,
				// Bob, 12" gives [Bob, 12].
				if (i++ != _indexIndex)
				{
					data.Add(val.Trim(new[] { ' ', '"' }));
				}
				if (data.Count == _headers.Count)
				{
					return NewLine(index, data, userData);
				}
			}
			return true;
		}
	}
}
