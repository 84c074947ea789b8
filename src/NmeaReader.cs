/*
 * Turns NMEA text lines, one per call, into fields of a caller-owned LogRecordBuilder, carrying
 * the calendar date between calls through a ref DateTime. Read dispatches on the first
 * comma-separated word: position sentences fill time, position, speed and fix status; TTDEF lines
 * register custom stat definitions with StatDictionary, and sentences with registered tags are
 * decoded through them; TTMD lines set Name, Details and Color. Only a GPRMC sentence supplying
 * time, latitude, longitude and date raises NewLogRecordEvent.
 */
using System;
using System.Collections.Generic;
using SelnoRa.Framework.Geometry;

namespace SelnoRa.Framework
{
	/// <summary>
	/// Parses NMEA sentences, translating them to state information.
	/// </summary>
	public class NmeaReader
	{
        /// <summary>
        /// Set only by TTMD sentences; null until one is read.
        /// </summary>
        public string Name {get; private set;}
        public string Details { get; private set; }
        public string Color { get; private set; }

        public delegate void NewLogRecord(LogRecordBuilder record);
        public event NewLogRecord NewLogRecordEvent;

        /// <summary>
        /// Returns true for recognised or deliberately ignored sentences and false for unknown
        /// tags. date is shared across calls: a sentence with only a time keeps the day from an
        /// earlier one, and a date keeps the earlier time of day.
        /// </summary>
        public bool Read(string sentence, ref DateTime date, LogRecordBuilder record)
		{
		    string[] words = sentence.Split(',');
			switch (words[0])
			{
			    case "$GPRMC" : return ParseGPRMC(ref date, record, sentence);	// most essential sentence
			    case "$GPGGA" : return ParseGPGGA(ref date, record, sentence);	// alternate time sentence
			    case "$GPGSV" : return true;// Satellites in View
			    case "$GPGSA" : return true;// Satellites selected
			    case "$GPWPL" : return ParseGPWPL(record, sentence);
			    case "$ADPMB" : record.Poi = 1; return true;
                case "$TTDEF" : return ParseStatDef(sentence);
			    case "$TTMD" :  return ParseMetaData(sentence);
			    default:
                    // An unregistered $-tag returns false here without trying the GPRMC fallback
                    // below.
                    if (words[0].StartsWith("$"))
                    {
                        IList<StatDictionary.StatDef> statDefList = StatDictionary.FindTags(words[0].Substring(1));
                        if (statDefList.Count == 0)
                            return false;
                        return ParseCustom(statDefList, ref date, record, sentence);
                    }
			        break;
			}

            // Only first words not starting with '$' get here, e.g. "junk$GPRMC,...", which is
            // read again from the tag with '$' added.
            if (sentence.Contains("GPRMC"))
			{
				int start = sentence.IndexOf("GPRMC");
				return Read("$" + sentence.Substring(start), ref date, record);
			}

            return false;
		}

		#region private
		////////////////////////////////////////////////////////////////////////////////
		// private implementation
		////////////////////////////////////////////////////////////////////////////////

		public bool ParseGPRMC(ref DateTime date, LogRecordBuilder record, string sentence)
		{
		    // Word positions: 1 time, 2 status, 3-4 latitude, 5-6 longitude, 7 speed, 9 date; word
		    // 8 is skipped, and the checksum sits past the date.
		    string[] words = sentence.Split(',');
			int tokenCount = 0;
			tokenCount += ParseTime(ref date, record, words[1]);			// time and date
			ParseFix(record, words[2]);										// A=active, V=void
			tokenCount += ParseLatitude(record, words[3], words[4]);		// latitude
			tokenCount += ParseLongitude(record, words[5], words[6]);		// longitude
			ParseSpeed(record, words[7]);									// speed knots
			tokenCount += ParseDate(ref date, record, words[9]);			// date

			// The count is 4 only when time, latitude, longitude and date all parsed; empty fields
			// lower it and suppress the event.
			if (tokenCount == 4 && NewLogRecordEvent != null)
                NewLogRecordEvent(record);
			return true;
		}

