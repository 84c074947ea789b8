/*
 * Keeps the rally display, unit and schedule-column options and owns a nested RallyPenalties
 * object whose values it also registers under its own entry names, so both sets are read and
 * written through this one group. Changed combines the state of both objects. The length
 * conversions use nautical miles unless the default-units flag is set, and then follow the
 * program-wide default unit. ReadXmlStartElement and ReadXmlEndElement together migrate legacy
 * CustomCol elements into the two schedule-column properties, passing the index and enabled flag
 * from the start tag to the end tag through two fields.
 */
using System;

namespace SelnoRa.Framework
{
    public class RallySettings : SettingsGroup
    {
        private bool _useDefaultLengthUnits;
        private int _defaultGateOffsetMeter = 100;
        private int _defaultGateLengthMeter = 200;
        private int _legNmDecPlaces = 3;
        private bool _showStartSeconds;
        private bool _showTimeMs;
        private bool _showMagneticBearings;
        /// <summary>
        /// Created once and never replaced. The Penalties property hands out this same instance,
        /// and the penalty entries registered in the constructor read and write it.
        /// </summary>
        private RallyPenalties _penalties = new RallyPenalties();

        // Schedule customizable columns
        private bool _scheduleCustomCol1Enabled;
        private bool _scheduleCustomCol2Enabled;
        private string _scheduleCustomCol1 = "Email";
        private string _scheduleCustomCol2 = "Phone";
        // internal only for migration
        private string _legacyColIx;
        /// <summary>
        /// Both legacy fields hold values only between the start and end of one CustomCol element;
        /// the index is reset to null at the end.
        /// </summary>
        private bool _legacyColEnabled;

        public RallySettings() : base("RallySettings")
        {
            SaveOnlyWhenChanged = true;
            AddBoolAttr("DefaultUnits", () => UseDefaultLengthUnits, v => UseDefaultLengthUnits = v);
            AddBoolAttr("ShowStartSeconds", () => ShowStartSeconds, v => ShowStartSeconds = v);
            AddBoolAttr("ShowTimeMs", () => ShowTimeMs, v => ShowTimeMs = v);

            // These entries reach into _penalties under names that differ from the ones
            // RallyPenalties registers itself (GateMaxPenalty here, Max there). ApplyXTDPenalty is
            // a separate bool entry here rather than folded into the rate.
            AddInt("GateMaxPenalty", () => _penalties.GateMaxPenalty, v => _penalties.GateMaxPenalty = v);
            AddInt("StartMissPenalty", () => _penalties.StartMissPenalty, v => _penalties.StartMissPenalty = v);
            AddInt("GateMissPenalty", () => _penalties.GateMissPenalty, v => _penalties.GateMissPenalty = v);
            AddInt("GateOffsetMeter", () => DefaultGateOffsetMeter, v => DefaultGateOffsetMeter = v);
            AddInt("GateLengthMeter", () => DefaultGateLengthMeter, v => DefaultGateLengthMeter = v);
            AddDouble("MinScoreSeconds", () => _penalties.MinScoreSeconds, v => _penalties.MinScoreSeconds = v, "F4");
            AddBool("ApplyXTDPenalty", () => _penalties.ApplyXTDPenalty, v => _penalties.ApplyXTDPenalty = v);
            AddDouble("XTDPenaltyPerMeter", () => _penalties.XTDPenaltyPerMeter, v => _penalties.XTDPenaltyPerMeter = v, "F4");
            AddInt("RallyLegNmDecPlaces", () => LegNmDecPlaces, v => LegNmDecPlaces = v);
            AddBool("RallyFractionalScores", () => _penalties.FractionalScoring, v => _penalties.FractionalScoring = v);
            AddBool("RallyScoreBySpeed", () => _penalties.ScoreBySpeed, v => _penalties.ScoreBySpeed = v);
            AddBool("ShowMagBearings", () => ShowMagneticBearings, v => ShowMagneticBearings = v);

            AddBool("CustomCol1Enabled", () => ScheduleCustomCol1Enabled, v => ScheduleCustomCol1Enabled = v);
            AddString("CustomCol1", () => ScheduleCustomCol1, v => ScheduleCustomCol1 = v);
            AddBool("CustomCol2Enabled", () => ScheduleCustomCol2Enabled, v => ScheduleCustomCol2Enabled = v);
            AddString("CustomCol2", () => ScheduleCustomCol2, v => ScheduleCustomCol2 = v);
        }

        public RallySettings(RallySettings other)
            : this()
        {
            CopyFrom(other);
        }

        public bool UseDefaultLengthUnits
        {
            get { return _useDefaultLengthUnits; }
            set { _useDefaultLengthUnits = Update(_useDefaultLengthUnits, value); }
        }

