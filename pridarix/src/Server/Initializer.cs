/*
 * Seeds the file list at startup from every file under the work folder, subfolders included, by
 * passing each one to Analyzer.OnFileCreated as if it had just appeared.
 */
using System.IO;

using pridarix.Common;
using pridarix;

using log4net;


namespace pridarix.Server
{
  class Initializer
  {
    private static readonly ILog Log = LogManager.GetLogger ("Initializer");

    #region Properties
    internal FileList FileList { get; private set; }
  
    #endregion

    #region Constructor

    internal Initializer (FileList fileList)
    {
      FileList = fileList;

      ReadExistingFiles ();
    }

    
    #endregion

    private void ReadExistingFiles ()
    {
      var filelist = Directory.GetFiles (Global.XOptions.DocWorkFolder, "*", SearchOption.AllDirectories);

      foreach (var file in filelist)
      {
        if (Office.File.IsLockFile (file))
          continue;

        Analyzer.OnFileCreated (FileList, file);
      }

      // A second pass handles lock files, so all documents reach the analyzer before any lock
      // file, whatever order the directory listing returns.
      foreach (var file in filelist)
      {
        if (Office.File.IsLockFile (file))
          Analyzer.OnFileCreated (FileList, file);
      }

    }
  }
}
