/*
 * Encodes log records, stat definitions and metadata as NMEA-style lines laid out the way
 * NmeaReader parses them: each encoder fills a word array by field position and passes it with the
 * tag to NmeaCoder.Encode. Positions here start at zero for the first field after the tag, which
 * the reader sees as word 1.
 */
using System.Collections.Generic;
using SelnoRa.Framework.Geometry;

namespace SelnoRa.Framework
{
	/// <summary>
	/// 
	/// $GPRMC,033817.000,A,4902.8828,N,12212.0813,W,000.0,005.9,090109,017.8,E*5E
	/// </summary>
	public static class NmeaWriter
	{
        public static string EncodeGPRMC(LogRecord record)
        {
            string[] words = new string[9];

            // Three fractional digits, so the reader's millisecond parse gets 0-999.
            words[0] = record.utc.ToString("HHmmss.fff", TtMath.DateTimeFormat);

            if (record.ValidCode == LogRecord.Valid.NO_FIX)
                words[1] = "V";
            else
                words[1] = "A";

            // Decimal degrees become whole degrees followed by zero-padded minutes: 5.5 gives
            // "530.000000", which the reader splits two places before the dot into 5 degrees and
            // 30 minutes.
            double latAsPosAngle = System.Math.Abs(record.lat);
            int deg = (int) System.Math.Floor(latAsPosAngle);
            double minute = (latAsPosAngle - deg) * 60;
            words[2] = string.Concat(deg, minute.ToString("00.000000", TtMath.NumberFormat));
            words[3] = record.lat < 0 ? "S" : "N";

            double lonAsPosAngle = System.Math.Abs(record.lon);
            deg = (int) System.Math.Floor(lonAsPosAngle);
            minute = (lonAsPosAngle - deg) * 60;
            words[4] = string.Concat(deg, minute.ToString("00.000000", TtMath.NumberFormat));
            words[5] = record.lon < 0 ? "W" : "E";

            // Slot 7, the course field, is never assigned.
            words[6] = TtMath.SpeedKnots(record.speed).ToString("F3", TtMath.NumberFormat);
            // ddMMyy, as ParseDate expects.
            words[8] = record.utc.ToString("ddMMyy", TtMath.DateTimeFormat);

            return NmeaCoder.Encode("GPRMC", words);
        }

        /// <summary>
        /// Field order matches ParseStatDef; the default value is always written, with eight
        /// decimals.
        /// </summary>
        public static string EncodeStatDef(StatDictionary.StatDef def)
        {
            string[] words = new string[9];
            words[0] = def.Key;
            words[1] = def.Name;
            words[2] = def.TagName;
            words[3] = def.TagIndex.ToString();
            words[4] = def.DateIndex.ToString();
            words[5] = def.TimeIndex.ToString();
            words[6] = def.Units;
            words[7] = def.Format;
            words[8] = def.DefaultValue.ToString("F8", TtMath.NumberFormat);

            return NmeaCoder.Encode("TTDEF", words);
        }

        /// <summary>
        /// The array is sized by the largest index any definition uses, and slots that no
        /// definition claims stay null. An empty list returns string.Empty before tagList[0] is
        /// read.
        /// </summary>
        public static string EncodeCustomStats(List<StatDictionary.StatDef> tagList, LogRecord record)
        {
            int maxTagIndex = -1;
            foreach (StatDictionary.StatDef def in tagList)
            {
                if (def.TagIndex > maxTagIndex)
                    maxTagIndex = def.TagIndex;
                if (def.DateIndex > maxTagIndex)
                    maxTagIndex = def.DateIndex;
                if (def.TimeIndex > maxTagIndex)
                    maxTagIndex = def.TimeIndex;
            }

            if (maxTagIndex == -1)
                return string.Empty;

            string[] words = new string[maxTagIndex + 1];
            foreach (StatDictionary.StatDef def in tagList)
            {
                if (def.TagIndex != -1)
                    words[def.TagIndex] = record.value(def.Key).ToString("F8", TtMath.NumberFormat);
                if (def.DateIndex != -1)
                    words[def.DateIndex] = record.utc.ToString("ddMMyy", TtMath.DateTimeFormat);
                if (def.TimeIndex != -1)
                    words[def.TimeIndex] = record.utc.ToString("HHmmss.fff", TtMath.DateTimeFormat);
            }

            return NmeaCoder.Encode(tagList[0].TagName, words); // Tag the message per the first tag . . .
        }

        public static string EncodeMetaData(string name, string details, string color)
        {
            // Commas are replaced so that no field splits into extra words when read; name is cut
            // to 20 characters and details to 30.
            name = name.Replace(',', ' ');
            if (name.Length > 20)
                name = name.Substring(0, 20);
            details = details.Replace(',', ' ');
            if (details.Length > 30)
                details = details.Substring(0, 30);
            color = color.Replace(',', '-');
            string[] words = {name, details, color};

            return NmeaCoder.Encode("TTMD", words);
        }
	}
}
