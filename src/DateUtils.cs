/*
 * Converts between DateTime values, ISO-style date strings, clock-style interval strings and
 * seconds or milliseconds since the Unix epoch. TryParse accepts only three fixed layouts, while
 * DateFromDateTimeString scans the text by hand, hands the clock part to RefIntervalFromTimeString
 * and removes any offset to give UTC. The Unix conversions read Utc values as they are, convert
 * Local ones first and treat Unspecified ones as UTC.
 */
using System;
using System.Globalization;

namespace SelnoRa.Framework
{
    public static class DateUtils
    {
        /// <summary>
        /// Shared by the formatters and TryParse; 'Z' is not a format specifier, so it is written
        /// and matched as a literal character.
        /// </summary>
        static readonly string _dateFormat =  "yyyy-MM-dd";
        static readonly string _dateTimeFormat1 =  "yyyy-MM-ddTHH:mm:ssZ";
        static readonly string _dateTimeFormat2 =  "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// The fields are written as stored, whatever the Kind; no conversion to UTC happens here.
        /// </summary>
        public static string UtcToStringNoMs(this DateTime utc)
        {
            return utc.ToString(_dateTimeFormat1, TtMath.DateTimeFormat);
        }
        public static string UtcToStringWithMs(this DateTime utc)
        {
            return utc.ToString(_dateTimeFormat2, TtMath.DateTimeFormat);
        }

        public static DateTime AddTimeSpan(this DateTime dt, TimeSpan ts)
        {
            return dt + ts;
        }

        public static DateTime SubtractTimeSpan(this DateTime dt, TimeSpan ts)
        {
            return dt - ts;
        }

        public static TimeSpan Subtract(this DateTime dt, DateTime dt2)
        {
            return dt - dt2;
        }

        public static TimeSpan GetTimeOfDay(this DateTime dt)
        {
            return dt.TimeOfDay;
        }

        /// <summary>
        /// Accepts "h", "h:m" or "h:m:s": "7:05" gives 7 h 5 min and "1:2:3" gives 1 h 2 min 3 s.
        /// </summary>
        public static TimeSpan RefIntervalFromTimeString(string timeString)
        {
            int hour = 0;
            int minute = 0;
            int second = 0;

            int idx = timeString.IndexOf(':');
            // A parse failure is swallowed and keeps the parts read before it, so "12:xx" yields
            // 12 h, and text with no leading number yields zero.
            try
            {
                if (idx == -1)
                    hour = int.Parse(timeString);
                else
                {
                    hour = int.Parse(timeString.Substring(0, idx));
                    int len = timeString.Length;
                    int idx2 = timeString.IndexOf(':', idx + 1, len - (idx + 1));
                    if (idx2 == -1)
                        minute = int.Parse(timeString.Substring(idx + 1));
                    else
                    {
                        minute = int.Parse(timeString.Substring(idx + 1, idx2 - (idx + 1)));
                        second = int.Parse(timeString.Substring(idx2 + 1));
                    }
                }
            }
            catch (Exception)
            {
            }

            // The TimeSpan constructor carries out-of-range parts over, so "0:90" gives 1 h 30
            // min.
            return new TimeSpan(0, hour, minute, second, 0);
        }
 
        /// <summary>
        /// The whole string must match one layout under the invariant culture; an explicit offset
        /// such as +02:00 fails, leaving utc at its default.
        /// </summary>
        public static bool TryParse(string dtStr, out DateTime utc)
        {
            return DateTime.TryParseExact(dtStr, 
                new string[] {_dateFormat, _dateTimeFormat1, _dateTimeFormat2},
                CultureInfo.InvariantCulture, 
                DateTimeStyles.RoundtripKind, out utc);
        }

        /// <summary>
        /// Example: "2021-06-15T12:30:45.250+02:00" gives 10:30:45.250 UTC. The separator is read
        /// from the fifth character, so a four-digit year is required; text without 'T' gives the
        /// default DateTime.
        /// </summary>
        public static DateTime DateFromDateTimeString(string dtStr)
        {
            int tOff = dtStr.IndexOf('T');
            if (tOff == -1)
                return new DateTime();                                      // Blank time
            
            int timeOff = tOff + 1;
            char bar = dtStr[4];                                            // use the dash or slash the file says is a delim
            int year = int.Parse(dtStr.Substring(0, 4));
            int nextBar = dtStr.IndexOf(bar, 5, dtStr.Length-5);
            int month = int.Parse(dtStr.Substring(5, nextBar - 5));
            int day = int.Parse(dtStr.Substring(nextBar+1, tOff - nextBar - 1));
            DateTime date = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);

            // assume for now that fractional seconds must precede time zone (if time zone exists)
            int lastIndex = dtStr.Length-1;
            // Assumes two-digit hour, minute and second, so the fraction dot sits 8 characters
            // after 'T'; the text may end there.
            int fracIndex = dtStr.Length > timeOff+8 && dtStr[timeOff+8] == '.' ? timeOff+8 : -1;
            // Searching from the fraction position skips the date's dashes, so only an offset sign
            // is found.
            int tzMinusIndex = dtStr.IndexOf('-', timeOff+8);
            int tzPlusIndex = dtStr.IndexOf('+', timeOff+8);
            TimeSpan addToZulu = TimeSpan.FromSeconds(0);

