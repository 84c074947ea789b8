using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SelnoRa.Framework
{
  /// <summary>
  /// Track Library - utility class for access to local track library
  /// </summary>
  public static class TrackLibrary
  {
    static string _trackRoot;
    static string _tempRoot;
    static string _rootName = "\\My Tracks\\";
    static string _eventDataFile = "eventData.xml";
    static string _raceEventsFile = "raceEvents.xml";

    static string[] _months = new string[12];

    static TrackLibrary()
    {
      // Localised short month names indexed 0 to 11; month folders are named with the same "MMM"
      // format, so they must match the culture used when the folders were created.
      _months[0] = new DateTime(2000, 1, 1).ToString("MMM");
      _months[1] = new DateTime(2000, 2, 1).ToString("MMM");
      _months[2] = new DateTime(2000, 3, 1).ToString("MMM");
      _months[3] = new DateTime(2000, 4, 1).ToString("MMM");
      _months[4] = new DateTime(2000, 5, 1).ToString("MMM");
      _months[5] = new DateTime(2000, 6, 1).ToString("MMM");
      _months[6] = new DateTime(2000, 7, 1).ToString("MMM");
      _months[7] = new DateTime(2000, 8, 1).ToString("MMM");
      _months[8] = new DateTime(2000, 9, 1).ToString("MMM");
      _months[9] = new DateTime(2000, 10, 1).ToString("MMM");
      _months[10] = new DateTime(2000, 11, 1).ToString("MMM");
      _months[11] = new DateTime(2000, 12, 1).ToString("MMM");

      // A registry override takes precedence; a trailing backslash is ensured because later paths
      // are built by plain string concatenation.
      _trackRoot = Registry.GetValue("HKEY_CURRENT_USER\\Software\\SelnoRa", "LocalTrackRoot", null) as string;
      if (_trackRoot != null)
      {
        if (!_trackRoot.EndsWith("\\"))
          _trackRoot += "\\";
      }
      else
      {
        // _rootName starts and ends with a backslash, so this yields a path ending in "\My
        // Tracks\".
        _trackRoot = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + _rootName;
      }

      // the user should have set up a valid track root,
      // but try to create a default root if we can't find it.
      // This may fail if the program does not
      // have write privileges for the parent directory
      if (!InitLocalTrackRoot())
      {
        // _rootName's leading backslash is dropped, so the folder lies under the install directory.
        _trackRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _rootName.Substring(1));

        if (!InitLocalTrackRoot())
          throw new InvalidProgramException(string.Format("Unable to create track root folder: {0}", _trackRoot));
      }

      // make sure we have a track root and year folder
      InitLocalTrackRoot();

      _tempRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    }

    /// <summary>
    /// Creates the track root and a folder for the current year; returns false instead of throwing
    /// when either cannot be created.
    /// </summary>
    static bool InitLocalTrackRoot()
    {
      if (!Directory.Exists(_trackRoot))
      {
        try { Directory.CreateDirectory(_trackRoot); }
        catch (Exception) { return false; } // user may have set a read-only directory
      }
      string year = DateTime.Now.Year.ToString();
      string path = Path.Combine(_trackRoot, year);
      if (!Directory.Exists(path))
      {
        try { Directory.CreateDirectory(path); }
        catch (Exception) { return false; } // user may have set a read-only directory
      }

      return true;
    }

    /// <summary>
    /// Path to local track directory
    /// </summary>
    public static string TrackRoot { get { return _trackRoot; } }

    /// <summary>
    /// Path to transient path storage
    /// </summary>
    public static string TempRoot { get { return _tempRoot; } }

    /// <summary>
    /// Checks accessibility of a directory by creating a scratch file
    /// </summary>
    /// <param name="path">An existing or new directory path string</param>
    /// <param name="fileArg">Caller may specify a specific scratch file.  If not specified, uses Path.GetRandomFileName to construct a file name. This prevents the check from overwriting existing files</param>
    /// <returns>True if file create and delete succeeded</returns>
    public static bool CheckWriteAccess(string path, string fileArg = "")
    {
      // An empty argument selects a random name so an existing file is not overwritten.
      string fileName = (fileArg == "") ? Path.GetRandomFileName() : fileArg;

      try
      {
        // DeleteOnClose removes the scratch file when the stream is disposed, so a successful
        // check leaves nothing behind.
        using (File.Create(Path.Combine(path, fileName), 1, FileOptions.DeleteOnClose))
        { }

        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// File backup folder for settings, gps file uploads, etc.
    /// If the folder doesn't exist in the track root directory, it will be created
    /// </summary>
    public static string BackupDir
    {
      get
      {
        // Creates the folder on every access if missing; creation failures propagate as exceptions
        // to the caller.
        string folder = _trackRoot + "backup\\";
        if (!Directory.Exists(folder))
          Directory.CreateDirectory(folder);

        return folder;
      }
    }

    /// <summary>
    /// Temporary track storage
    /// If the folder doesn't exist in the track root directory, it will be created
    /// </summary>
    public static string LoadedTracksDir
    {
      get
      {
        string folder = _trackRoot + "loadedTracks\\";
        if (!Directory.Exists(folder))
          Directory.CreateDirectory(folder);

        return folder;
      }
    }

    /// <summary>
    /// License file folder path
    /// If the folder doesn't exist in the track root directory, it will be created
    /// </summary>
    public static string LicenseDir
    {
      get
      {
        string folder = _trackRoot + "license\\";
        if (!Directory.Exists(folder))
          Directory.CreateDirectory(folder);

        return folder;
      }
    }

    /// <summary>
    /// HTML report folder path
    /// If the folder doesn't exist in the track root directory, it will be created
    /// </summary>
    public static string ReportsDir
    {
      get
      {
        string folder = _trackRoot + "reports\\";
        if (!Directory.Exists(folder))
          Directory.CreateDirectory(folder);

        return folder;
      }
    }

    /// <summary>
    /// Error file folder path
    /// If the folder doesn't exist in the track root directory, it will be created
    /// </summary>
    public static string ErrorDir
    {
      get
      {
        string folder = _trackRoot + "errors\\";
        if (!Directory.Exists(folder))
          Directory.CreateDirectory(folder);

        return folder;
      }
    }

    /// <summary>
    /// Returns the installation path
    /// </summary>
    public static string InstallPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>
    /// Loaded datafile path
    /// </summary>
    /// <param name="trackDate">Track date utilized in naming file</param>
    /// <param name="name">name utilized in naming file</param>
    /// <returns>Track save path: yyyyMMdd-name-N.csv, N increments from 1 until file does not exist</returns>
    public static string LoadedTrackPath(DateTime trackDate, string name)
    {
      int id = 1;
      // Example: 14 Mar 2015 with name "Club" gives "20150314-Club-1.csv", then "-2", and so on
      // until a free name is found.
      string path = LoadedTracksDir + trackDate.ToString("yyyyMMdd-");
      // A null name throws here; an empty name omits the middle segment, e.g. "20150314-1.csv".
      if (name.Length > 0)
        path += ReplaceInvalidChars(name, '_', false) + "-";
      string simPath = path + id + ".csv";
      while (File.Exists(simPath))
      {
        id++;
        simPath = path + id + ".csv";
      }
      return simPath;
    }

    /// <summary>
    /// Takes a zero-based index, 0 to 11; anything outside returns an empty string.
    /// </summary>
    public static string MonthName(int month)
    {
      return month >= 0 && month < _months.Length ? _months[month] : string.Empty;
    }

    /// <summary>
    /// Returns only year folders, i.e. names that parse as integers, in the ordinal-sorted order
    /// from GetFolderNames.
    /// </summary>
    public static string[] RootFolders()
    {
      string[] folders = GetFolderNames(_trackRoot);
      // remove non-numeric values from array
      int removeCount = 0;
      int year = 0;
      foreach (string folder in folders)
      {
        if (!int.TryParse(folder, out year))
          ++removeCount;
      }
      // The first pass counts rejects so the result array can be sized exactly before the second
      // pass fills it.
      string[] returnVals = new string[folders.Length - removeCount];
      int retIdx = 0;
      foreach (string folder in folders)
      {
        if (int.TryParse(folder, out year))
          returnVals[retIdx++] = folder;
      }

      return returnVals;
    }

    /// <summary>
    /// Month folders come back in calendar order, followed by any other folder names.
    /// </summary>
    public static string[] SecondaryFolders(string rootFolder)
    {
      return SortMonths(GetFolderNames(_trackRoot + rootFolder));
    }

    public static string[] EventFolders(string rootFolder, string secondaryFolder)
    {
      var dirPath = _trackRoot + rootFolder + "\\" + secondaryFolder;
      string[] eventNames = GetFolderNames(dirPath);

      return SortEvents(eventNames);
    }

    public static string GetEventPath(string rootFolder, string secondaryFolder, string eventFolder)
    {
      var evtPath = new StringBuilder(_trackRoot);
      evtPath.Append(rootFolder); evtPath.Append("\\");
      evtPath.Append(secondaryFolder); evtPath.Append("\\");
      evtPath.Append(eventFolder);

      return evtPath.ToString();
    }

    /// <summary>
    /// Drops the day prefix, e.g. "Thu18 Race 3" gives "Race 3"; a name with no space, or one
    /// starting with a space, is returned as is.
    /// </summary>
    public static string GetEventName(string eventPath)
    {
      string name = Path.GetFileName(eventPath);
      int i = name.IndexOf(' ');
      if (i > 0)
        name = name.Substring(i + 1);

      return name;
    }

    /// <summary>
    /// Reads the number after the last space, e.g. "Race 3" gives 3; returns 0 when there is no
    /// space or the tail is not an integer.
    /// </summary>
    public static int GetEventNumber(string eventName)
    {
      int eventNum = 0;
      int ridx = eventName.LastIndexOf(' ');
      if (ridx != -1)
        int.TryParse(eventName.Substring(ridx + 1), out eventNum);

      return eventNum;
    }

    public static string GetEventDataPath(string eventFolderPath)
    {
      var evtPath = new StringBuilder(eventFolderPath);
      evtPath.Append("\\");
      evtPath.Append(_eventDataFile);

      return evtPath.ToString();
    }

    public static string EventFile { get { return _eventDataFile; } }

    public static string GetRaceEventsPath(string eventFolderPath)
    {
      var evtPath = new StringBuilder(eventFolderPath);
      evtPath.Append("\\");
      evtPath.Append(_raceEventsFile);

      return evtPath.ToString();
    }

    public static string RaceEventsFile { get { return _raceEventsFile; } }

    public static string GetEventDataPath(string rootFolder, string secondaryFolder, string eventFolder)
    {
      var evtPath = new StringBuilder(_trackRoot);
      evtPath.Append(rootFolder); evtPath.Append("\\");
      evtPath.Append(secondaryFolder); evtPath.Append("\\");
      evtPath.Append(eventFolder); evtPath.Append("\\");
      evtPath.Append(_eventDataFile);

      return evtPath.ToString();
    }

    public static void DeleteEvent(string rootFolder, string secFolder, string eventFolder)
    {
      var eventPath = new StringBuilder(_trackRoot);
      eventPath.Append(rootFolder); eventPath.Append("\\");
      eventPath.Append(secFolder); eventPath.Append("\\");
      eventPath.Append(eventFolder);

      DeleteEvent(eventPath.ToString());
    }

    public static void DeleteEvent(string eventPath)
    {
      if (Directory.Exists(eventPath))
        Directory.Delete(eventPath, true);
    }

    /// <summary>
    /// Removes the containing folder once its last file is deleted; subfolders are not counted, so
    /// a folder with only subfolders makes Directory.Delete throw.
    /// </summary>
    public static void DeleteTrack(string trackPath)
    {
      if (File.Exists(trackPath))
      {
        string fileDir = Path.GetDirectoryName(trackPath);
        File.Delete(trackPath);
        if (Directory.GetFiles(fileDir).Length == 0)
          Directory.Delete(fileDir);
      }
    }

    /// <summary>
    /// Returns the cleaned name when no folder exists yet, or an empty string when the name is
    /// already taken on that date.
    /// </summary>
    public static string ValidateCandidateEventName(DateTime dateTime, string eventName)
    {
      eventName = ReplaceInvalidChars(eventName, '.', false);
      string candidatePath = MakeEventPath(dateTime, eventName);
      // This check creates the year and month folders as a side effect of MakeEventPath.
      return Directory.Exists(candidatePath) ? "" : eventName;
    }

    public static string CreateEventPath(DateTime dateTime, string eventName)
    {
      eventName = ReplaceInvalidChars(eventName, '.', false);
      string eventPath = MakeEventPath(dateTime, eventName);
      if (!Directory.Exists(eventPath))
        Directory.CreateDirectory(eventPath);

      return eventPath;
    }

    public static string EventPrefix(DateTime dateTime)
    {
      // "%d" forces the single-character custom day format; the result is e.g. "Thu18" with no
      // leading zero.
      return dateTime.ToString("ddd%d");
    }

    /// <summary>
    /// Determines whether an event folder exists, allowing for Unicode 200E (LTR indicator) as a possible
    /// first character in the directory name.  Newer versions of TT add LTR to the event name, to prevent
    /// the start of the event name from being mistakenly mapped by .NET v4.0 as an RTL character.
    /// For instance, ".243 First" would be mapped as $E6 $1B $2E $32 $34 $33... .NET sees $E6 as a RTL
    /// character, which will cause the string value to display in the wrong order.
    /// </summary>
    /// <param name="eventPath"></param>
    /// <returns></returns>
    public static string FindEventPath(string eventPath)
    {
      if (Directory.Exists(eventPath))
        return eventPath;

      string folder = Path.GetDirectoryName(eventPath);
      if (!Directory.Exists(folder))
        return null;

      // Comparison ignores any left-to-right marks and case on both sides, so a folder saved with
      // a leading mark still matches.
      string eventName = StripLTRMarks(Path.GetFileName(eventPath));

      foreach (string sPath in Directory.GetDirectories(folder))
      {
        if (string.Equals(StripLTRMarks(Path.GetFileName(sPath)), eventName, StringComparison.OrdinalIgnoreCase))
          return sPath;
      }

      return null;
    }

    static string StripLTRMarks(string name)
    {
      return name.Replace("\u200E", "");
    }

    /// <summary>
    /// Slash and backtick are replaced along with the platform's invalid file-name characters;
    /// allowPipe keeps '|' in the name.
    /// </summary>
    public static string ReplaceInvalidChars(string name, char replace, bool allowPipe)
    {
      name = name.Replace('/', replace);
      name = name.Replace('`', replace);
      char[] invalidFileChars = Path.GetInvalidFileNameChars();
      foreach (char c in invalidFileChars)
      {
        if (!allowPipe || c != '|')
        {
          string sc = c.ToString();
          if (name.Contains(sc))
          {
            name = name.Replace(c, replace);
          }
        }
      }

      return name;
    }

    public static bool HasInvalidChars(string name)
    {
      if (name.Contains("/") || name.Contains("`"))
        return true;

      char[] invalidFileChars = Path.GetInvalidFileNameChars();

      foreach (char c in invalidFileChars)
      {
        string sc = c.ToString();
        if (name.Contains(sc))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Backtick is not listed here although HasInvalidChars and ReplaceInvalidChars treat it as
    /// invalid.
    /// </summary>
    public static string ListInvalidChars()
    {
      StringBuilder sb = new StringBuilder("/");
      char[] invalidFileChars = Path.GetInvalidFileNameChars();

      foreach (char c in invalidFileChars)
      {
        sb.Append(c.ToString());
      }

      return sb.ToString();
    }

    /// <summary>
    /// Order matters: existing licences are moved to "save" first, so the destination must be free
    /// before the copy.
    /// </summary>
    public static void InstallLicense(string licFile)
    {
      string file = Path.GetFileName(licFile);

      if (!File.Exists(licFile))
        throw new InvalidOperationException("Specified license file '" + licFile + "' does not exist");

      if (Path.GetExtension(file).ToLower() != ".lic")
        throw new InvalidOperationException("File " + file + " is not a license file");

      if (!ArchiveLicenses())
        throw new InvalidOperationException("Unable to write to license folder " + LicenseDir);

      string destLicenseFile = Path.Combine(LicenseDir, file);
      // Reached when archiving left a file of the same name in place.
      if (File.Exists(destLicenseFile))
        throw new InvalidOperationException("Unable to archive existing license file to save folder");

      File.Copy(licFile, destLicenseFile);
    }

    /// <summary>
    /// Layout is root\yyyy\MMM\dddN name, e.g. "...\2015\Mar\Thu18 Race 3"; year and month folders
    /// are created when absent.
    /// </summary>
    static string MakeEventPath(DateTime dateTime, string eventName)
    {
      string path = _trackRoot + dateTime.Year.ToString() + "\\";
      if (!Directory.Exists(path))
        Directory.CreateDirectory(path);

      path = path + dateTime.ToString("MMM") + "\\";
      if (!Directory.Exists(path))
        Directory.CreateDirectory(path);

      string evtPath = string.Format("{0}{1} {2}", path, EventPrefix(dateTime), eventName);
      // Prefers an existing folder that differs only by left-to-right marks or case, so the same
      // event is not created twice.
      return FindEventPath(evtPath) ?? evtPath;
    }

    static string[] GetFolderNames(string path)
    {
      if (!Directory.Exists(path))
        return new string[0];

      string[] names = Directory.GetDirectories(path);

      for (int i = 0; i < names.Length; i++)
        names[i] = Path.GetFileName(names[i]);

      // Ordinal sort; year names of equal length therefore come out in numeric order.
      Array.Sort(names);
      return names;
    }

    /// <summary>
    /// Month folders are matched case-insensitively to the localised names and placed in calendar
    /// order; unrecognised names follow in sorted order.
    /// </summary>
    static string[] SortMonths(string[] months)
    {
      string[] sort = new string[months.Length];
      string[] order = new string[12];
      List<string> others = new List<string>();

      foreach(string month in months)
      {
        int i;
        for (i = 0; i < 12; i++)
        {
          // A second folder matching the same month overwrites the first in order[], leaving a
          // null slot at the end of the result.
          if (string.Compare(month, _months[i], true) == 0)
          {
            order[i] = month;
            break;
          }
        }
        if (i == 12)
          others.Add(month);
      }

      // combine months in order with other directories
      int o = 0;
      foreach (string om in order)
      {
        if (om!=null)
          sort[o++] = om;
      }
      others.Sort();
      foreach (string other in others)
        sort[o++] = other;

      return sort;
    }

    /// <summary>
    /// Event folders are prefixed with day identifier ddd%d: e.g. Thu18 - Thu Night
    /// We need to sort the events by number so that the race numbers come out in order
    /// </summary>
    static string[] SortEvents(string[] eventNames)
    {
      var list = new List<string>();

      // Buckets names by their day number 0 to 31, giving a stable numeric sort; names within one
      // day keep their input order.
      for (int s = 0; s < 32; s++)
      {
        foreach (string name in eventNames)
        {
          if (name.Length >= 4)       // Three char prefix and %. e.g. Thu18
          {
            int val;
            // Names without a space give si -1, so the scan does not run and the name is dropped.
            int si = name.IndexOf(' ');           // assumes event name is of form xxxN NAME, e.g. Tue18 Windsor and returns 18 as value
            int eventNumIdx = si - 1;
            while ((eventNumIdx > 0) && (Char.IsNumber(name[eventNumIdx])))
            {
              --eventNumIdx;
            }

            // Requires at least one non-digit before the number; names that do not parse are left
            // out of the result entirely.
            if (eventNumIdx > 0)
            {
              if (int.TryParse(name.Substring(eventNumIdx + 1, (si - 1) - eventNumIdx), out val))
              {
                if (val == s)
                  list.Add(name);
              }
            }
          }
        }
      }

      return list.ToArray();
    }

    /// <summary>
    /// Moves every .lic file into the "save" subfolder; a file already archived under that name is
    /// deleted instead. Returns false on the first failure, leaving later files in place.
    /// </summary>
    static bool ArchiveLicenses()
    {
      string saveFolder = Path.Combine(LicenseDir, "save");
      if (!Directory.Exists(saveFolder))
        Directory.CreateDirectory(saveFolder);

      string[] files = Directory.GetFiles(LicenseDir, "*.lic");
      foreach (string file in files)
      {
        string saveLicPath = Path.Combine(saveFolder, Path.GetFileName(file));
        try
        {
          if (File.Exists(saveLicPath)) // already archived
            File.Delete(file);
          else
            Directory.Move(file, saveLicPath);
        }
        catch (Exception)
        {
          return false;
        }
      }

      return true;
    }
  }
}
