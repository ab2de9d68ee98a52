/*
 * Holds the tracked document items and guards every addition, removal and lookup with one lock
 * object. Lookups match either the document path or the lock file path, ignoring case.
 * DetectUnlockedFiles asks each item to delete itself if it can be unlocked and removes the items
 * that did.
 */
using System;
using System.Collections.Generic;

using Belmeto;
using pridarix.Common;

namespace pridarix.Server
{
  class FileList : List<FileItem>
  {
    // The watcher threads change the list while the loop thread scans it.
    private readonly object _sync = new object ();

    protected new void Add (FileItem item)
    {
      lock (_sync)
        base.Add (item);
    }

    /// <summary>
    /// Throws DevException when the path is already tracked, compared case-insensitively, so one
    /// document never gets two items.
    /// </summary>
    internal void Add (string fileName)
    {
      var existing = Find (fileName);
      if (existing != null)
        throw new DevException (string.Format ("Filename {0} already in the list", Tools.FriendlyFileName (fileName)));

      Add (new FileItem (new Office.File (fileName)));
    }

    internal new bool Remove (FileItem item)
    {
      lock (_sync)
        return base.Remove (item);
    }

    internal FileItem Find (string fileName)
    {
      var lower = fileName.ToLower ();
      lock (_sync)
        return Find (i => i.File.FileName.ToLower ().Equals (lower));
    }
    internal FileItem FindByLockFile (string fileName)
    {
      var lower = fileName.ToLower ();
      lock (_sync)
        return Find (i => i.File.LockFileName.ToLower ().Equals (lower));
    }

    public void DetectUnlockedFiles ()
    {
      lock (_sync)
      foreach (var item in this)
      {
        if (item.CheckUnlockable ())
        {
          // Removing during the foreach would invalidate the enumerator, so the loop breaks after
          // one removal and restarts by recursion. The lock is re-entrant, so the nested Remove
          // and call do not block.
          Remove (item);
          DetectUnlockedFiles ();
          break;
        }
      }
    }

  }
}
