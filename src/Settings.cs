/*
 * Holds application-wide settings in static fields and exposes them through static properties. The
 * private constructor registers each named setting with its base group as a getter that renders
 * the value as text and a setter that parses text back. Unknown text falls back to a fixed value
 * or leaves the current one. Changing the length units, speed units or lat/lon format raises
 * SettingsUnitsChangedEvent. Changing the length units also rescales the stored default length.
 * Core and the other groups are single static instances.
 */
using System;

namespace SelnoRa.Framework
{
	public class Settings : SettingsGroup
	{
		private Settings()
			: base("Settings")
		{
			// Only "m" and "ft" are accepted; any other text leaves the units unchanged.
			Add("DefaultLengthUnits", () => DefaultLengthUnitsName, v => {
				if (v == "m")
				{
					DefaultLengthUnits = LengthUnits.Meter;
				}
				else if (v == "ft")
				{
					DefaultLengthUnits = LengthUnits.Feet;
				}
			});
			AddDouble("DefaultLength", () => DefaultLength, v => DefaultLength = v, "F1");
			// Round trip works for all three: "Knots" and "mph" match directly, and "Km/h" reaches
			// Kmh through the fallback.
			Add("DefaultSpeedUnits", () => DefaultSpeedUnitsName, v => DefaultSpeedUnits = ParseSpeedUnits(v));
			// Any text other than the exact name "Decimal Degrees" selects degrees plus decimal
			// minutes.
			Add("DefaultLatLonFormat", () => LatLonFormatName(DefaultLatLonFormat), v => DefaultLatLonFormat = (v == LatLonFormatName(LatLonFormat.DecimalDegrees))
				? LatLonFormat.DecimalDegrees
				: LatLonFormat.DegreesPlusDecimalMinutes);
			AddInt("NormalReplaySpeed", () => NormalReplaySpeed, v => NormalReplaySpeed = v);
			AddInt("SlowReplaySpeed", () => SlowReplaySpeed, v => SlowReplaySpeed = v);
			AddString("BackGroundColor", () => BackGroundColor, v => BackGroundColor = v.Trim());
			AddString("ForeGroundColor", () => ForeGroundColor, v => ForeGroundColor = v.Trim());
			Add("HandicapMode", () => HandicapMode.ToString(), v => HandicapMode = ParseHandicap(v));
			// Loading sets both the stored default and the method currently in use.
			Add("DistCalculationMethod", () => DefaultDistanceCalculationMethod.ToString(), v => {
				var method = ParseDistCalculationMethod(v);
				DefaultDistanceCalculationMethod = method;
				DistanceCalculationMethod = method;
			});
			AddBool("UseFleets", () => UseFleets, v => UseFleets = v);
			// A zero coordinate is written as null, and text that fails to parse keeps the current
			// value.
			Add("DefaultLat", () => FormatOptionalCoord(DefaultLat), v => DefaultLat = ParseCoord(v, DefaultLat));
			Add("DefaultLon", () => FormatOptionalCoord(DefaultLon), v => DefaultLon = ParseCoord(v, DefaultLon));
		}

		private static string FormatOptionalCoord(double coord)
		{
			// Exactly 0 counts as unset; 47.5 is written with eight decimals as 47.50000000.
			return (coord == 0)
				? null
				: coord.ToString("F8", TtMath.NumberFormat);
		}

		private static double ParseCoord(string text, double current)
		{
			double parsed;
			// NaN is rejected along with unparsable text, so a bad entry never replaces the
			// current coordinate.
			return (TtMath.TryParseDouble(text, out parsed) && !double.IsNaN(parsed))
				? parsed
				: current;
		}

		public enum DistCalculationMethod
		{
			Default,
			Legacy,
			Haversine,
			Karney
		}

		public enum Handicap
		{
			None,
			TCC,
			BSF,
			PerfLine,
			TripleNumber
		}

		public enum LatLonFormat
		{
			/// <summary>Lat and Lon in decimal degrees.</summary>
			DecimalDegrees,
			/// <summary>Lat and Lon in degrees and decimal minutes.</summary>
			DegreesPlusDecimalMinutes
		}

		public enum LengthUnits
		{
			Meter,
			Feet
		}

		public delegate void SettingsUnitsChanged();

		public enum SpeedUnits
		{
			Kmh,
			Knots,
			Mph
		}

		public static Settings Core
		{
			get { return _core; }
		}

		public static AnalysisSettings Analysis
		{
			get { return _analysis; }
		}

		public static GpsSettings Gps
		{
			get { return _gps; }
		}

		public static RallySettings Rally
		{
			get { return _rally; }
		}

		public static BrowserSettings Browser
		{
			get { return _browser; }
		}

