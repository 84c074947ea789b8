/*
 * Keeps running totals for one tack, leg or course, begun from a first record, fed step records
 * through Add and closed by Complete. Each record adds its distance, moves the stop time and
 * recomputes the straight-line bearing and distance from the start position. It also tracks
 * minimum and maximum speed and sums custom stats. Add stores a snapshot copy on the step record,
 * while Complete stores this object itself and then refuses further calls. Deviation and point of
 * sailing are set afterwards through SetTackDeviation or SetLegDeviation, and time, speeds, VMG
 * and custom averages are worked out on each read.
 */
using System;
using System.Collections.Generic;

namespace SelnoRa.Framework {

    public class LogTotals {

        public enum Tack {Port, Starboard};
        public enum Aspect {Unknown, Close, Reach, Run}; 

        private LogRecord.Total _total;  //tack, leg or course
        private int _count;
        private double _startLat;
        private double _startLon;
        private double _distance;
        private double _directDistance;
        private double _bearing;
        private double _minSpeedKmh;
        private double _maxSpeedKmh;
        private DateTime _startUtc;
        private DateTime _stopUtc;
        private bool _isComplete = false;
        private Tack _tack;
        private Aspect _aspect;
        private double _portDeviation;
        private double _stbdDeviation;
        /// <summary>
        /// Running sums per custom stat, placed at the stat's index minus FirstCustomIndex. It
        /// stays null until a record is counted while custom stats exist.
        /// </summary>
        private List<double> _customTotals;

        public LogTotals(LogRecord.Total total, LogRecord startRecord) {
            _total = total;
            _startUtc = startRecord.utc;
            _startLat = startRecord.lat;
            _startLon = startRecord.lon;
        }

        /// <summary>
        /// Used for snapshots. The custom totals list is duplicated, so later sums do not change a
        /// snapshot already stored on a record.
        /// </summary>
        private LogTotals(LogTotals source) {
            _total = source._total;
            _count = source._count;
            _startLat = source._startLat;
            _startLon = source._startLon;
            _distance = source._distance;
            _directDistance = source._directDistance;
            _bearing = source._bearing;
            _startUtc = source._startUtc;
            _stopUtc = source._stopUtc;
            _isComplete = source._isComplete;
            _tack = source._tack;
            _aspect = source._aspect;
            _portDeviation = source._portDeviation;
            _stbdDeviation = source._stbdDeviation;
            _minSpeedKmh = source._minSpeedKmh;
            _maxSpeedKmh = source._maxSpeedKmh;
            _customTotals = source._customTotals == null ? null : new List<double>(source._customTotals);
        }

        public void Add(LogRecord stepRecord) {
            if (_isComplete) {
                throw new InvalidOperationException("Attempt to add to completed LogTotals");
            }
            _distance += stepRecord.distance;
            _stopUtc = stepRecord.utc;
            ComputeBearingSpeedsAndDistance(stepRecord);
            ComputeCustomTotals(stepRecord);
            // This object keeps changing with each step, so the record gets a copy holding the
            // values as of this step.
            LogTotals copy = new LogTotals(this);
            stepRecord.SetTotals(_total, copy);
        }

        public void Complete(LogRecord stopRecord) {
            if (_isComplete) {
                throw new InvalidOperationException("Attempt to complete a completed LogTotals");
            }
            _stopUtc = stopRecord.utc;
            _distance += stopRecord.distance;
            ComputeBearingSpeedsAndDistance(stopRecord);
            ComputeCustomTotals(stopRecord);
            _isComplete = true;
            // No further changes are allowed after completion, so the live object is stored
            // instead of a copy.
            stopRecord.SetTotals(_total, this);
        }

        public void SetTackDeviation(int tackBearing, int windBearing) {
            double tackVeer = TtMath.Veer(_bearing, tackBearing);
            // Without a wind bearing (-1), the sign of the veer from the section bearing to the
            // tack bearing picks the tack, and the aspect stays Unknown.
            if (windBearing == -1) {
                _tack = tackVeer > 0 ? Tack.Starboard : Tack.Port;
                _aspect = Aspect.Unknown;
            }
            else {
                // The section bearing is truncated to int here. The sign of the veer to the wind
                // picks the tack and its size picks the aspect.
                int windVeer = TtMath.Veer((int)_bearing, windBearing);
                _tack = windVeer > 0 ? Tack.Starboard : Tack.Port;
                _aspect = AspectFromDeviation(windVeer);
            }

            // Only the current tack's side is written: port gets a negative value, starboard a
            // positive one. The other side keeps its previous value.
            tackVeer = Math.Abs(tackVeer);
            if (_tack == Tack.Port) {
                _portDeviation = -tackVeer;
            }
            else {
                _stbdDeviation = tackVeer;
            }
        }

        public void SetLegDeviation(double portDeviation, double stbdDeviation, int windBearing) {
            // The deviations come from the caller and the tack is left unchanged; only the aspect
            // is derived from the wind.
            if (windBearing == -1) {
                _aspect = Aspect.Unknown;
            }
            else {
                int windVeer = TtMath.Veer((int)_bearing, windBearing);
                _aspect = AspectFromDeviation(windVeer);
            }
            _portDeviation = portDeviation;
            _stbdDeviation = stbdDeviation;
        }

        public bool IsComplete { get { return _isComplete; } }

