/*
 * Stores a SaveDocument's sections in a named file in the backup directory and reads them back.
 * Save overwrites the file with the serialised root element. Restore parses the file back through
 * the sections' restore callbacks. Both methods do nothing when no sections are registered, and
 * both report I/O or parse failures through Trace instead of throwing.
 */
using System.IO;
using System.Diagnostics;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Saves settings to the "SelnoRa" XML document in the backup folder.
    /// </summary>
    public class SaveData : SaveDocument
    {
        private string _saveFile;

        public SaveData(string saveFile)
            : base("SelnoRa")
        {
            _saveFile = saveFile;
        }

        public void Save()
        {
            if (!HasSections)
                return;

            try
            {
                // The path is plain string concatenation, so _saveFile is appended directly to the
                // BackupDir string. FileMode.Create replaces any existing file.
                using (var stream = new FileStream(TrackLibrary.BackupDir + _saveFile, FileMode.Create, FileAccess.Write))
                {
                    var serialiser = new StreamingXmlWriter(stream);
                    Serialise(serialiser);
                    serialiser.Close();
                }
            }
            catch (System.Exception e)
            {
                // The exception is logged and swallowed, so callers get no sign that the save
                // failed.
                Trace.WriteLine(string.Format("Unable to write SaveData to {0} due to exception {1}", _saveFile, e.Message));
            }
        }

        public void Restore()
        {
            string fullpath = TrackLibrary.BackupDir + _saveFile;

            // A missing file is not an error: settings simply keep their current values.
            if (!HasSections || !File.Exists(fullpath))
                return;

            try
            {
                using (var reader = new StreamingXmlReader(fullpath))
                {
                    Restore(reader);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(string.Format("Unable to read SaveData from {0} due to exception {1}", _saveFile, e.Message));
            }
        }
    }
}
