/*
 * Builds one log record by accumulating position, time, status codes and a stats array laid out by
 * StatDictionary, then hands itself to the LogRecord constructor in Build. A builder starts empty
 * from an index and start flag, or is seeded from an existing LogRecord, taking its stats, codes
 * and the three totals. Named stats are reached through indices looked up once per builder, and
 * any other stat goes through value and SetValue by key. SetValue grows the array when a key's
 * index lies past its end. Milliseconds are held apart in _ms and folded into _utc lazily by
 * ApplyMilliseconds whenever the time is read or set from a string.
 */
using System;

namespace SelnoRa.Framework {
    public class LogRecordBuilder {

        private DateTime _utc;
        /// <summary>
        /// Milliseconds waiting to be added to _utc. It is reset to 0 once applied, so it is never
        /// added twice.
        /// </summary>
        private int _ms;

        private int _latIx;
        private int _lonIx;
        private int _distIx;
        private int _speedIx;
        private int _bearingIx;
        private int _legBearingIx;
        private int _veerIx;
        private int _distanceToFinishIx;
        private int _distanceToMarkIx;

        /// <summary>
        /// When false, LegBearing reads the bearing stat instead of the stored leg bearing.
        /// </summary>
        private bool _legBearingSet;
        private bool _isStart;
        private int _index;
        private int _poi;

        /// <summary>
        /// Stats array indexed by StatDictionary positions; the cached indices below address it
        /// directly.
        /// </summary>
        private double[] _stats = StatDictionary.InitialiseStats(null);
        private LogRecord.Valid _valid = LogRecord.Valid.SPS;
        private LogRecord.RCR _rcr = LogRecord.RCR.T;

        // deviation records
        private LogTotals[] _logTotals = new LogTotals[3];  // index: 0 Tack, 1 Leg, 2 Course

        public LogRecordBuilder(int index, bool isStartRecord) {
            _index = index;
            _isStart = isStartRecord;
            // Runs in both constructors so every typed property below can index _stats without a
            // dictionary lookup.
            CacheStatIndices();
        }

        public LogRecordBuilder(LogRecord record) {
            _index = record.index;
            _isStart = record.IsStart;
            _poi = record.Poi;

            _valid = record.ValidCode;
            _rcr = record.RcrCode;

            _utc = record.utc;
            _legBearingSet = record.LegBearingSet;

            _stats = record.CopyStats();

            // Fills slots in the order given by the field comment: Tack, Leg, Course.
            _logTotals[0] = record.GetTotals(LogRecord.Total.Tack);
            _logTotals[1] = record.GetTotals(LogRecord.Total.Leg);
            _logTotals[2] = record.GetTotals(LogRecord.Total.Course);
            CacheStatIndices();
        }

        /// <summary>
        /// Looks up the position of each named stat once; the typed properties depend on these
        /// being set before use.
        /// </summary>
        private void CacheStatIndices() {
            _latIx = StatDictionary.Index("LATITUDE");
            _lonIx = StatDictionary.Index("LONGITUDE");
            _distIx = StatDictionary.Index("DISTANCE");
            _speedIx = StatDictionary.Index("SPEED");
            _bearingIx = StatDictionary.Index("BEARING");
            _legBearingIx = StatDictionary.Index("LEGBEARING");
            _veerIx = StatDictionary.Index("VEER");
            _distanceToFinishIx = StatDictionary.Index("D2F");
            _distanceToMarkIx = StatDictionary.Index("D2M");
        }

        public LogRecord Build() {
            // Passes this builder to the LogRecord constructor, which takes its state from it.
            return new LogRecord(this);
        }

        // Properties    

        public bool IsStart { 
            get { return _isStart; } 
            set { _isStart = value; }
        }

        public int Poi { 
            get { return _poi; }
            set { _poi = value; }
        }

        public int index { 
            get { return _index; } 
            set { _index = value; }
        }