		/// <summary>
		/// Updates time and position but never raises NewLogRecordEvent.
		/// </summary>
		bool ParseGPGGA(ref DateTime date, LogRecordBuilder record, string sentence)
		{
			string[] words = sentence.Split(',');
			ParseTime(ref date, record, words[1]);							// time
			ParseLatitude(record, words[2], words[3]);						// latitude
			ParseLongitude(record, words[4], words[5]);						// longitude
			return true;
		}

		bool ParseGPWPL(LogRecordBuilder record, string _) {record.RcrCode = LogRecord.RCR.B; return true;}

		/// <summary>
		/// Definition index i is word 1 + i, since word 0 is the tag. Date and time come from the
		/// first definitions declaring them; each parsable value sets its key, and true means at
		/// least one did.
		/// </summary>
		bool ParseCustom(IList<StatDictionary.StatDef> statDefList, ref DateTime date, LogRecordBuilder record, string sentence)
		{
		    string[] words = sentence.Split(',');
		    RemoveCksum(words);
            bool tagSet = false;
            bool alreadySetDate = false, alreadySetTime = false;
			foreach (var statDef in statDefList)
			{
				// handle date first
				if (!alreadySetDate && statDef.DateIndex >= 0 && statDef.DateIndex+1 < words.Length)
				{
					ParseDate(ref date, record, words[1 + statDef.DateIndex]);
					alreadySetDate = true;
				}
				if (!alreadySetTime && statDef.TimeIndex >= 0 && statDef.TimeIndex+1 < words.Length)
				{
					ParseTime(ref date, record, words[1 + statDef.TimeIndex]);
                    alreadySetTime = true;
				}

                if (statDef.TagIndex >= 0 && statDef.TagIndex + 1 < words.Length)
                {
                    double v = 0;
                    if (double.TryParse(words[1 + statDef.TagIndex], System.Globalization.NumberStyles.Float,
                            TtMath.NumberFormat, out v))
                    {
                        record.SetValue(statDef.Key, v);
                        tagSet = true;
                    }
                }
			}
		    return tagSet;
		}

		bool ParseStatDef(string sentence)
		{
		    string[] words = sentence.Split(',');
            RemoveCksum(words);

			// The tag plus eight fields are required; a tenth word, the default value, is optional
			// and is 0 when absent.
			if (words.Length < 9)
				return false;

			// it's easier to make a statdef than to recreate all that machinery....
			StatDictionary.StatDef statDef = new StatDictionary.StatDef();
			statDef.Key = words[1];
			statDef.Name =  words[2];
			statDef.TagName = words[3];
			statDef.TagIndex = int.Parse(words[4]);
            statDef.DateIndex = int.Parse(words[5]);
            statDef.TimeIndex = int.Parse(words[6]);
			statDef.Units = words[7];
			statDef.Format = words[8];
            if (words.Length < 10)
                statDef.DefaultValue = 0;
            else
                statDef.DefaultValue = double.Parse(words[9], TtMath.NumberFormat);
		    // Registration goes through a static StatDictionary call rather than state on this
		    // reader.
		    StatDictionary.DefineCustomStat(statDef.Key, statDef.Name, statDef.TagName, statDef.TagIndex,
		        statDef.DateIndex, statDef.TimeIndex, statDef.Units, statDef.Format, statDef.DefaultValue);
		    return true;
		}

        /// <summary>
        /// Degree digits are everything before the two minute digits ahead of the dot:
        /// "4902.8828","N" gives 49 + 2.8828/60 ≈ 49.048047, and "S" negates. Returns 1 when
        /// parsed, 0 when either field is empty.
        /// </summary>
        int ParseLatitude(LogRecordBuilder record, string word1, string word2)
		{
			if (word1 != string.Empty && word2 != string.Empty)
			{
				int deg = word1.IndexOf('.') - 2;
				double d = double.Parse(word1.Substring(0, deg), TtMath.NumberFormat);
				d += double.Parse(word1.Substring(deg), TtMath.NumberFormat) / 60.0;
				if (word2 == "S")
					d = -d;
				record.lat = d;
				return 1;
			}
            return 0;
		}

