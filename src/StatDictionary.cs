/*
 * Keeps a process-wide registry of stat definitions keyed by name. Each definition gets a fixed
 * slot index into the double arrays that records carry. The static constructor registers nine
 * built-in stats in slots 0 to 8, and custom stats defined later take the following slots. Other
 * code turns keys into slots with Index, builds or pads arrays with InitialiseStats and formats
 * values through the definitions. InitialiseStats and NonDefaultCount allow for arrays shorter
 * than Count, which happens when a stat is defined after an array was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelnoRa.Framework
{
    public static class StatDictionary
    {
        /// <summary>
        /// Describes one stat. Index is its slot in every stats array. TagName and TagIndex
        /// identify it for FindTag and FindTags. DefaultValue marks a slot that holds no real
        /// value.
        /// </summary>
        public class StatDef
        {
            public int Index;
            public string Key;
            public string Name;
            public string TagName;
            public int TagIndex;
            public int DateIndex;
            public int TimeIndex;
            public string Units;
            public string Format;
            public double DefaultValue;
            public bool Custom;
            public bool InUse;

            public string LongName
            {
                get
                {
                    // For example, Name "Speed" with Units "km/h" gives "Speed (km/h)". Empty
                    // units give the name alone.
                    if (0 != Units.Length)
                        return String.Format("{0} ({1})", Name, Units);
                    return Name;
                }
            }

            public override String ToString()
            {
                return LongName;
            }
        }

        /// <summary>
        /// Registry shared by every caller. _nextIndex is the next free slot. _firstCustomIndex is
        /// -1 until the first custom stat is defined.
        /// </summary>
        static Dictionary<String, StatDef> _defs;
        static int _nextIndex;
        static int _firstCustomIndex;

        static StatDictionary()
        {
            _defs = new Dictionary<String, StatDef>();
            _nextIndex = 0;
            _firstCustomIndex = -1;

            // Some built-ins default to -1 and others to 0. A value equal to the default counts as
            // unset in NonDefaultCount.
            DefineStat("LATITUDE", "Lat", "", "F6", -1);
            DefineStat("LONGITUDE", "Lon", "", "F6", -1);
            DefineStat("DISTANCE", "Distance", "m", "F2", -1);
            DefineStat("SPEED", "Speed", "km/h", "F3", -1);
            DefineStat("BEARING", "Bearing", "deg", "F0", 0);
            DefineStat("LEGBEARING", "Leg Bearing", "deg", "F0", 0);
            DefineStat("VEER", "Veer", "deg", "F0", 0);
            DefineStat("D2F", "Distance To Finish", "m", "F1", 0);
            DefineStat("D2M", "Distance To Mark", "m", "F1", 0);
        }

        public static int DefineStat(String key, String name, String units, String format, double defaultValue)
        {
            return DefineStat(key, name, String.Empty, -1, -1, -1, units, format, defaultValue, false);
        }

        public static int DefineCustomStat(String key, String name, String tagName, int tagIndex, int dateIndex, int timeIndex, String units, String format, double defaultValue)
        {
            int index = DefineStat(key, name, tagName, tagIndex, dateIndex, timeIndex, units, format, defaultValue, true);

            // Only the first custom definition sets this slot. Redefining a key that already
            // exists keeps its original slot.
            if (-1 == _firstCustomIndex)
                _firstCustomIndex = index;

            return index;
        }

        private static int DefineStat(String key, String name, String tagName, int tagIndex, int dateIndex, int timeIndex, String units, String format, double defaultValue, bool custom)
        {
            StatDef def;

            // A key that already exists keeps its index and InUse flag, but every other field is
            // overwritten. This includes Custom, so redefining a built-in key as custom marks it
            // custom.
            if (_defs.ContainsKey(key))
                def = _defs[key];
            else
            {
                def = new StatDef();
                def.Key = key;
                def.Index = _nextIndex++;
                def.InUse = false;
                _defs.Add(key, def);
            }

            def.Name = name;
            def.TagName = tagName;
            def.TagIndex = tagIndex;
            def.DateIndex = dateIndex;
            def.TimeIndex = timeIndex;
            def.Units = units;
            def.Format = format;
            def.DefaultValue = defaultValue;
            def.Custom = custom;

            return def.Index;
        }

        // Copy the given stats, filling any missing ones with their default values
        public static double[] InitialiseStats(double[] statsArg)
        {
            // The result always has one slot per defined stat, which may be more than statsArg
            // holds.
            double[] stats = new double[_defs.Count];

            foreach (StatDef def in _defs.Values)
            {
                // A null or shorter source is padded with defaults. For example, a 9-slot array
                // copied after a tenth stat is defined gets that stat's default in slot 9.
                if (null != statsArg && def.Index < statsArg.Length)
                    stats[def.Index] = statsArg[def.Index];
                else
                    stats[def.Index] = def.DefaultValue;
            }

            return stats;
        }

        public static IEnumerable<String> ListKeys()
        {
            return _defs.Keys;
        }

        public static IEnumerable<StatDef> ListCustomStats(bool inUseOnly)
        {
            List<StatDef> stats = new List<StatDef>();

            // With no custom stats defined, the result is an empty list.
            if (-1 != _firstCustomIndex)
            {
                foreach (StatDef stat in _defs.Values)
                {
                    if (stat.Custom)
                    {
                        // With inUseOnly false every custom stat is listed. With it true, only
                        // those passed to SetInUse are listed.
                        if (stat.InUse || !inUseOnly)
                            stats.Add(stat);
                    }
                }
            }

            return stats;
        }

        public static bool Defined(String key)
        {
            return _defs.ContainsKey(key);
        }

        public static bool FindTag(String tagName, int tagIndex, out StatDef statDef)
        {
            foreach (StatDef def in _defs.Values)
            {
                if (def.TagName == tagName)
                {
                    // A tagIndex of -1 matches any TagIndex, so the first definition with that tag
                    // name is returned.
                    if (-1 == tagIndex || tagIndex == def.TagIndex)
                    {
                        statDef = def;
                        return true;
                    }
                }
            }

            // On a miss, statDef is a fresh definition with null strings and zero numbers, not
            // null.
            statDef = new StatDef();

            return false;
        }

        public static IList<StatDef> FindTags(String tagName)
        {
            List<StatDef> matches = new List<StatDef>();

            foreach (StatDef def in _defs.Values)
            {
                if (def.TagName == tagName)
                {
                    matches.Add(def);
                }
            }

            return matches;
        }

        public static int Index(String key)
        {
            // The dictionary indexer throws KeyNotFoundException for an undefined key.
            StatDef def = _defs[key];
            return def.Index;
        }

        public static StatDef GetDefs(String key)
        {
            return _defs[key];
        }

        public static StatDef GetDefs(int ix)
        {
            // A linear search by slot. It throws if no definition owns that slot.
            foreach (StatDef def in _defs.Values)
            {
                if (def.Index == ix)
                    return def;
            }
            throw new InvalidOperationException("No definition available for stat[" + ix + "]");
        }

        public static String FormatValue(double[] stats, String key)
        {
            StatDef def;
            // An unknown key formats as an empty string rather than throwing.
            if (_defs.TryGetValue(key, out def))
                return FormatValue(def, stats[def.Index]);
            else
                return String.Empty;
        }

        public static String FormatValue(StatDef def, double value)
        {
            // An empty format, or one containing '%', falls back to two decimal places.
            if (0 == def.Format.Length || def.Format.Contains("%"))
                return value.ToString("F2", TtMath.NumberFormat);
            else
                return value.ToString(def.Format, TtMath.NumberFormat);
        }

        public static Dictionary<String, String> MakeStringData(double[] stats)
        {
            Dictionary<String, String> data = new Dictionary<String, String>();

            foreach (StatDef def in _defs.Values)
            {
                // stats must have a slot for every definition, or indexing throws.
                data.Add(def.Key, FormatValue(def, stats[def.Index]));
            }

            return data;
        }

        public static int Count
        {
            get { return _defs.Count; }
        }

        public static bool HasCustomStats
        {
            get { return -1 != _firstCustomIndex; }
        }

        public static int FirstCustomIndex
        {
            get { return _firstCustomIndex; }
        }

        public static int NonDefaultCount(double[] stats)
        {
            int count = 0;

            foreach (StatDef def in _defs.Values)
            {
                // A definition whose slot lies beyond the array ends the count.
                if (def.Index >= stats.Length)
                    break;
                if (stats[def.Index] != def.DefaultValue)
                    ++count;
            }

            return count;
        }

        public static void SetInUse(String key)
        {
            StatDef def = _defs[key];
            // The flag only ever turns on here. No method in this class clears it.
            if (!def.InUse)
            {
                def.InUse = true;
            }
        }
    }
}