        public double value(string key) {
            int index = StatDictionary.Index(key);
            // A stat registered after this array was sized has an index past its end; its
            // definition's default is returned instead of reading out of range.
            if (index < _stats.Length) {
                return _stats[index];
            }
            StatDictionary.StatDef def = StatDictionary.GetDefs(key);
            return def.DefaultValue;
        }

        public double lat { 
            get { return _stats[_latIx]; } 
            set { _stats[_latIx] = value; } 
        }

        public double lon { 
            get { return _stats[_lonIx]; }
            set { _stats[_lonIx] = value; }
        }

        public double distance { 
            get { return _stats[_distIx]; } 
            set { _stats[_distIx] = value; }
        }

        public double speed {
            get {
                double val = _stats[_speedIx];
                // A stored -1 is reported as 0 speed.
                return val == -1 ? 0 : val;
            } 
            set { _stats[_speedIx] = value; }
        }

        public DateTime utc {
            get {
                // Folds any pending milliseconds in first, so a value given to Millisecond shows
                // up in the returned time.
                ApplyMilliseconds();
                return _utc;
            } 
            set {_utc = value; }
        }
         
        public double Bearing { 
            get { return _stats[_bearingIx]; }
            set { _stats[_bearingIx] = value; }
        }

        public double LegBearing {
            // Until LegBearing is assigned, or after ClearLegBearing, this returns the current
            // bearing.
            get {return _legBearingSet ? _stats[_legBearingIx] : _stats[_bearingIx]; }
            set { 
                _legBearingSet = true;
                _stats[_legBearingIx] = value;
            }
        }

        public void ClearLegBearing() {
            // Only the flag is cleared; the old leg bearing stays in _stats but is no longer read.
            _legBearingSet = false;
        }

        public double Veer { 
            get { return _stats[_veerIx]; }
            set { _stats[_veerIx] = value; }
        }

        public double DistanceToFinish { 
            get { return _stats[_distanceToFinishIx]; }
            set { _stats[_distanceToFinishIx] = value; }
        }

        public double DistanceToMark {
            get { return _stats[_distanceToMarkIx]; }
            set { _stats[_distanceToMarkIx] = value; }
        }

        public int Count {
            // count of all non-default values
            get {
                // Adds 2 when _utc holds a real timestamp, so 5 non-default stats plus a timestamp
                // give 7. The default DateTime has year 1 and fails the test.
                int count = StatDictionary.NonDefaultCount(_stats);
                if (_utc.Year > 1990) {
                    count += 2;
                }
                return count;
            }
        }

        public bool IsValid {
            // Requires both coordinates to differ from the -1 sentinel, a year after 1990 and a
            // fix status other than NO_FIX.
            get { return lat != -1 && lon != -1 && _utc.Year > 1990 && _valid != LogRecord.Valid.NO_FIX;}
        }

        public bool HasLatLon {
            get { return _stats[_latIx] != -1 && _stats[_lonIx] != -1;}
        }

        public void SetValue(string key, int value) {
            SetValue(key, (double)value);
        }

        public void SetValue(string key, double value) {
            StatDictionary.StatDef def = StatDictionary.GetDefs(key);
            // The first non-default value for a stat marks it in use in the shared StatDictionary;
            // writing its default leaves it unmarked.
            if (!def.InUse) {
                if (value != def.DefaultValue) {
                    StatDictionary.SetInUse(key);
                }
            }

            // Grows the array, seeded with the current values, when the stat's index is past its
            // end.
            if (_stats.Length <= def.Index) {
                _stats = StatDictionary.InitialiseStats(_stats);
            }
            _stats[def.Index] = value;
        }

        public LogRecord.Valid ValidCode {
            get {return _valid;}
            set { _valid = value; }
        }

        public LogRecord.RCR RcrCode {
            get {return _rcr;}
            set { 
                _rcr = value;
                // RCR code B also sets the point of interest to StartLine; other codes leave _poi
                // as it was.
                if (_rcr == LogRecord.RCR.B) {
                    _poi = (int)LogRecord.POI.StartLine;
                }
            }
        }

