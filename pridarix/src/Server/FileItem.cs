/*
 * Wraps one tracked office document and starts its Office.File as soon as it is built. When the
 * lock goes away the item hands itself to an Uploader; when the document reports it can be
 * unlocked, the file is deleted and a toast is shown.
 */
using pridarix.Common;

using Office = pridarix.Office;
using System.Security.Cryptography;
using System.IO;
using Belmeto.Toast.Notification;

namespace pridarix.Server
{
  class FileItem
  {
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger ("FileItem");

    #region Properties

    internal Office.File File { get; set; }

    #endregion
    #region Constructor

    internal FileItem (Office.File file)
    {
      File = file;
      File.Run ();
    }
    #endregion

    #region Members

    internal void LockRemoved ()
    {
      var uploader = new Uploader (this);

      uploader.PutBack();
    }

    public bool CheckUnlockable ()
    {
      if (File.IsUnlockable ())
      {
        Log.Info (Tools.FriendlyFileName (File.FileName) + " is unlockable. Remove...");
        // Returns true only after a successful delete, which tells FileList to drop the item; a
        // failed delete keeps it in the list.
        if (File.DeleteThroughUnlockable ())
        {
          new NToastBuilder (NToastLogo.Important
            , string.Format ("Office not detected for {0}\r\nFile removed.", Tools.FriendlyFileName (File.FileName))).Show ();
          return true;
        }
      }
      return false;
    }
    #endregion
  }
}
