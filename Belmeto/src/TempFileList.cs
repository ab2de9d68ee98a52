/*
 * A single static list of registered TempFile objects. The TempFile constructor looks names up
 * here to reject duplicates, and Delete removes its own entry.
 */
using System;
using System.Collections.Generic;

namespace Belmeto
{
    public class TempFileList : List<TempFile>
    {
        public static readonly TempFileList Items = new TempFileList();

        private TempFileList()
        {
            // Singleton
        }

        public static TempFile Find(string fileName)
        {
            // The comparison ignores case, so names that differ only in letter case count as the
            // same file.
            return Items.Find(obj => obj.FileName.Equals(fileName, StringComparison.InvariantCultureIgnoreCase));
        }

        public void DeleteAll()
        {
            // Removes the list entries only; the TempFile objects are not disposed and their files
            // stay on disk.
            RemoveAll(item => true);
        }
    }
}
