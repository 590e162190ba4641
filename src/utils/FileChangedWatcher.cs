using System;
using System.IO;

namespace PelneVio.utils
{
    /// <summary>
    /// Remembers the write time of a loaded file, to tell when it was changed on disk.
    /// </summary>
    public class FileChangedWatcher
    {
        public string Filename;
        private DateTime modified;

        public FileChangedWatcher(string filename)
        {
            Filename = filename;
            ResetModifiedDate();
        }

        public bool ChangedOnDisk()
        {
            return File.Exists(Filename) && File.GetLastWriteTimeUtc(Filename) != modified;
        }

        public void ResetModifiedDate()
        {
            modified = File.GetLastWriteTimeUtc(Filename);
        }
    }
}