        public string LengthUnitsName
        {
            get
            {
                // Nautical miles are the rally unit whenever the default-units flag is off.
                if (!_useDefaultLengthUnits) return "Nm";
                return Settings.DefaultLengthUnitsName;
            }
        }

        public double LengthFromMeter(double lengthMeter)
        {
            // There are three cases. With the flag off, the length converts to nautical miles;
            // with the flag on and Feet as the default, it converts to feet; any other default
            // unit returns the meters unchanged.
            if (!_useDefaultLengthUnits) return TtMath.LengthNMFromMeter(lengthMeter);
            if (Settings.DefaultLengthUnits == Settings.LengthUnits.Feet) return TtMath.LengthFeet(lengthMeter);
            return lengthMeter;
        }

        public double LengthMeterFrom(double lengthRally)
        {
            // Mirrors LengthFromMeter branch for branch, so the two stay inverses only if their
            // case order is kept in step.
            if (!_useDefaultLengthUnits) return TtMath.LengthMeterFromNM(lengthRally);
            if (Settings.DefaultLengthUnits == Settings.LengthUnits.Feet) return TtMath.LengthMeter(lengthRally);
            return lengthRally;
        }

        public int LegNmDecPlaces
        {
            get { return _legNmDecPlaces; }
            // Clamps into 3..6: 2 stores 3, and 8 stores 6.
            set { _legNmDecPlaces = Update(_legNmDecPlaces, Math.Min(Math.Max(value, 3), 6)); } // limit 3-6
        }

        public bool ShowMagneticBearings
        {
            get { return _showMagneticBearings; }
            set { _showMagneticBearings = Update(_showMagneticBearings, value); }
        }

        public bool ShowStartSeconds
        {
            get { return _showStartSeconds; }
            set { _showStartSeconds = Update(_showStartSeconds, value); }
        }

        public bool ShowTimeMs
        {
            get { return _showTimeMs; }
            set { _showTimeMs = Update(_showTimeMs, value); }
        }

        public int DefaultGateOffsetMeter
        {
            get { return _defaultGateOffsetMeter; }
            set { _defaultGateOffsetMeter = Update(_defaultGateOffsetMeter, value); }
        }

        public int DefaultGateLengthMeter
        {
            get { return _defaultGateLengthMeter; }
            set { _defaultGateLengthMeter = Update(_defaultGateLengthMeter, value); }
        }

        public RallyPenalties Penalties { get { return _penalties; } }

        public override bool Changed
        {
            // Also true when only the nested penalties changed, since they keep their own state in
            // a separate group object.
            get { return base.Changed || _penalties.Changed; }
        }

        public bool ScheduleCustomCol1Enabled
        {
            get { return _scheduleCustomCol1Enabled; }
            set { _scheduleCustomCol1Enabled = Update(_scheduleCustomCol1Enabled, value); }
        }

        public string ScheduleCustomCol1
        {
            get { return _scheduleCustomCol1; }
            set { _scheduleCustomCol1 = Update(_scheduleCustomCol1, value); }
        }

        public bool ScheduleCustomCol2Enabled
        {
            get { return _scheduleCustomCol2Enabled; }
            set { _scheduleCustomCol2Enabled = Update(_scheduleCustomCol2Enabled, value); }
        }

        public string ScheduleCustomCol2
        {
            get { return _scheduleCustomCol2; }
            set { _scheduleCustomCol2 = Update(_scheduleCustomCol2, value); }
        }

        public override void ReadXmlStartElement(string elementName, System.Collections.Generic.Dictionary<string, string> attributes, StreamingXmlReader reader)
        {
            base.ReadXmlStartElement(elementName, attributes, reader);

            // With null attributes nothing is captured, and the index stays null from the previous
            // reset.
            if (elementName == "CustomCol" && attributes != null)
            {
                _legacyColIx = attributes.ContainsKey("ix") ? attributes["ix"] : null;
                // Only the exact text "1" counts as enabled; a missing or different value gives
                // false.
                _legacyColEnabled = attributes.ContainsKey("enabled") && attributes["enabled"] == "1";
            }
        }

        public override void ReadXmlEndElement(string elementName, string content, StreamingXmlReader reader)
        {
            base.ReadXmlEndElement(elementName, content, reader);

            if (elementName == "CustomCol")
            {
                // For example, a CustomCol with ix="2", enabled="1" and content Team sets column 2
                // enabled and named Team. Any ix other than "1" or "2" is ignored.
                if (_legacyColIx == "1")
                {
                    ScheduleCustomCol1Enabled = _legacyColEnabled;
                    ScheduleCustomCol1 = content;
                }
                else if (_legacyColIx == "2")
                {
                    ScheduleCustomCol2Enabled = _legacyColEnabled;
                    ScheduleCustomCol2 = content;
                }
                // Resetting the index keeps a later CustomCol whose start tag had no attributes
                // from reusing this element's column.
                _legacyColIx = null;
            }
        }
    }
}
