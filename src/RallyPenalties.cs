/*
 * Holds the rally penalty and scoring values as a settings group: the constructor registers each
 * property under a name with getter and setter lambdas, and every setter passes its value through
 * Update before storing it. The cross-track penalty is a single string entry that carries both its
 * on/off flag and its rate. ReadXmlStartElement clears that flag when the element named by Tag
 * opens, so only a parsed rate turns it back on.
 */
using System;

namespace SelnoRa.Framework
{
    public class RallyPenalties : SettingsGroup
    {
        #region Penalty Constants

        private int _gateMaxPenalty = 300;
        private int _startMissPenalty = 100;
        private int _gateMissPenalty = 50;
        private bool _fractionalScoring;
        private double _minScoreSeconds = 1;
        private bool _scoreBySpeed;

        #region XTD

        private bool _applyXTDPenalty;
        private double _xtdPenaltyPerMeter = 0.1;

        #endregion

        #endregion

        public RallyPenalties()
            : base("Penalties")
        {
            AddInt("Max", () => GateMaxPenalty, v => GateMaxPenalty = v);
            AddInt("MissStart", () => StartMissPenalty, v => StartMissPenalty = v);
            AddInt("MissGate", () => GateMissPenalty, v => GateMissPenalty = v);
            AddBool("FractionalScoring", () => FractionalScoring, v => FractionalScoring = v);
            AddDouble("MinScoreSeconds", () => MinScoreSeconds, v => MinScoreSeconds = v, "F4");
            AddBool("ScoreBySpeed", () => ScoreBySpeed, v => ScoreBySpeed = v);

            // The getter yields null instead of a number while ApplyXTDPenalty is off. A set that
            // parses, e.g. "0.2500", turns the flag on and stores 0.25. Text that fails to parse,
            // or parses to NaN, changes neither value.
            Add("XTDPenaltyPerMeter", () => ApplyXTDPenalty ? XTDPenaltyPerMeter.ToString("F4", TtMath.NumberFormat) : null, s =>
            {
                double v;
                if (TryParse(s, out v))
                {
                    ApplyXTDPenalty = true;
                    XTDPenaltyPerMeter = v;
                }
            });
        }

        public RallyPenalties(RallyPenalties other)
            : this()
        {
            // XTDPenaltyPerMeter is assigned directly after CopyFrom so the rate carries over even
            // when ApplyXTDPenalty is off and the registered entry yields null for it.
            CopyFrom(other);
            XTDPenaltyPerMeter = other.XTDPenaltyPerMeter;
        }

        public int GateMaxPenalty
        {
            get { return _gateMaxPenalty; }
            set { _gateMaxPenalty = Update(_gateMaxPenalty, value); }
        }

        public int StartMissPenalty
        {
            get { return _startMissPenalty; }
            set { _startMissPenalty = Update(_startMissPenalty, value); }
        }

        public int GateMissPenalty
        {
            get { return _gateMissPenalty; }
            set { _gateMissPenalty = Update(_gateMissPenalty, value); }
        }

        public bool FractionalScoring
        {
            get { return _fractionalScoring; }
            set { _fractionalScoring = Update(_fractionalScoring, value); }
        }

        public double MinScoreSeconds
        {
            get { return _minScoreSeconds; }
            // Clamps into 0.5..1: 0.3 stores 0.5, 2 stores 1, and 0.75 stays 0.75.
            set { _minScoreSeconds = Update(_minScoreSeconds, Math.Min(Math.Max(value, .5), 1)); } // limit .5-1
        }

        public double ScoreRoundingOffset
        {
            // Because of the MinScoreSeconds clamp this ranges over 0..0.5: MinScoreSeconds 1
            // gives 0, and 0.5 gives 0.5.
            get { return 1 - _minScoreSeconds; }
        }

        public bool ScoreBySpeed
        {
            get { return _scoreBySpeed; }
            set { _scoreBySpeed = Update(_scoreBySpeed, value); }
        }

        public bool ApplyXTDPenalty
        {
            get { return _applyXTDPenalty; }
            set { _applyXTDPenalty = Update(_applyXTDPenalty, value); }
        }

        public double XTDPenaltyPerMeter
        {
            get { return _xtdPenaltyPerMeter; }
            set { _xtdPenaltyPerMeter = Update(_xtdPenaltyPerMeter, value); }
        }

        private static bool TryParse(string s, out double value)
        {
            // A parsed NaN counts as a failure, so NaN can never become the XTD rate.
            return TtMath.TryParseDouble(s, out value) && !double.IsNaN(value);
        }

        public override void ReadXmlStartElement(string elementName, System.Collections.Generic.Dictionary<string, string> attributes, StreamingXmlReader reader)
        {
            // The flag is cleared before the base reads the group. The only code here that sets it
            // true again is the XTDPenaltyPerMeter entry's setter, so a group without a parseable
            // rate loads with the penalty off.
            if (elementName == Tag)
            {
                // reset
                ApplyXTDPenalty = false;
            }
            base.ReadXmlStartElement(elementName, attributes, reader);
        }
    }
}