        /// <summary>
        /// Strings of 19 characters or more are treated as full timestamps. Otherwise the position
        /// of the separator picks the order: at position 4 it is year first, elsewhere day first.
        /// Unparsable input leaves the date unchanged, and the time of day is kept.
        /// </summary>
        public void SetDate(string dateString) {
            if (dateString.Length >= 19) {
                SetDateTime(dateString);
                return;
            }

            DateTime date;
            char sep = '/';
            if (dateString.Contains("-")) {
                sep = '-';
            }
            int year, month, day;
            try {
                // Both branches expect two separators. If a separator is missing, IndexOf gives -1
                // and Substring throws, which the catch below turns into a silent return.
                int sepIx = dateString.IndexOf(sep);
                if (sepIx == 4) { // YYYY-mm-dd
                    year = Int32.Parse(dateString.Substring(0, sepIx));
                    int dateSep = dateString.IndexOf(sep, sepIx + 1);
                    month = Int32.Parse(dateString.Substring(sepIx + 1, dateSep - sepIx - 1));
                    day = Int32.Parse(dateString.Substring(dateSep + 1));
                }
                else { // dd-mm-YYYY as used by various serial formats
                    day = Int32.Parse(dateString.Substring(0, sepIx));
                    int dateSep = dateString.IndexOf(sep, sepIx + 1);
                    month = Int32.Parse(dateString.Substring(sepIx + 1, dateSep - sepIx - 1));
                    year = Int32.Parse(dateString.Substring(dateSep + 1));
                }
                // Out-of-range month or day values throw here and are caught the same way.
                date = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
            }
            catch (Exception) {
                return;
            }

            // Only the date part changes; the time of day already in _utc is kept.
            _utc = DateUtils.AddTimeSpan(date.Date, DateUtils.GetTimeOfDay(_utc));
        }

        public void SetTime(string timeString) {
            if (timeString.Length >= 19) {
                SetDateTime(timeString);
                return;
            }

            TimeSpan timeOfDay = DateUtils.RefIntervalFromTimeString(timeString);
            // Keeps the current date and replaces the time of day, then adds any pending
            // milliseconds.
            _utc = DateUtils.AddTimeSpan(_utc.Date, timeOfDay);
            ApplyMilliseconds();
        }

        public void SetDateTime(string dateTimeString) {
            // A 19-character timestamp carries no zone suffix, so "Z" is appended to mark it as
            // UTC.
            if (dateTimeString.Length == 19) {
                dateTimeString += "Z";
            }

            // Turns a space between date and time into the ISO "T" separator.
            if (dateTimeString[10] == ' ') {
                dateTimeString = dateTimeString.Substring(0, 10) + "T" + dateTimeString.Substring(11);
            }
            _utc = DateUtils.DateFromDateTimeString(dateTimeString);    
            ApplyMilliseconds();
        }

        public int Millisecond { 
            get { 
                ApplyMilliseconds();
                return _utc.Millisecond;
            } 
            set {
                // Values outside 0 to 999 are ignored. An accepted value waits in _ms and is added
                // to whatever milliseconds _utc already has.
                if (value >= 0 && value < 1000) {
                    _ms = value;
                }
            }
        }

        private void ApplyMilliseconds() {
            if (_ms != 0) {
                _utc = _utc.AddMilliseconds(_ms);
                _ms = 0;
            }
        }

        // internal members
        internal bool LegBearingSet {
            get { return _legBearingSet;}
        }

        /// <summary>
        /// Returns InitialiseStats seeded with this builder's stats.
        /// </summary>
        internal double[] CopyStats() {
            return StatDictionary.InitialiseStats(_stats);
        }

        internal LogTotals[] CopyTotals() {
            // The array is new, but its three elements refer to the same LogTotals objects.
            return new [] { _logTotals[0], _logTotals[1], _logTotals[2] };
        }
    }
}