            // Without an offset or fraction the time runs to a trailing 'Z' or to the end.
            int endIndex = dtStr[lastIndex] == 'Z' ? lastIndex : dtStr.Length;
            // A minus offset makes addToZulu negative and the final subtraction adds it back:
            // "10:00:00-05:00" gives 15:00 UTC.
            if (tzMinusIndex != -1)
            {
                endIndex = tzMinusIndex;
                int hh = int.Parse(dtStr.Substring(tzMinusIndex+1,2));
                int mm = 0;
                // Offset minutes are read only if text follows the hours: "+0530" and "+05:30"
                // both give 5 h 30 min, "+05" gives 5 h.
                if (dtStr.Length > tzMinusIndex+4)
                {
                    int mmIdx = dtStr[tzMinusIndex+3] == ':' ? tzMinusIndex + 4 : tzMinusIndex + 3;
                    mm = int.Parse(dtStr.Substring(mmIdx, 2));
                }
                addToZulu = -TimeSpan.FromSeconds(hh * 3600 + mm * 60);
            }
            else if (tzPlusIndex != -1)
            {
                endIndex = tzPlusIndex;
                int hh = int.Parse(dtStr.Substring(tzPlusIndex+1,2));
                int mm = 0;
                if (dtStr.Length > tzPlusIndex+4)
                {
                    int mmIdx = dtStr[tzPlusIndex + 3] == ':' ? tzPlusIndex + 4 : tzPlusIndex + 3;
                    mm = int.Parse(dtStr.Substring(mmIdx, 2));
                }
                addToZulu = TimeSpan.FromSeconds(hh * 3600 + mm * 60);
            }

            int fracSecond = 0;
            // Exactly three digits are read as milliseconds; because this runs last, the fraction
            // dot rather than the offset or Z ends the clock text.
            if (fracIndex != -1)
            {
                fracSecond = int.Parse(dtStr.Substring(fracIndex+1,3));
                endIndex = fracIndex;
            }

            // The date part was built with Utc kind, and adding the interval keeps that kind.
            TimeSpan interval = RefIntervalFromTimeString(dtStr.Substring(timeOff, endIndex - timeOff));
            if (fracSecond != 0) 
                interval += TimeSpan.FromMilliseconds(fracSecond);
                
            return date.AddTimeSpan(interval - addToZulu);
        }

        /// <summary>
        /// Hours come from TotalHours, so 25 h gives "25:00:00"; -90 s gives "-01:30" and 3725 s
        /// gives "01:02:05". The sign is printed once and every part uses its absolute value.
        /// </summary>
        public static string ShortStringFromInterval(TimeSpan time, bool hideZeroHours = true)
        {
            int hours = (int)time.TotalHours;
            string sign = time.TotalSeconds < 0 ? "-" : "";
            if (hours == 0 && hideZeroHours)
                return String.Format("{0}{1:D2}:{2:D2}", sign, Math.Abs(time.Minutes), Math.Abs(time.Seconds));
            return String.Format("{0}{1:D2}:{2:D2}:{3:D2}", sign, Math.Abs(hours), Math.Abs(time.Minutes), Math.Abs(time.Seconds));
        }

        // note that UxTime only handles UTC dates, so convert if we are given non-UTC time

        // convert DateTime to UxTime in seconds
        public static long ToUxTimeUtc(this DateTime dtUtc)
        {
            // The cast truncates toward zero: 1.9 s after the epoch gives 1, and 1.9 s before it
            // gives -1.
            if (dtUtc.Kind == DateTimeKind.Utc)
            {
                TimeSpan tsUx = dtUtc.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                return (long) tsUx.TotalSeconds;
            }
                
            if (dtUtc.Kind == DateTimeKind.Local)
            {
                DateTime universal = dtUtc.ToUniversalTime();
                TimeSpan tsUx = universal.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                return (long) tsUx.TotalSeconds;
            }

            // DateTime subtraction ignores Kind, so Unspecified fields are measured as if already
            // UTC.
            return (long) dtUtc.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        // convert DateTime to UxTime in milliseconds
        public static long ToUxTimeMsUtc(this DateTime dtUtc)
        {
            if (dtUtc.Kind == DateTimeKind.Utc)
            {
                TimeSpan tsUx = dtUtc.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                return (long)tsUx.TotalMilliseconds;
            }
                
            if (dtUtc.Kind == DateTimeKind.Local)
            {
                DateTime universal = dtUtc.ToUniversalTime();
                TimeSpan tsUx = universal.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                return (long)tsUx.TotalMilliseconds;
            }

            return (long)dtUtc.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
        }

        /// <summary>
        /// The result has Utc kind, so ToUxTimeUtc takes its first branch and whole seconds
        /// round-trip exactly.
        /// </summary>
        public static DateTime FromUxTimeUtc(long uxTime_t)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(uxTime_t);
        }

        public static DateTime FromUxTimeMsUtc(long uxTimeMs_t)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(uxTimeMs_t);
        }


    }
}