        /// <summary>
        /// "12212.0813","W" gives -(122 + 12.0813/60) ≈ -122.201355.
        /// </summary>
        int ParseLongitude(LogRecordBuilder record, string word1, string word2)
		{
			if (word1 != string.Empty && word2 != string.Empty)
			{
				int deg = word1.IndexOf('.') - 2;
				double d = double.Parse(word1.Substring(0, deg), TtMath.NumberFormat);
				d += double.Parse(word1.Substring(deg), TtMath.NumberFormat) / 60.0;
				if (word2 == "W")
					d = -d;
				record.lon = d;
				return 1;
			}
            return 0;
        }

        /// <summary>
        /// Needs at least six characters, hhmmss; digits from index 7, after the dot, are read as a
        /// whole number of milliseconds, so "033817.000" gives 03:38:17.000. The day is kept from
        /// date, and the new value has Unspecified kind.
        /// </summary>
        int ParseTime(ref DateTime date, LogRecordBuilder record, string word)
		{
			if (word.Length > 5)
			{
				int hour = int.Parse(word.Substring(0,2));
				int minute = int.Parse(word.Substring(2,2));
				int second = int.Parse(word.Substring(4,2));
				int msecond = 0;
				if (word.Length > 7)
					msecond = int.Parse(word.Substring(7));
				date = new DateTime(date.Year, date.Month, date.Day, hour, minute, second, msecond);
				record.utc = date;
                return 1;
			}
            return 0;
		}

        /// <summary>
        /// Letters other than A and V leave ValidCode unchanged.
        /// </summary>
        void ParseFix(LogRecordBuilder record, string word)
		{
			switch (word)
			{
                case "A" : record.ValidCode = LogRecord.Valid.SPS; break; 
                case "V" : record.ValidCode = LogRecord.Valid.NO_FIX; break; 
			}
		}

        /// <summary>
        /// An empty or unparsable field leaves speed unchanged; NmeaWriter applies
        /// TtMath.SpeedKnots on the way out.
        /// </summary>
        void ParseSpeed(LogRecordBuilder record, string word)
		{
			double v;
			if (double.TryParse(word, System.Globalization.NumberStyles.Float, TtMath.NumberFormat, out v))
				record.speed = TtMath.SpeedKmh(v);
		}

        /// <summary>
        /// Two-digit years 00-69 map to 2000-2069 and 70-99 map to 1970-1999, so 09 becomes 2009;
        /// the time of day already in date is kept.
        /// </summary>
        int ParseDate(ref DateTime date, LogRecordBuilder record, string word)
		{
			if (word.Length < 6)
			    return 0;

			int day = int.Parse(word.Substring(0,2));
			int month = int.Parse(word.Substring(2,2));
			int year = int.Parse(word.Substring(4,2));
            if (year < 70)
                year += 2000;
            else
                year += 1900;
			date = new DateTime(year, month, day, date.Hour, date.Minute, date.Second, date.Millisecond);
			record.utc = date;
		    return 1;
		}

		/// <summary>
		/// Name is required; Details and Color keep their earlier values when their words are
		/// missing.
		/// </summary>
		bool ParseMetaData(string sentence)
		{
			string[] words = sentence.Split(',');
            RemoveCksum(words);
            if (words.Length > 1)
                Name = words[1];
            else
                return false;
            if (words.Length > 2)
                Details = words[2];
            if (words.Length > 3)
                Color = words[3];
		    return true;
		}

		/// <summary>
		/// Changes the array in place, so the caller's words lose the "*hh" suffix.
		/// </summary>
		void RemoveCksum(string[] words)
		{
			int lastWordIdx = words.Length -1;
			string lastWord = words[lastWordIdx];
			int cksumSep = lastWord.IndexOf('*');
			if (cksumSep != -1)
				words[lastWordIdx] = lastWord.Substring(0, cksumSep);
		}
		#endregion
	}
}
