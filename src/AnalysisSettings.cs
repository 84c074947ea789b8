/*
 * Holds race-analysis options as a named settings group: preparatory signal, start and finish time
 * limits, hull radius, line-end tolerance, a penalty and an entry count. The constructor registers
 * each value under a key with a getter and setter lambda, so the base class can read and write it
 * by name. Time spans travel as whole minutes, the signal as its enum name and the doubles with
 * format F2. Every property setter passes the old and new value to the base's Update and stores
 * its result. Legacy is a static instance built with fixed values.
 */
using System;

namespace SelnoRa.Framework
{
    public class AnalysisSettings : SettingsGroup
    {
        public enum PrepSignal { P, I, Z, ZI, U, Black }

        private PrepSignal _prepSignal;
        private TimeSpan _startExpiryLimit = TimeSpan.FromMinutes(5);
        private TimeSpan _finishExpiryLimit = TimeSpan.FromMinutes(0);
        private TimeSpan _finishWindow = TimeSpan.FromMinutes(0);
        private double _hullRadiusMeter;
        private double _lineEndToleranceMeter = 10;
        private int _zFlagPenalty;
        private int _numEntries;

        public AnalysisSettings() : base("AnalysisSettings")
        {
            SaveOnlyWhenChanged = true;
            AddString("Prep", () => PreparatorySignal.ToString(), v => PreparatorySignal = ParsePrepSignal(v));
            // Casting TotalMinutes to int drops any fraction, so a limit of 90 seconds is written
            // as 1 and reads back as one minute.
            AddInt("StartExpiryMin", () => (int)StartExpiryLimit.TotalMinutes, v => StartExpiryLimit = TimeSpan.FromMinutes(v));
            AddInt("FinishExpiryMin", () => (int)FinishExpiryLimit.TotalMinutes, v => FinishExpiryLimit = TimeSpan.FromMinutes(v));
            AddInt("FinishWindowMin", () => (int)FinishWindow.TotalMinutes, v => FinishWindow = TimeSpan.FromMinutes(v));
            AddDouble("HullRadius", () => HullRadiusMeter, v => HullRadiusMeter = v, "F2");
            AddDouble("LineEndTolerance", () => LineEndToleranceMeter, v => LineEndToleranceMeter = v, "F2");
            AddInt("ZFlagPenalty", () => ZFlagPenalty, v => ZFlagPenalty = v);
            AddInt("Entries", () => NumEntries, v => NumEntries = v);
        }

        /// <summary>
        /// Chains to the parameterless constructor so every entry is registered before
        /// CopyFrom(other) runs.
        /// </summary>
        public AnalysisSettings(AnalysisSettings other) : this()
        {
            CopyFrom(other);
        }

        /// <summary>
        /// The listed values match the field initializers; PreparatorySignal P is also the enum's
        /// default value.
        /// </summary>
        private static AnalysisSettings CreateLegacy() => new AnalysisSettings
        {
            PreparatorySignal = PrepSignal.P,
            StartExpiryLimit = TimeSpan.FromMinutes(5),
            FinishExpiryLimit = TimeSpan.FromMinutes(0),
            FinishWindow = TimeSpan.FromMinutes(0),
            HullRadiusMeter = 0,
            LineEndToleranceMeter = 10,
            ZFlagPenalty = 0,
            NumEntries = 0,
        };

        /// <summary>
        /// Matching is exact and case-sensitive after trimming, so "zi" or an unknown name falls
        /// back to P instead of throwing.
        /// </summary>
        private static PrepSignal ParsePrepSignal(string str)
        {
            switch (str.Trim())
            {
                case "P": return PrepSignal.P;
                case "I": return PrepSignal.I;
                case "Z": return PrepSignal.Z;
                case "ZI": return PrepSignal.ZI;
                case "U": return PrepSignal.U;
                case "Black": return PrepSignal.Black;
                default: return PrepSignal.P;
            }
        }

        /// <summary>
        /// readonly fixes only the reference, so the instance's properties can still be set through
        /// it.
        /// </summary>
        public static readonly AnalysisSettings Legacy = CreateLegacy();

        public PrepSignal PreparatorySignal
        {
            get { return _prepSignal; }
            set { _prepSignal = Update(_prepSignal, value); }
        }

        public TimeSpan StartExpiryLimit
        {
            get { return _startExpiryLimit; }
            set { _startExpiryLimit = Update(_startExpiryLimit, value); }
        }

        public TimeSpan FinishExpiryLimit
        {
            get { return _finishExpiryLimit; }
            set { _finishExpiryLimit = Update(_finishExpiryLimit, value); }
        }

        public TimeSpan FinishWindow
        {
            get { return _finishWindow; }
            set { _finishWindow = Update(_finishWindow, value); }
        }

        public double HullRadiusMeter
        {
            get { return _hullRadiusMeter; }
            set { _hullRadiusMeter = Update(_hullRadiusMeter, value); }
        }

        public double LineEndToleranceMeter
        {
            get { return _lineEndToleranceMeter; }
            set { _lineEndToleranceMeter = Update(_lineEndToleranceMeter, value); }
        }

        public int ZFlagPenalty
        {
            get { return _zFlagPenalty; }
            set { _zFlagPenalty = Update(_zFlagPenalty, value); }
        }

        public int NumEntries
        {
            get { return _numEntries; }
            set { _numEntries = Update(_numEntries, value); }
        }
    }
}
