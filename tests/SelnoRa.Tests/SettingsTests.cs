/*
 * Round-trips the process-wide Settings groups through SaveData files and checks the rules their
 * setters keep. Each test gets a new SettingsTests instance. Its field initializers take copies of
 * the analysis, GPS and rally groups and note the browser path and default position, and its
 * constructor saves the core group to a file of its own. Dispose puts all of these back, so a test
 * may change globals freely. SaveData collects groups with AddSection; Save writes them to a file
 * under TrackLibrary.BackupDir, and Restore reads that file back into the groups it holds.
 */
using System;
using System.IO;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// These are snapshots made with the copy constructors, for Dispose to copy back with
        /// CopyFrom.
        /// </summary>
        private readonly AnalysisSettings _analysis = new AnalysisSettings(Settings.Analysis);
        private readonly GpsSettings _gps = new GpsSettings(Settings.Gps);
        private readonly RallySettings _rally = new RallySettings(Settings.Rally);
        private readonly string _filePath = Settings.Browser.FilePath;
        private readonly double _lat = Settings.DefaultLat, _lon = Settings.DefaultLon;
        /// <summary>
        /// The core group is kept through a file of its own, restored in Dispose.
        /// </summary>
        private readonly SaveData _core = new SaveData("core-before-test.xml");

        public SettingsTests()
        {
            _core.AddSection(Settings.Core);
            _core.Save();
        }

        public void Dispose()
        {
            // The core values come back from the file written by the constructor.
            _core.Restore();
            Settings.DefaultLat = _lat;
            Settings.DefaultLon = _lon;
            Settings.Analysis.CopyFrom(_analysis);
            Settings.Gps.CopyFrom(_gps);
            Settings.Rally.CopyFrom(_rally);
            Settings.Browser.FilePath = _filePath;
            // Without this reset, the open months set by a test would remain in the browse tree.
            Settings.Browser.ResetBrowseTree();
        }

        /// <summary>
        /// Makes one SaveData per call, holding the given groups in order. Calls with the same file
        /// name share that file, which lets later tests save with one object and restore with
        /// another.
        /// </summary>
        private static SaveData Document(string file, params SettingsGroup[] groups)
        {
            var saveData = new SaveData(file);
            foreach (SettingsGroup group in groups)
            {
                saveData.AddSection(group);
            }
            return saveData;
        }

        [Fact]
        public void EveryGroupSurvivesSaveAndRestore()
        {
            SaveData saveData = Document("roundtrip.xml", Settings.Core, Settings.Analysis, Settings.Gps, Settings.Rally, Settings.Browser);
            // Every value here differs from the one set after saving, so each assertion below can
            // pass only if Restore read it from the file.
            Settings.DefaultLengthUnits = Settings.LengthUnits.Feet;
            Settings.DefaultLength = 20;
            Settings.DefaultSpeedUnits = Settings.SpeedUnits.Mph;
            Settings.DefaultLatLonFormat = Settings.LatLonFormat.DecimalDegrees;
            Settings.HandicapMode = Settings.Handicap.BSF;
            Settings.DefaultDistanceCalculationMethod = Settings.DistCalculationMethod.Karney;
            Settings.UseFleets = true;
            Settings.DefaultLat = 50.77;
            Settings.BackGroundColor = "White";
            Settings.Analysis.PreparatorySignal = AnalysisSettings.PrepSignal.Z;
            Settings.Analysis.StartExpiryLimit = TimeSpan.FromMinutes(7);
            Settings.Analysis.HullRadiusMeter = 2.5;
            Settings.Gps.ComPort = "COM3";
            Settings.Gps.TimeInterval = 2;
            Settings.Rally.ShowStartSeconds = true;
            Settings.Rally.ShowMagneticBearings = true;
            Settings.Rally.Penalties.GateMaxPenalty = 200;
            Settings.Rally.Penalties.ApplyXTDPenalty = true;
            Settings.Rally.Penalties.XTDPenaltyPerMeter = 0.2;
            Settings.Rally.ScheduleCustomCol1 = "Boat";
            Settings.Browser.FilePath = "tracks";
            Settings.Browser.SetOpenMonths("2016", new[] { "Jun", "Jul" });
            saveData.Save();

            // Scrambles every value before restoring, resetting the groups through CopyFrom to
            // legacy or new instances.
            Settings.DefaultLengthUnits = Settings.LengthUnits.Meter;
            Settings.DefaultLength = 3;
            Settings.DefaultSpeedUnits = Settings.SpeedUnits.Kmh;
            Settings.DefaultLatLonFormat = Settings.LatLonFormat.DegreesPlusDecimalMinutes;
            Settings.HandicapMode = Settings.Handicap.None;
            Settings.DefaultDistanceCalculationMethod = Settings.DistCalculationMethod.Default;
            Settings.UseFleets = false;
            Settings.DefaultLat = 0;
            Settings.BackGroundColor = "Red";
            Settings.Analysis.CopyFrom(AnalysisSettings.Legacy);
            Settings.Gps.CopyFrom(new GpsSettings());
            Settings.Rally.CopyFrom(new RallySettings());
            Settings.Rally.Penalties.ApplyXTDPenalty = false;
            Settings.Browser.FilePath = "";
            Settings.Browser.ResetBrowseTree();
            // Restore writes into the same group objects the SaveData was built with.
            saveData.Restore();

            Assert.Equal(Settings.LengthUnits.Feet, Settings.DefaultLengthUnits);
            Assert.Equal(20, Settings.DefaultLength);
            Assert.Equal(Settings.SpeedUnits.Mph, Settings.DefaultSpeedUnits);
            Assert.Equal(Settings.LatLonFormat.DecimalDegrees, Settings.DefaultLatLonFormat);
            Assert.Equal(Settings.Handicap.BSF, Settings.HandicapMode);
            Assert.Equal(Settings.DistCalculationMethod.Karney, Settings.DistanceCalculationMethod);
            Assert.True(Settings.UseFleets);
            Assert.Equal(50.77, Settings.DefaultLat);
            Assert.Equal("White", Settings.BackGroundColor);
            Assert.Equal(AnalysisSettings.PrepSignal.Z, Settings.Analysis.PreparatorySignal);
            Assert.Equal(TimeSpan.FromMinutes(7), Settings.Analysis.StartExpiryLimit);
            Assert.Equal(2.5, Settings.Analysis.HullRadiusMeter);
            Assert.Equal("COM3", Settings.Gps.ComPort);
            Assert.Equal(2, Settings.Gps.TimeInterval);
            Assert.True(Settings.Rally.ShowStartSeconds);
            Assert.True(Settings.Rally.ShowMagneticBearings);
            Assert.Equal(200, Settings.Rally.Penalties.GateMaxPenalty);
            Assert.True(Settings.Rally.Penalties.ApplyXTDPenalty);
            Assert.Equal(0.2, Settings.Rally.Penalties.XTDPenaltyPerMeter);
            Assert.Equal("Boat", Settings.Rally.ScheduleCustomCol1);
            Assert.Equal("tracks", Settings.Browser.FilePath);
            Assert.Equal(new[] { "Jun", "Jul" }, Settings.Browser.ListOpenMonths("2016"));
            // Saving also leaves the file under the backup folder.
            Assert.True(File.Exists(TrackLibrary.BackupDir + "roundtrip.xml"));
        }

        [Fact]
        public void GroupThatSavesOnlyWhenChangedWritesNothingUntilChanged()
        {
            var analysis = new AnalysisSettings();
            SaveData saveData = Document("analysis.xml", analysis);

            saveData.Save();
            // An unchanged new AnalysisSettings writes no section at all.
            Assert.DoesNotContain("AnalysisSettings", File.ReadAllText(TrackLibrary.BackupDir + "analysis.xml"));

            analysis.NumEntries = 5;
            saveData.Save();
            // Once NumEntries changes, the section is written with the value in an Entries
            // element.
            Assert.Contains("<Entries>5</Entries>", File.ReadAllText(TrackLibrary.BackupDir + "analysis.xml"));
        }

        [Fact]
        public void FalseBoolsAreOmittedAndReadBackFalse()
        {
            var saved = new RallySettings();
            saved.LegNmDecPlaces = 5;
            Document("rally.xml", saved).Save();
            string text = File.ReadAllText(TrackLibrary.BackupDir + "rally.xml");
            // False bools do not appear in the file at all.
            Assert.DoesNotContain("ShowMagBearings", text);
            Assert.DoesNotContain("ShowTimeMs", text);

            var restored = new RallySettings();
            restored.ShowMagneticBearings = true;
            restored.ShowTimeMs = true;
            // These groups hold true before restoring and false after, so a missing bool element
            // reads as false rather than leaving the value unchanged.
            Document("rally.xml", restored).Restore();

            Assert.False(restored.ShowMagneticBearings);
            Assert.False(restored.ShowTimeMs);
            Assert.Equal(5, restored.LegNmDecPlaces);
        }

        [Fact]
        public void XtdRateTurnsThePenaltyOnOnlyWhenPresent()
        {
            var penalties = new RallyPenalties();
            penalties.ApplyXTDPenalty = true;
            penalties.XTDPenaltyPerMeter = 0.25;
            Document("penalties.xml", penalties).Save();
            var restored = new RallyPenalties();
            // The rate is saved while the penalty applies, and both come back.
            Document("penalties.xml", restored).Restore();
            Assert.True(restored.ApplyXTDPenalty);
            Assert.Equal(0.25, restored.XTDPenaltyPerMeter);

            penalties.ApplyXTDPenalty = false;
            Document("penalties.xml", penalties).Save();
            // Saving with the penalty off, then restoring into the group that had it on, turns it
            // off.
            Document("penalties.xml", restored).Restore();
            Assert.False(restored.ApplyXTDPenalty);
        }

        [Fact]
        public void RallySettingsReadOlderCustomColumns()
        {
            // Writes an older layout: CustomCol elements with ix and enabled attributes, text
            // plain or in CDATA, and one element with no attributes.
            File.WriteAllText(TrackLibrary.BackupDir + "old-rally.xml",
                "<SelnoRa><RallySettings><CustomCol ix=\"1\" enabled=\"1\">Boat</CustomCol><CustomCol ix=\"2\" enabled=\"0\"><![CDATA[Crew]]></CustomCol><CustomCol>Lost</CustomCol></RallySettings></SelnoRa>");
            var rally = new RallySettings();
            rally.ScheduleCustomCol2Enabled = true;

            // enabled="0" on column 2 overrides the true set just before, and the CDATA text is
            // read as plain text.
            Document("old-rally.xml", rally).Restore();

            Assert.True(rally.ScheduleCustomCol1Enabled);
            Assert.Equal("Boat", rally.ScheduleCustomCol1);
            Assert.False(rally.ScheduleCustomCol2Enabled);
            Assert.Equal("Crew", rally.ScheduleCustomCol2);
        }

        [Fact]
        public void LengthUnitsRescaleTheDefaultLength()
        {
            int changes = 0;
            Settings.SettingsUnitsChanged count = () => changes++;
            // The test starts from meters and 10 before subscribing, so only the changes below are
            // counted.
            Settings.DefaultLengthUnits = Settings.LengthUnits.Meter;
            Settings.DefaultLength = 10;
            Settings.SettingsUnitsChangedEvent += count;
            try
            {
                Settings.DefaultLengthUnits = Settings.LengthUnits.Feet;
                // Assigning the same units again fires no second event, leaving the count at 1.
                Settings.DefaultLengthUnits = Settings.LengthUnits.Feet;
            }
            finally
            {
                // The event is static, so the handler is removed even if a setter throws.
                Settings.SettingsUnitsChangedEvent -= count;
            }

            // 10 m is 10 / 0.3048 = 32.808399 ft, while the length in meters stays 10.
            Assert.Equal(32.808399, Settings.DefaultLength, 6);
            Assert.Equal(10, Settings.DefaultLengthMeter, 9);
            Assert.Equal("ft", Settings.DefaultLengthUnitsName);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void ValuesKeepToTheirRules()
        {
            Settings.NormalReplaySpeed = 8;
            // The slow speed is kept at or below the normal one. A slow speed above normal raises
            // normal to it, and a normal speed below slow lowers slow.
            Settings.SlowReplaySpeed = 10;
            Assert.Equal(10, Settings.NormalReplaySpeed);
            Settings.NormalReplaySpeed = 2;
            Assert.Equal(2, Settings.SlowReplaySpeed);

            Assert.Equal(Settings.SpeedUnits.Mph, Settings.ParseSpeedUnits("MPH"));
            // "MPH" in capitals still gives Mph, and an unknown name such as knots falls back to
            // Kmh.
            Assert.Equal(Settings.SpeedUnits.Kmh, Settings.ParseSpeedUnits("knots"));
            Assert.Equal(Settings.Handicap.TCC, Settings.ParseHandicap("Time on Distance (BSF)"));
            // A null name gives the Default method.
            Assert.Equal(Settings.DistCalculationMethod.Default, Settings.ParseDistCalculationMethod(null));

            var gps = new GpsSettings();
            gps.TimeInterval = 0;
            // A zero interval is replaced by the default.
            Assert.Equal(GpsSettings.DefaultTimeInterval, gps.TimeInterval);
            var rally = new RallySettings();
            rally.LegNmDecPlaces = 8;
            rally.Penalties.MinScoreSeconds = 0.3;
            // Decimal places above 6 are clamped to 6.
            Assert.Equal(6, rally.LegNmDecPlaces);
            Assert.Equal(0.5, rally.Penalties.ScoreRoundingOffset);
            // LengthFromMeter here divides by 1852, the meters in a nautical mile: 3429.904 / 1852
            // = 1.852.
            Assert.Equal(1.852, rally.LengthFromMeter(3429.904), 9);
        }
    }
}
