/*
 * Puts a document back once its lock is gone. It reads the metadata stored with the file and
 * compares the recorded MD5 with the current content. It uploads only on a difference, then
 * deletes the local file and tells connected clients to refresh the grid named in the metadata. A
 * failed upload throws before the delete, so the file stays on disk and no refresh is sent.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using Belmeto;
using pridarix.Common;

using log4net;

using Belmeto.Toast.Notification;

using pridarix.Server.WS.Push;

using Dms.Common.CSProtocol.WS.Driver;

namespace pridarix.Server
{
  class Uploader
  {
    private static readonly ILog Log = LogManager.GetLogger ("Uploader");

    internal Uploader (FileItem fileItem)
    {
      FileItem = fileItem;
    }

    internal FileItem FileItem { get; set; }

    internal void PutBack ()
    {
      string tempFile = FileItem.File.FileName;
      Tools.WaitForFile (tempFile);
      var metaData = MetaData.Read (tempFile);
      Tools.WaitForFile (tempFile);
      // A missing or empty hash stops the put back with DevException before anything is uploaded
      // or deleted.
      var hash = metaData["PRIDARIX-md5"];
      if (string.IsNullOrEmpty (hash))
        throw new DevException ("No hash information found!");

      var endhash = Tools.ComputeHash (tempFile).ToLowerInvariant();
      // Both digests are lowercased so a hash stored in upper-case hex still matches identical
      // content.
      hash = hash.ToLowerInvariant ();

      var refreshTarget = metaData["PRIDARIX-gridname"];

      if (hash != endhash) // changed: upload it
      {
        string url = metaData["PRIDARIX-putbackurl"];

        Log.Info ("Put back... " + url + " due hash: " + endhash + " original: " + hash);

        // These metadata values are sent as request headers under the same names.
        var headerNames = new[] { "PRIDARIX-ref", "PRIDARIX-name", "PRIDARIX-document", "PRIDARIX-uid", "PRIDARIX-szid" };
        using (WebClient client = new WebClient ())
        {
          // The upload carries the current Windows user's credentials.
          client.UseDefaultCredentials = true;
          foreach (var headerName in headerNames)
            client.Headers[headerName] = metaData[headerName];

          var answer = client.UploadFile (url, tempFile);

          var answerString = Encoding.UTF8.GetString (answer);

          Log.Debug (answerString);

          // Success is signalled only by a response body ending in *SUCCESS*; any other body shows
          // a warning toast and throws.
          if (!answerString.EndsWith ("*SUCCESS*"))
          {
            Log.Debug (answerString);
            var failToast = new NToastBuilder(NToastLogo.Warning, "Csatolmány feltöltés sikertelen!")
              .AddAttributionText(Path.GetFileName(tempFile), null);
            failToast.Show();
            throw new CsException ("Upload error!");
          }
        }

        var successToast = new NToastBuilder(NToastLogo.Success, "Csatolmány feltöltés sikeres")
            .AddAttributionText(Path.GetFileName(tempFile), null);
        successToast.Show();
      }
      else
        Log.Info (string.Format("{0} is unmodified!", Tools.FriendlyFileName(tempFile)));

      File.Delete (tempFile);

      var msg = new PushGridRefresh (refreshTarget);
      ServerInfo.Instance?.PushToClients (msg);
    }
  }
}
