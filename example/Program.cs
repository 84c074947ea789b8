/*
 * Reads an NMEA track line by line into a list of log records, printing each record and, when
 * there are at least two, the course totals, then licence details. Settings are restored from
 * settings.xml before reading, and the optional second argument replaces the distance method. An
 * event handler on the reader builds and appends each record, then swaps in a fresh builder that
 * the read loop passes on with the next line. The settings are saved again before the normal exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelnoRa.Framework;

namespace SelnoRa.Example
{
    /// <summary>
    /// Reads an NMEA track into records, totals the course and prints both.
    /// Usage: SelnoRa.Example.exe track.nmea [Default|Legacy|Haversine|Karney]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: SelnoRa.Example.exe track.nmea [Default|Legacy|Haversine|Karney]");
                return 1;
            }
            if (!File.Exists(args[0]))
            {
                Console.WriteLine("No such file: " + args[0]);
                return 1;
            }

            var saveData = new SaveData("settings.xml");
            saveData.AddSection(Settings.Core);
            saveData.AddSection(Settings.Analysis);
            saveData.AddSection(Settings.Gps);
            saveData.AddSection(Settings.Rally);
            saveData.AddSection(Settings.Browser);
            saveData.Restore();
            if (args.Length > 1)
            {
                Settings.DistanceCalculationMethod = Settings.ParseDistCalculationMethod(args[1]);
            }

            var records = new List<LogRecord>();
            var reader = new NmeaReader();
            var builder = new LogRecordBuilder(0, true);
            // The first record gets distance 0; each later one gets its distance from the last
            // stored record. The new builder is given the current record count.
            reader.NewLogRecordEvent += record =>
            {
                LogRecord previous = records.Count == 0 ? null : records[records.Count - 1];
                record.distance = previous == null ? 0 : TtMath.ComputeDistance(previous.lat, previous.lon, record.lat, record.lon);
                records.Add(record.Build());
                builder = new LogRecordBuilder(records.Count, false);
            };
            // Passed by ref for every line, so a date the reader sets stays in effect for the
            // lines after it.
            DateTime date = DateTime.MinValue;
            foreach (string line in File.ReadLines(args[0]))
            {
                reader.Read(line.Trim(), ref date, builder);
            }

            Console.WriteLine("Distance method: " + Settings.DistanceCalculationMethod);
            foreach (LogRecord record in records)
            {
                Console.WriteLine("{0}  {1,11:F6} {2,12:F6} {3,8:F2} km/h", record["TIME"], record.lat, record.lon, record.speed);
            }
            if (records.Count > 1)
            {
                // The first record seeds the totals, the middle ones are added and the last
                // completes them. With two records the loop does not run and records[1] goes
                // straight to Complete.
                var totals = new LogTotals(LogRecord.Total.Course, records[0]);
                for (int i = 1; i < records.Count - 1; i++)
                {
                    totals.Add(records[i]);
                }
                totals.Complete(records[records.Count - 1]);
                Console.WriteLine("Course: {0:F1} m in {1}, {2:F2} km/h, bearing {3:F0} deg",
                    totals.Distance, DateUtils.ShortStringFromInterval(totals.Time), totals.SpeedKmh, totals.Bearing);
            }

            Console.WriteLine("Licence: " + Register.Status + (Register.Error.Length > 0 ? " (" + Register.Error + ")" : ""));
            Console.WriteLine("Licensed features: " + string.Join(", ", Modules.CurrentLicensedFeatureNames(Register.AppCode)));
            saveData.Save();
            return 0;
        }
    }
}