        public double StartLat        { get {return _startLat;}}
        public double StartLon        { get {return _startLon;}}
        public double Distance        { get {return _distance;}}
        public double DirectDistance  { get { return _directDistance; } }
        public double Bearing         { get {return _bearing;}}

        public Tack SailingTack       { get { return _tack; } }
        public Aspect SailingAspect   {
            get {
                return _aspect;
            }
        }
        public string AspectString() {
            switch (_aspect) {
                case Aspect.Close:
                    return "Beat";
                case Aspect.Reach:
                    return "Reach";
                case Aspect.Run:
                    return "Run";
                default:
                    return string.Empty;
            }
        }
        public double PortDeviation
        {
            get { return _portDeviation; }
            set { _portDeviation = value;  }
        }
        public double StbdDeviation
        {
            get { return _stbdDeviation; }
            set { _stbdDeviation = value; }
        }
        /// <summary>
        /// Runs from the start record's time to the time of the last record added or completed.
        /// </summary>
        public TimeSpan Time          { get {return _stopUtc.Subtract(_startUtc); } }    
        public double SpeedKmh        { get {return TtMath.SpeedKmh(_distance, Time);} }
        public double SpeedKnots      { get {return TtMath.SpeedKnots(TtMath.SpeedKmh(_distance, Time)); } }
        public double MinSpeedKmh     { get { return _minSpeedKmh; } }
        public double MaxSpeedKmh     { get { return _maxSpeedKmh; } }
    
        public double VmgKmh {
            get {
                // For a tack, VMG comes from speed and the size of the current tack's deviation.
                if (_total == LogRecord.Total.Tack) {
                    // Upwind measure is VMG, so derive from deviation and speed
                    double deviation = _tack == Tack.Port ? _portDeviation : _stbdDeviation;
                    deviation = Math.Abs(deviation);
                    return TtMath.Vmg(SpeedKmh, deviation);
                }

                // The distance check avoids dividing by zero. For example, SpeedKmh 10 with 3 km
                // direct over 4 km sailed gives 7.5.
                if (_distance != 0 && (_portDeviation != 0 || _stbdDeviation != 0)) {
                    /* 
                     * most logs include deviation for downwind section, but we want VMG = speed * cosine
                     * of the angle to the windward mark.  Photo Japan appears to record the angle to the 
                     * next mark, in which case the direct sailing distance divided by the actual sailed 
                     * distance is the factor relating SpeedKmh to VmgKmh
                     */
                    return SpeedKmh *_directDistance / _distance;
                }

                // Without any recorded deviation, VMG is the plain speed.
                return SpeedKmh;
            }
        }

        public double GetCustomTotal(string key) {
            // Keys that are not custom stats give a negative index and return 0, as do stats not
            // yet summed.
            int index = StatDictionary.Index(key) - StatDictionary.FirstCustomIndex;

            if (_customTotals == null || index < 0 || index >= _customTotals.Count) {
                return 0;
            }

            // Dividing by _count gives the mean over all records counted so far.
            return _customTotals[index] / _count;
        }

        private void ComputeBearingSpeedsAndDistance(LogRecord record) {
            // Both are measured from the start position to this record, so after the last record
            // they span the whole section.
            _bearing = TtMath.ComputeAngle(_startLat, _startLon, record.lat, record.lon);
            _directDistance = TtMath.ComputeDistance(_startLat, _startLon, record.lat, record.lon);

            // The first record counted sets the minimum; ComputeCustomTotals counts it afterwards.
            if (_count == 0) {
                _minSpeedKmh = record.speed;
            }
            else if (record.speed < _minSpeedKmh) {
                _minSpeedKmh = record.speed;
            }

            // _maxSpeedKmh starts at 0, so any positive speed raises it.
            if (record.speed > _maxSpeedKmh) {
                _maxSpeedKmh = record.speed;
            }
        }

        private void ComputeCustomTotals(LogRecord record) {
            // Counted even when there are no custom stats, since _count is also the divisor in
            // GetCustomTotal.
            _count++;
            if (!StatDictionary.HasCustomStats) {
                return;
            }

            if (_customTotals == null) {
                _customTotals = new List<double>();
            }
            IEnumerable<StatDictionary.StatDef> defs = StatDictionary.ListCustomStats(true);
            foreach (StatDictionary.StatDef def in defs) {
                int index = def.Index - StatDictionary.FirstCustomIndex; 
                // Positions must line up with stat indices. With 2 sums and index 4, the loop adds
                // zeros at 2 and 3, then the value lands at 4.
                if (index == _customTotals.Count) { // first totals for this stat
                    _customTotals.Add(record.value(def.Key));
                }
                else if (index >= 0 && index < _customTotals.Count) { // added to existing
                    _customTotals[index] = _customTotals[index] + record.value(def.Key);
                }
                else { // index is greater than count => fill with missing records, then add
                    do {
                        _customTotals.Add(0);
                    } while (index > _customTotals.Count);
                    _customTotals.Add(record.value(def.Key));
                }
            }
        }

        private static Aspect AspectFromDeviation(int windDeviation) {
            Aspect aspect = Aspect.Unknown;

            int d = Math.Abs(windDeviation);
            // Wind angles under 60 count as close, over 150 as run, and anything from 60 to 150
            // inclusive as reach.
            if (d < 60) {
                aspect = Aspect.Close;
            }
            else if (d > 150) {
                aspect = Aspect.Run;
            }
            else {
                aspect = Aspect.Reach;
            }

            return aspect;
        }
    }
}
