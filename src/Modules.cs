/*
 * Treats each Feature as a bit position in an integer licence code and lists the features still
 * offered. Enum values index the name array, so both must keep the same order. Superseded features
 * are dropped from the Current lists, which all come out the same length and order, and
 * CurrentLicensedFeatureNames relies on that to pair names with licence bits.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelnoRa.Framework
{
    public static class Modules
    {
        public enum Feature
        {
            Base,
            Selector,
            Legs,			            // audio alerts & voice, laylines
            Charts,
            EventEditor,        	    // race editor, timeline speed control
            ClubTools,                  // multiple sailors, course builder, edit laylines, car tracking, course viewing
            NavigationRally,            // rally course editing and rally scoreboard
            RaceReports,                // email of race, link to save from existing race (makes metrics file), and Charts info in reports
            TrackLoader                 // Loading tracks from RawGpsData directory into TtWorkspace
        }

        static readonly string[] _featureNames = new[]
        {
            "Live Race Editor and Player",
            "Selector",
            "Legs",
            "Charts",
            "Logged Tracking",
            "Club Regatta",
            "Navigation Rally",
            "Race Reports",
            "Track Loader"
        };

        /// <summary>
        /// They keep their enum values and bit positions, so the bits of later features do not
        /// shift.
        /// </summary>
        static readonly int[] _supercededFeatures = new[] {(int) Feature.Selector, (int)Feature.Legs, (int)Feature.Charts};

        /// <summary>
        /// Selector is also superseded, so of these only Base shows in the Current lists.
        /// </summary>
        static readonly int[] _defaultFeatures = new[] {(int) Feature.Base, (int) Feature.Selector};
        public static int[] DefaultFeatures { get { return _defaultFeatures; } }

        public static string[] FeatureNames
        { get { return _featureNames; } }
        public static string[] CurrentFeatureNames
        {
            get
            {
                // Nine names minus three superseded leaves six entries, for Base, EventEditor,
                // ClubTools, NavigationRally, RaceReports and TrackLoader in that order.
                string[] names = new string[_featureNames.Length - _supercededFeatures.Length];
                int ci = 0;
                for (int ii = 0; ii < _featureNames.Length; ++ii)
                {
                    if (!_supercededFeatures.Contains(ii))
                        names[ci++] = _featureNames[ii];
                }

                return names;
            }
        }
        public static Feature[] CurrentFeatures
        {
            get
            {
                Feature[] features = new Feature[_featureNames.Length - _supercededFeatures.Length];
                int ci = 0;
                for (int ii = 0; ii < _featureNames.Length; ++ii)
                {
                    if (!_supercededFeatures.Contains(ii))
                        features[ci++] = (Feature) ii;
                }
                return features;
            }
        }

        /// <summary>
        /// Bits are read in ascending order, and granting works because a granting bit comes before
        /// the bit it grants: ClubTools (5) sets RaceReports (7), and EventEditor (4) or
        /// NavigationRally (6) sets TrackLoader (8). Code 32 gives [false, false, true, false,
        /// true, false].
        /// </summary>
        public static bool[] CurrentLicensedFeatures(int code)
        {
            bool[] booleans = new bool[_featureNames.Length - _supercededFeatures.Length];
            int ei = 0;
            for (int ii = 0; ii < _featureNames.Length; ++ii)
            {
                bool bit = 1 == ((code>>ii) & 1);
                if (!_supercededFeatures.Contains(ii))
                {
                    booleans[ei++] = bit;
                    // code is a local copy, so granted bits change only this call's result.
                    if (bit)
                    {
                        // Changes made 3/2/2016 in preparation for features in code being made obselete
                        if (ii == (int)Feature.ClubTools)
                            code |= (1 << (int)Feature.RaceReports);

                        if (ii == (int)Feature.EventEditor || ii == (int)Feature.NavigationRally)
                            code |= (1 << (int)Feature.TrackLoader); // editor has track loading capability
                    }
                }
            }
            return booleans;
        }

        public static string[] CurrentLicensedFeatureNames(int code)
        {
            // With code 32 this yields "Club Regatta" and "Race Reports".
            string[] names = CurrentFeatureNames;
            bool[] bits = CurrentLicensedFeatures(code);

            List<string> licensed = new List<string>();
            for (int ii = 0; ii < bits.Length; ++ii)
            {
                if (bits[ii])
                    licensed.Add(names[ii]);
            }
            return licensed.ToArray();
        }
    }
}
