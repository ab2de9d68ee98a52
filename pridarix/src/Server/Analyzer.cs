/*
 * Keeps a FileList in step with file-system events for Office documents and their lock files. Each
 * static handler creates a throwaway Analyzer that holds the one file name the event concerns,
 * then runs the matching private method against the caller's list. No state survives between
 * events; the list is the only shared state and is changed in place.
 */
using Belmeto;
using pridarix.Common;
using pridarix.Office;
using Belmeto.Toast.Notification;

namespace pridarix.Server
{
    class Analyzer
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("Analyzer");
        /// <summary>
        /// For a rename this holds the new name; the old name is passed to FileRenamed separately.
        /// </summary>
        internal string FileName { get; set; }

        protected Analyzer(string fileName)
        {
            FileName = fileName;
        }

        internal static void OnFileCreated(FileList fileList, string fileName)
        {
            new Analyzer(fileName).FileCreated(fileList);
        }

        internal static void OnFileDeleted(FileList fileList, string fileName)
        {
            new Analyzer(fileName).FileDeleted(fileList);
        }

        internal static void OnFileRenamed(FileList fileList, string oldFileName, string newFileName)
        {
            new Analyzer(newFileName).FileRenamed(fileList, oldFileName);
        }


        /// <summary>
        /// An Office file joins the list only when MetaData.Exist finds metadata for it. Office
        /// files without metadata, lock files and all other files are only logged.
        /// </summary>
        private void FileCreated(FileList fileList)
        {
            if (File.IsOfficeFile(FileName))
            {
                Log.DebugFormat("Office file created {0}", FileName);
                if (MetaData.Exist(FileName))
                {
                    fileList.Add(FileName);
                }
                else
                {
                    Log.DebugFormat("Metadata not exist for {0}", FileName);
                }
            }
            else if (File.IsLockFile(FileName))
            {
                Log.DebugFormat("Lock file created {0}", FileName);
            }
            else
            {
                Log.DebugFormat("Unhandled file created: {0}", FileName);
            }
        }


        /// <summary>
        /// Only lock-file deletions matter: the item owning the lock is told through LockRemoved
        /// before it leaves the list. Deleting any other kind of file is ignored without a log
        /// entry.
        /// </summary>
        private void FileDeleted(FileList fileList)
        {
            if (File.IsLockFile(FileName))
            {
                FileItem fileItem = fileList.FindByLockFile(FileName);
                if (fileItem != null)
                {
                    Log.DebugFormat("Lock file {0} just deleted.", FileName);
                    fileItem.LockRemoved();
                    fileList.Remove(fileItem);
                }
                else
                {
                    Log.DebugFormat("Lock file removed but no item found for {0}", FileName);
                }
            }
        }

        private void FileRenamed(FileList fileList, string oldFileName)
        {
            bool oldIsOffice = File.IsOfficeFile(oldFileName);
            bool newIsOffice = File.IsOfficeFile(FileName);
            if (oldIsOffice && newIsOffice)
            {
                // Office to Office keeps the existing item and only changes its file name, e.g.
                // a.docx renamed to b.docx. When the old name is not tracked, the new name is
                // added directly.
                FileItem fileItem = fileList.Find(oldFileName);
                if (fileItem != null)
                {
                    fileItem.File.FileName = FileName;
                }
                else
                {
                    fileList.Add(FileName);
                }
            }
            else if (oldIsOffice)
            {
                // Any item tracked under the old name keeps that name here.
                Log.Info("Rename office to non office");
            }
            else if (newIsOffice)
            {
                Log.Info("Rename non office to office");
                // Non-Office to Office: an item already tracked under the new name must be locked,
                // or DevException is thrown. An untracked name goes through the creation path,
                // including its metadata check.
                FileItem fileItem = fileList.Find(FileName);
                if (fileItem != null)
                {
                    if (!fileItem.File.IsLocked)
                    {
                        throw new DevException(string.Format("File exist but not locked! {0}", FileName));
                    }
                    else
                    {
                        Log.Info("Link success");
                    }
                }
                else
                {
                    OnFileCreated(fileList, FileName);
                }
            }
            else
            {
                // Neither name is an Office file, so the creation path only logs it as a lock file
                // or an unhandled file.
                OnFileCreated(fileList, FileName);
            }
        }
    }
}
