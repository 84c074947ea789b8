using System;
using System.Collections.Generic;
using System.Linq;

namespace SelnoRa.Framework
{
    // A single sample of the GPS source, built from a LogRecordBuilder.
    //
    public class LogRecord
    {
        // For path segment run legs and tacks, Poi indicated which Point Of Interest the Run stat
        // values are measured to. This may be a mark of the course or the SelnoRa-assigned
        // LogRecord.Poi.Finish that is used to mark finishing a run.
        //
        // LogTotals are a mechanism for storing Totals for each path segment in each LogRecord instance.
        // so for a given LogRecord instance (ie a single sample of the GPS source) there may be three totals
        // stored in correspondingly named LogTotals[] index values - each index value corresponds to a different
        // LogRecord.Total enumerated value.

        public enum Valid
        {
            NO_FIX = 1,
            SPS = 2, //(Standard Positioning Service) Autonomous with ~10 metre accuracy
            DGPS = 4, //Differential Positioning Service
            PPS = 8, //(Precise Positioning Service) Autonomous GPS with ~2 metre accuracy
            RTK = 16, //GPS RTK solution with 0.01 metres accuracy
            FRTK = 32, //GPS RTK solution with 0.1 metres accuracy (Floating)
        }

        public enum RCR
        {
            T = 1, // Tack event occuring between this and previous valid record
            S = 2, // Start/finish marker (BA start line or end of run/log)
            D = 4, // indicates that stats are only valid after this point 
            B = 8 // Course boundary. Used to indicate a break within a single log (possibly multiple (T)ack legs count as a single course.
        }

        // Course elements that a record's Poi can name (0 is start)
        public enum POI
        {
            StartLine = 0
        }

        public enum Total
        {
            Tack = 0, // index for totals accumulated for tacking only
            Leg = 1, // index for totals accumulated on a leg to/from a course mark
            Course = 2, // index for totals for whole course accumulation. Eg all the points in TextCourse.
        }