		public static LengthUnits DefaultLengthUnits
		{
			get { return _defaultLengthUnits; }
			set
			{
				// Runs only on a real change, so setting the same unit neither rescales the length
				// nor raises the event.
				if (_defaultLengthUnits != value)
				{
					if (value == LengthUnits.Meter)
					{
						// convert
						_defaultLength = TtMath.LengthMeter(_defaultLength);
					}
					else
					{
						// convert
						_defaultLength = TtMath.LengthFeet(_defaultLength);
					}
					// The new unit is stored before the event fires, so handlers read the updated
					// value.
					_defaultLengthUnits = value;
					if (SettingsUnitsChangedEvent!=null) SettingsUnitsChangedEvent();
				}
			}
		}

		public static string DefaultLengthUnitsName
		{
			get {
				 switch(_defaultLengthUnits)
				 {
					case LengthUnits.Meter:
						return "m";
					case LengthUnits.Feet:
						return "ft";
				 }
				 // Reached only for a value outside the enum, such as a cast integer.
				 return string.Empty;
			}
		}

		public static double DefaultLength
		{
			get { return _defaultLength; }
			set { _defaultLength = value; }
		}
		
		/// <summary>
		/// Always in meters; when the units are feet, the stored length is passed through
		/// TtMath.LengthMeter.
		/// </summary>
		public static double DefaultLengthMeter
		{
			get {
				if (_defaultLengthUnits == LengthUnits.Meter)
					return _defaultLength;
				else
					return TtMath.LengthMeter(_defaultLength);
			}
		}

		public static float DefaultSpeedKmh
		{
			get { return _defaultSpeedKmh; }
			set { _defaultSpeedKmh = value; }
		}

		public static SpeedUnits DefaultSpeedUnits
		{
			get { return _defaultSpeedUnits; }
			set
			{
				if (_defaultSpeedUnits != value)
				{
					_defaultSpeedUnits = value;
					if (SettingsUnitsChangedEvent != null) SettingsUnitsChangedEvent();
				}
			}
		}

