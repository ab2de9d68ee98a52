/*
 * File helpers: an MD5 digest as lowercase hex, a display path shortened against two configured
 * folders, a polling wait until a file can be opened exclusively, and the executing assembly's
 * version. WaitForFile passes names through FriendlyFileName in every message it logs.
 */
using System;
using System.Text;
using pridarix;
using System.Windows.Forms;
using System.IO;
using log4net;

namespace pridarix.Common
{
    public class Tools
    {
        /// <summary>
        /// Compute MD5 hash of a file...
        /// </summary>
        internal static string ComputeHash(string fileName)
        {
            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, so the 16-byte MD5 digest gives
                    // a 32-character string.
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Virtual path...
        /// </summary>
        internal static string FriendlyFileName(string fileName)
        {
            // Matching ignores case and the work folder is checked first; e.g. with DocWorkFolder
            // "C:\Work", "c:\work\a.txt" becomes "~\a.txt". A null name falls through and comes
            // back as null.
            if (fileName != null && fileName.StartsWith(Global.XOptions.DocWorkFolder, true, System.Globalization.CultureInfo.CurrentCulture))
                return "~" + fileName.Substring(Global.XOptions.DocWorkFolder.Length);

            if (fileName != null && fileName.StartsWith(Global.XOptions.LocalAppRoot, true, System.Globalization.CultureInfo.CurrentCulture))
                return "/" + fileName.Substring(Global.XOptions.LocalAppRoot.Length);

            return fileName;            
        }

        /// <summary>
        /// Wait for file granted exclusive access...
        /// </summary>
        internal static void WaitForFile(string fileName)
        {
            bool isLocked = true;
            Exception lastError = null;
            // 300 retries with 100 ms sleeps bound the wait to roughly 30 seconds plus the time
            // spent on open attempts.
            int counter = 300;
            bool isNew = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            do
            {
                try
                {
                    // FileShare.None fails while any other handle is open on the file; a missing
                    // file also throws and is retried the same way.
                    using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        isLocked = false;
                }
                catch (Exception exception)
                {
                    lastError = exception;
                    isLocked = true;
                }

                if (isLocked)
                {
                    // Only the first failure logs the file name; later ones log just the exception
                    // message.
                    if (isNew)
                    {
                        Log.Debug(String.Format("File {0} cannot be open exclusively! {1}", FriendlyFileName(fileName), lastError.Message));
                        isNew = false;
                    }
                    else Log.Debug(lastError.Message);

                    if (counter-- <= 0)
                        throw new Exception(String.Format("File {0} cannot be open exclusively!", FriendlyFileName(fileName)), lastError);
                    System.Threading.Thread.Sleep(100);
                }
            } while (isLocked);
            // isNew is false only after at least one failed attempt, so success on the first try
            // logs nothing here.
            if (!isNew) Log.Info(String.Format("File {0} could not be opened exclusively for {1} via {2}", FriendlyFileName(fileName), sw.Elapsed, lastError.Message));
        }
        static readonly ILog Log = LogManager.GetLogger("Tools");
        public static Version GetDllVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
