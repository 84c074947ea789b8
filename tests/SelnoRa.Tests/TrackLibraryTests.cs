/*
 * Works the track-library helpers against the real folder tree under TrackRoot: year folders, then
 * month folders, then event folders named with the weekday and day number. Tests create the
 * folders they then list, so they can check how listings are ordered and filtered. Names are
 * traced from date and event name to path and back to event name and number. Deletion is checked
 * to remove the folder, and a track's folder goes when its last file goes.
 */
using System;
using System.IO;
using SelnoRa.Framework;
using Xunit;

namespace SelnoRa.Tests
{
    public class TrackLibraryTests
    {
        [Fact]
        public void CreatesAndListsEventFolders()
        {
            var date = new DateTime(2015, 3, 19);

            // The event folder is TrackRoot, then year, then short month name, then weekday and
            // day joined with no space, then a space and the event name.
            string path = TrackLibrary.CreateEventPath(date, "Race 3");

            Assert.Equal(TrackLibrary.TrackRoot + "2015\\Mar\\Thu19 Race 3", path);
            Assert.True(Directory.Exists(path));
            Assert.Contains("2015", TrackLibrary.RootFolders());
            // The current year's folder is expected to be there even though this test never
            // creates it.
            Assert.Contains(DateTime.Now.Year.ToString(), TrackLibrary.RootFolders());
            Assert.Equal(new[] { "Mar" }, TrackLibrary.SecondaryFolders("2015"));
            Assert.Equal(new[] { "Thu19 Race 3" }, TrackLibrary.EventFolders("2015", "Mar"));
            Assert.Equal(path, TrackLibrary.GetEventPath("2015", "Mar", "Thu19 Race 3"));
            Assert.Equal("Race 3", TrackLibrary.GetEventName(path));
            // The number is taken from the digits at the end of the event name.
            Assert.Equal(3, TrackLibrary.GetEventNumber("Race 3"));
            Assert.Equal(path + "\\eventData.xml", TrackLibrary.GetEventDataPath("2015", "Mar", "Thu19 Race 3"));

            TrackLibrary.DeleteEvent("2015", "Mar", "Thu19 Race 3");
            Assert.False(Directory.Exists(path));
        }

        [Fact]
        public void EventFoldersComeInDayNumberOrder()
        {
            // Days are created out of order; the listing is expected by day number, while plain
            // text order would put Fri18 before Wed2.
            foreach (int day in new[] { 18, 2, 9, 30 })
            {
                TrackLibrary.CreateEventPath(new DateTime(2014, 4, day), "Evening");
            }
            // Notes has no weekday-and-day prefix and is left out of the event list; Archive is
            // not a month name and is expected after the months.
            Directory.CreateDirectory(TrackLibrary.TrackRoot + "2014\\Apr\\Notes");
            Directory.CreateDirectory(TrackLibrary.TrackRoot + "2014\\Jan");
            Directory.CreateDirectory(TrackLibrary.TrackRoot + "2014\\Archive");

            Assert.Equal(new[] { "Wed2 Evening", "Wed9 Evening", "Fri18 Evening", "Wed30 Evening" },
                TrackLibrary.EventFolders("2014", "Apr"));
            Assert.Equal(new[] { "Jan", "Apr", "Archive" }, TrackLibrary.SecondaryFolders("2014"));
        }

        [Fact]
        public void FindsAnEventSavedWithALeftToRightMark()
        {
            string folder = TrackLibrary.TrackRoot + "2013\\Jul\\";
            // The folder name contains a left-to-right mark, U+200E.
            Directory.CreateDirectory(folder + "Sat6 \u200E.243 First");

            // The lookup is expected to ignore letter case and the mark. It returns null when no
            // event of that name exists, or when the year folder is missing.
            Assert.Equal("Sat6 \u200E.243 First", Path.GetFileName(TrackLibrary.FindEventPath(folder + "SAT6 .243 first")));
            Assert.Null(TrackLibrary.FindEventPath(folder + "Sat6 Second"));
            Assert.Null(TrackLibrary.FindEventPath(TrackLibrary.TrackRoot + "1999\\Jul\\Sat6 First"));
            // The existing folder is reused rather than a second one made
            Assert.Equal("", TrackLibrary.ValidateCandidateEventName(new DateTime(2013, 7, 6), ".243 First"));
            // A slash in a candidate name comes back as a dot.
            Assert.Equal("A.B", TrackLibrary.ValidateCandidateEventName(new DateTime(2013, 7, 6), "A/B"));
        }

        [Fact]
        public void LoadedTrackPathsAreNumbered()
        {
            var date = new DateTime(2015, 3, 14);
            // The file name is the date digits, then the name with slash turned to underscore,
            // then a counter that starts at 1.
            string first = TrackLibrary.LoadedTrackPath(date, "Club/Race");
            Assert.Equal(TrackLibrary.LoadedTracksDir + "20150314-Club_Race-1.csv", first);

            // Once the first file exists, the counter moves to 2. An empty name drops its part and
            // its dash entirely.
            File.WriteAllText(first, "");
            Assert.Equal(TrackLibrary.LoadedTracksDir + "20150314-Club_Race-2.csv", TrackLibrary.LoadedTrackPath(date, "Club/Race"));
            Assert.Equal(TrackLibrary.LoadedTracksDir + "20150314-1.csv", TrackLibrary.LoadedTrackPath(date, ""));
            File.Delete(first);
        }

        [Fact]
        public void DeleteTrackRemovesTheEmptiedFolder()
        {
            string folder = TrackLibrary.CreateEventPath(new DateTime(2012, 8, 1), "Tracks");
            File.WriteAllText(folder + "\\a.csv", "");
            File.WriteAllText(folder + "\\b.csv", "");

            // Removing one of two tracks keeps the folder. Removing the last one deletes the
            // folder as well.
            TrackLibrary.DeleteTrack(folder + "\\a.csv");
            Assert.True(Directory.Exists(folder));
            TrackLibrary.DeleteTrack(folder + "\\b.csv");
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void InvalidCharacters()
        {
            // Both the slash and the backquote are replaced. A plain event name with a space and
            // digits has no invalid character.
            Assert.Equal("a_b_c", TrackLibrary.ReplaceInvalidChars("a/b`c", '_', false));
            Assert.True(TrackLibrary.HasInvalidChars("a`b"));
            Assert.False(TrackLibrary.HasInvalidChars("Race 3"));
            Assert.True(TrackLibrary.CheckWriteAccess(TrackLibrary.BackupDir));
            // A folder that does not exist reports no write access.
            Assert.False(TrackLibrary.CheckWriteAccess(TrackLibrary.TrackRoot + "no-such-folder"));
        }

        [Fact]
        public void RootIsMyTracksInHome()
        {
            // TrackRoot is built from HOME with backslashes, while the existence check uses
            // forward slashes, so both forms are expected to reach the same folder.
            string home = Environment.GetEnvironmentVariable("HOME");
            Assert.Equal(home + "\\My Tracks\\", TrackLibrary.TrackRoot);
            Assert.True(Directory.Exists(home + "/My Tracks/" + DateTime.Now.Year));
            Assert.Equal("", TrackLibrary.MonthName(12));
        }
    }
}