		public static string DefaultSpeedUnitsName
		{
			get
			{
				switch (_defaultSpeedUnits)
				{
					case SpeedUnits.Knots:
						return "Knots";
					case SpeedUnits.Kmh:
						return "Km/h";
					case SpeedUnits.Mph:
						return "mph";
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// "Knots" must match case exactly, "mph" matches in any case, and everything else,
		/// including null and "Km/h", gives Kmh.
		/// </summary>
		public static SpeedUnits ParseSpeedUnits(string name)
		{
			if (name == "Knots") return SpeedUnits.Knots;
			if (name != null && name.ToLower() == "mph") return SpeedUnits.Mph;
			return SpeedUnits.Kmh;
		}

		public static LatLonFormat DefaultLatLonFormat
		{
			get { return _defaultLatLonFormat; }
			set
			{
				if (_defaultLatLonFormat != value)
				{
					_defaultLatLonFormat = value;
					if (SettingsUnitsChangedEvent != null) SettingsUnitsChangedEvent();
				}
			}
		}

		public static string LatLonFormatName(LatLonFormat format)
		{
			switch (format)
			{
				case LatLonFormat.DecimalDegrees:
					return "Decimal Degrees";
				case LatLonFormat.DegreesPlusDecimalMinutes:
					return "Degrees Decimal minutes";
			}
			return string.Empty;
		}

		public static Handicap HandicapMode
		{
			get { return _handicapMode; }
			set { _handicapMode = value; }
		}

		/// <summary>
		/// Display text only; ParseHandicap does not accept these names.
		/// </summary>
		public static string HandicapModeName
		{
			get
			{
				return GetHandicapModeName(_handicapMode);
			}
		}

		public static string GetHandicapModeName(Handicap handicap)
		{
			switch (handicap)
			{
				case Handicap.TCC:
					return "Time on Time (TCC)";
				case Handicap.BSF:
					return "Time on Distance (BSF)";
				case Handicap.PerfLine:
					return "Performance Line";
				case Handicap.TripleNumber:
					return "Triple Number";
			}
			// Covers None and any value outside the enum.
			return "No Handicaps";
		}

		/// <summary>
		/// Matches the enum names such as "BSF" exactly; unknown text gives TCC, which is also the
		/// field's initial value.
		/// </summary>
		public static Handicap ParseHandicap(string name)
		{
			foreach (Handicap handicap in new []{Handicap.None, Handicap.TCC, Handicap.BSF, Handicap.PerfLine, Handicap.TripleNumber})
			{
				if (name == handicap.ToString())
				{
					return handicap;
				}
			}
			return Handicap.TCC;
		}

		public static DistCalculationMethod DistanceCalculationMethod
		{
			get { return _currentDistCalculationMethod; }
			set { _currentDistCalculationMethod = value; }
		}
		public static DistCalculationMethod DefaultDistanceCalculationMethod
		{
			get { return _defaultDistCalculationMethod; }
			set { _defaultDistCalculationMethod = value; }
		}

		/// <summary>
		/// Exact enum names only; anything else, including null, gives Default.
		/// </summary>
		public static DistCalculationMethod ParseDistCalculationMethod(string name)
		{
			if (name == DistCalculationMethod.Haversine.ToString()) return DistCalculationMethod.Haversine;
			if (name == DistCalculationMethod.Karney.ToString()) return DistCalculationMethod.Karney;
			if (name == DistCalculationMethod.Legacy.ToString()) return DistCalculationMethod.Legacy;
			return DistCalculationMethod.Default;
		}

		public static bool UseFleets
		{
			get { return _useFleets; }
			set { _useFleets = value; }
		}

		/// <summary>
		/// Read-only; only the initializer below sets it.
		/// </summary>
		public static int MaxExportRecords
		{
			get { return _maxExportRecords; }
		}
		public static TimeSpan MaxUpdateInterval
		{
			get { return _maxUpdateInterval; }
		}
		public static TimeSpan UpdateInterval
		{
			get { return _updateInterval; }
			set { _updateInterval = value; }
		}
		public static TimeSpan UpdateWindow
		{
			get { return _updateWindow; }
			set { _updateWindow = value; }
		}

		
		/// <summary>
		/// Keeps slow at or below normal: with normal 8 and slow 4, setting normal to 2 also lowers
		/// slow to 2.
		/// </summary>
		public static int NormalReplaySpeed
		{
			get { return _normalReplaySpeed; }
			set {
				_normalReplaySpeed = value;
				if (_normalReplaySpeed < _slowReplaySpeed)
					_slowReplaySpeed = _normalReplaySpeed;
			}
		}
		/// <summary>
		/// Pushes normal up when needed: with normal 8, setting slow to 10 raises normal to 10.
		/// </summary>
		public static int SlowReplaySpeed
		{
			get { return _slowReplaySpeed; }
			set { 
				_slowReplaySpeed = value;
				if (_slowReplaySpeed > _normalReplaySpeed)
					_normalReplaySpeed = _slowReplaySpeed;
			}
		}

		public static string BackGroundColor
		{
			get { return _backGroundColor; }
			set { _backGroundColor = value; }
		}
		
		public static string ForeGroundColor
		{
			get { return _foreGroundColor; }
			set { _foreGroundColor = value; }
		}

		public static double DefaultLat
		{
			get { return _defaultLat; }
			set { _defaultLat = value; }
		}

		public static double DefaultLon
		{
			get { return _defaultLon; }
			set { _defaultLon = value; }
		}

		/// <summary>
		/// Raised only by the length units, speed units and lat/lon format setters, and only when
		/// their value actually changes.
		/// </summary>
		public static event SettingsUnitsChanged SettingsUnitsChangedEvent;

		private static double _defaultLength = 4;
		private static float _defaultSpeedKmh = 10;
		private static LengthUnits _defaultLengthUnits = LengthUnits.Meter;
		private static SpeedUnits _defaultSpeedUnits = SpeedUnits.Knots;
		private static LatLonFormat _defaultLatLonFormat = LatLonFormat.DegreesPlusDecimalMinutes;
		private static Handicap _handicapMode = Handicap.TCC;
		private static DistCalculationMethod _currentDistCalculationMethod = DistCalculationMethod.Default;
		private static DistCalculationMethod _defaultDistCalculationMethod = DistCalculationMethod.Default;

		private static string _backGroundColor = "LightBlue";
		private static string _foreGroundColor = "MidnightBlue";

		private static int _normalReplaySpeed = 8;
		private static int _slowReplaySpeed = 4;

		private static int _maxExportRecords = 200000;
		private static TimeSpan _maxUpdateInterval = TimeSpan.FromMinutes(5.0);
		private static TimeSpan _updateInterval = TimeSpan.FromSeconds(30.0);
		private static TimeSpan _updateWindow = TimeSpan.FromSeconds(45.0);

		/// <summary>
		/// Zero means unset, which FormatOptionalCoord writes as null.
		/// </summary>
		private static double _defaultLat = 0;
		private static double _defaultLon = 0;
		private static bool _useFleets = false;

		/// <summary>
		/// Declared after every default above, so C# runs all those initializers before these
		/// constructors, and anything read during construction sees the defaults.
		/// </summary>
		private static Settings _core = new Settings();
		private static AnalysisSettings _analysis = new AnalysisSettings();
		private static GpsSettings _gps = new GpsSettings();
		private static RallySettings _rally = new RallySettings();
		private static BrowserSettings _browser = new BrowserSettings();
	}
}