        /// <summary>
        /// Copies the stats and totals from the builder. The stat indexes are looked up once here
        /// so the property getters avoid dictionary lookups.
        /// </summary>
        internal LogRecord(LogRecordBuilder builder)
        {
            _index = builder.index;
            _isStart = builder.IsStart;
            _poi = builder.Poi;
            _valid = builder.ValidCode;
            _rcr = builder.RcrCode;
            _utc = builder.utc;
            _legBearingSet = builder.LegBearingSet;
            _stats = builder.CopyStats();
            _logTotals = builder.CopyTotals();

            // Cache the index values for time-sensitive getters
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

        // To be used when new run of log file is started to convert current record into builder that The new run can use
        public LogRecordBuilder ToBuilder()
        {
            return new LogRecordBuilder(this);
        }

        #region Properties
        /// <summary>
        /// Indicates this is the first Lap record in a GPXLog
        /// </summary>
        public bool IsStart
        {
            get { return _isStart; }
            set { _isStart = value; }
        }

        /// <summary>
        /// Indicates which course element this record indicates (0 is start, end is count -1)
        /// </summary>
        public int Poi
        {
            get { return _poi; }
            set { _poi = value; }
        }

        public int index { get { return _index; } }

        public double value(String key)
        {
            int ix = StatDictionary.Index(key);

            if (ix < _stats.Length)
                return _stats[ix];

            StatDictionary.StatDef def = StatDictionary.GetDefs(key);
            return def.DefaultValue;
        }

        // Convenience properties for calclulator

        public double lat { get { return _stats[_latIx]; } }
        public double lon { get { return _stats[_lonIx]; } }

        public double distance
        {
            get { return _stats[_distIx]; }
            set { _stats[_distIx] = value; }
        }
        public double speed // km/h
        {
            get
            {
                double stat = _stats[_speedIx];
                // -1 marks a missing speed, which reads as 0.
                if (-1 != stat)
                    return stat;
                return 0;
            }

            set { _stats[_speedIx] = value; }
        }
        public double VmgKmh // km/h
        {
            get
            {
                double stat = _stats[_speedIx];
                // VMG is the speed times the part of the heading that lies along the leg, using
                // Deviation from the leg bearing.
                if (-1 != stat)
                    return TtMath.Vmg(stat, Deviation);
                return 0;
            }
        }

        public DateTime utc { get { return _utc; } }
        public double Bearing
        {
            get { return _stats[_bearingIx]; }
            set { _stats[_bearingIx] = value; }
        }

        public double Deviation
        {
            get
            {
                // With no leg bearing set, the deviation is 0, so VMG equals the speed.
                if (_legBearingSet)
                    return TtMath.Veer(LegBearing, Bearing);
                return 0;
            }
        }

        public double LegBearing
        {
            get
            {
                if (_legBearingSet)
                    return _stats[_legBearingIx];
                // Without a leg bearing this returns the boat's own bearing, so Deviation stays
                // consistent at 0.
                return _stats[_bearingIx];
            }
            set
            {
                _legBearingSet = true;
                _stats[_legBearingIx] = value;
            }
        }

        public void ClearLegBearing()
        {
            _legBearingSet = false;
        }

        public double Veer
        {
            get { return _stats[_veerIx]; }
            set { _stats[_veerIx] = value; }
        }

        public double DistanceToFinish
        {
            get { return _stats[_distanceToFinishIx]; }
            set { _stats[_distanceToFinishIx] = value; }
        }

        public double DistanceToMark
        {
            get { return _stats[_distanceToMarkIx]; }
            set { _stats[_distanceToMarkIx] = value; }
        }

        public Dictionary<String, String> MakeStringData()
        {
            return StatDictionary.MakeStringData(_stats);
        }

        public int Count
        {
            get
            {
                int count = StatDictionary.NonDefaultCount(_stats);

                // add on the ones that will be written even if they are not explicit
                if (1990 < _utc.Year)
                    count += 2;

                return count;
            }
        }

        public bool IsValid
        {
            get
            {
                // WARNING may need to change this but seems incorrect sentences provide invalid lat/lon
                // as well as know dgps = 0 as alternatives

                if (lat == -1 || lon == -1 || 1990 >= _utc.Year)
                    return false;

                return (_valid != Valid.NO_FIX);
            }
        }

        // Totals are calculated prospectively so stats are updated for the "current combination" of l/t/c.
        // The intent is for the following to be true when sum(d) represents some appropriate accumulation
        // of a single stat over all records.
        //
        // d=records.last.Totals(Course).value - records.First.Totals(Course).value 
        // == sum foreach(rec in records) [rec.Totals(Course).value - rec.Totals(Course)]

        public LogTotals GetTotals(Total total)
        {
            // The index is the Total enum value: 0 for Tack, 1 for Leg and 2 for Course. The array
            // comes from the builder.
            return _logTotals[(int)total];
        }

        // These are set by tally type and can only be set with Tack, Leg and Course for either RUN of TOTAL.
        public void SetTotals(Total total, LogTotals logTotals)
        {
            _logTotals[(int)total] = logTotals;
        }

        // Formatted value of a stat.
        public String this[String key]
        {
            get
            {
                switch (key)
                {
                    case "INDEX":
                        return _index.ToString();
                    case "DATE":
                        return _utc.ToString("yyyy-MM-dd", TtMath.DateTimeFormat);
                    case "TIME":
                        return _utc.ToString("HH:mm:ss", TtMath.DateTimeFormat);
                    case "MILLISECOND":
                        // Millisecond is an int, so "F0" gives a whole number such as "250".
                        return _utc.Millisecond.ToString("F0");
                    case "VALID":
                        return _valid.ToString();
                    case "RCR":
                        return _rcr.ToString();

                    default:
                        return StatDictionary.FormatValue(_stats, key);
                }
            }
        }

        public Valid ValidCode { get { return _valid; } }

        public RCR RcrCode { get { return _rcr; } }

        public bool HasCustomStats
        {
            // False while FirstCustomIndex is -1 and no custom stats exist.
            get { return StatDictionary.HasCustomStats && _stats.Length > StatDictionary.FirstCustomIndex; }
        }

        public bool HasLatLon
        {
            get
            {
                return (-1 != _stats[_latIx]) && (-1 != _stats[_lonIx]);
            }
        }

        public int Millisecond
        {
            get { return _utc.Millisecond; }
        }

        internal bool LegBearingSet { get { return _legBearingSet; } }
        #endregion

        internal double[] CopyStats()
        {
            // Returns a copy padded to the current number of stats, so a builder can hold custom
            // stats defined after this record was made.
            return StatDictionary.InitialiseStats(_stats);
        }

        // These fields are unchanging once set
        private readonly Valid _valid;
        private readonly RCR _rcr;
        private readonly DateTime _utc;

        private readonly int _latIx;
        private readonly int _lonIx;
        private readonly int _distIx;
        private readonly int _speedIx;
        private readonly int _bearingIx;
        private readonly int _legBearingIx;
        private readonly int _veerIx;
        private readonly int _distanceToFinishIx;
        private readonly int _distanceToMarkIx;

        private readonly double[] _stats;
        private bool _legBearingSet;

        // Indicates this is the first LogRecord in a GPXLog
        private bool _isStart;
        // This index indicates which course element this record indicates (0 is start, end is count -1)
        private readonly int _index;
        // For RUN records this identifies the Point Of Interest to which Run stats are measured
        private int _poi;

        // Collection of total results for this log entry
        private readonly LogTotals[] _logTotals;
    }
}
