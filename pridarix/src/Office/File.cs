using System;
using System.IO;
using System.Linq;
using log4net;

namespace pridarix.Office
{
    /// <summary>
    /// A document in the work folder that Office edits. Office holds it while its owner lock file
    /// "~$name" exists.
    /// </summary>
    class File
    {
        private static readonly ILog Log = LogManager.GetLogger("Office.File");

        private static readonly string[] Extensions =
        {
            ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf",
            ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm", ".csv",
            ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".pot", ".potx"
        };

        /// <summary>
        /// How long Office may take to lock a document before it counts as not there.
        /// </summary>
        internal static TimeSpan UnlockableAfter = TimeSpan.FromSeconds(60);

        private DateTime _started;
        private bool _wasLocked;

        public File(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; set; }

        public string LockFileName => Path.Combine(Path.GetDirectoryName(FileName) ?? "", "~$" + Path.GetFileName(FileName));

        public bool IsLocked => System.IO.File.Exists(LockFileName);

        public static bool IsOfficeFile(string fileName) =>
            !IsLockFile(fileName) && Extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

        public static bool IsLockFile(string fileName) => Path.GetFileName(fileName).StartsWith("~$");

        /// <summary>
        /// Opens the document in Office. A failure is logged and the document stays listed, so the
        /// unlockable check can remove it.
        /// </summary>
        public void Run()
        {
            _started = DateTime.Now;
            try
            {
                Process.Start(FileName);
            }
            catch (Exception e)
            {
                Log.Error($"Cannot open {FileName}: {e.Message}");
            }
        }

        /// <summary>
        /// True when Office has not locked the document since Run and the time for it is up.
        /// </summary>
        public bool IsUnlockable()
        {
            _wasLocked |= IsLocked;
            return !_wasLocked && DateTime.Now - _started >= UnlockableAfter;
        }

        public bool DeleteThroughUnlockable()
        {
            try
            {
                System.IO.File.Delete(FileName);
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Cannot delete {FileName}: {e.Message}");
                return false;
            }
        }
    }
}
