using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using Dms.Common.Configuration.Registry;
using Dms.Common.Server;
using pridarix.Utilities;
using log4net;

namespace pridarix.Server.WS.Services.TwainScan.ntclscan
{
	/// <summary>
	/// Runs the TwainScan program into a PDF in Helper.GetTempDirectory() and uploads the PDF and
	/// its ".thumb" to the server's upload page. ScanService sets the fields, calls startScan and
	/// reads ScanStatus ("0" on success), UploadResult and UploadThumbResult (the server's JSON).
	/// </summary>
	internal class ScanWrapper
	{
		private static readonly ILog Log = LogManager.GetLogger(nameof(ScanWrapper));

		private readonly Version _clientVersion;
		private readonly string _transportUid;
		private readonly int _preferredUploadIndex;

		public string sFDelete;
		public string sColor;
		public string sRes;
		public string proproot;
		public string tenant;
		public string serverPath;
		public string sessionId;

		public ScanWrapper(Version clientVersion, string transportUid, int preferredUploadIndex)
		{
			_clientVersion = clientVersion;
			_transportUid = transportUid;
			_preferredUploadIndex = preferredUploadIndex;
		}

		public string fileNamePdf { get; private set; }
		public string ScanStatus { get; private set; }
		public string UploadResult { get; private set; }
		public string UploadThumbResult { get; private set; }

		public void startScan()
		{
			var tempDirectory = Helper.GetTempDirectory();
			Directory.CreateDirectory(tempDirectory);
			fileNamePdf = Path.Combine(tempDirectory, Guid.NewGuid().ToString("N") + ".pdf");
			var fileNameThumb = fileNamePdf + ".thumb";

			ScanStatus = RunTwainScan();
			if (ScanStatus != "0")
				return;

			try
			{
				UploadResult = Upload(fileNamePdf, UploadId);
				// The thumbnail gets an upload id of its own, so the page can tell the two apart.
				// It is optional: its failure only leaves UploadThumbResult null.
				if (File.Exists(fileNameThumb))
				{
					try
					{
						UploadThumbResult = Upload(fileNameThumb, UploadId + "-thumb");
					}
					catch (Exception ex)
					{
						Log.Warn("Thumbnail upload failed", ex);
					}
				}
			}
			finally
			{
				if (sFDelete == "1")
				{
					File.Delete(fileNamePdf);
					File.Delete(fileNameThumb);
				}
			}
		}

		/// <summary>
		/// "u/3" for transport "u" and index 3; an index of zero or below gives "u/auto-scan"
		/// (as WIAUploadFileService).
		/// </summary>
		private string UploadId => _preferredUploadIndex > 0
			? string.Format("{0}/{1}", _transportUid, _preferredUploadIndex)
			: _transportUid + "/auto-scan";

		/// <summary>
		/// Runs TwainScan with "file" color resolution and waits. Exit code 0 gives its output
		/// ("0"); otherwise its error text.
		/// </summary>
		private string RunTwainScan()
		{
			var exe = ClientSetupRegConfig.Instance.TwainScan;
			var arguments = string.Format("\"{0}\" {1} {2}", fileNamePdf, sColor, sRes);
			Log.Debug("Client " + _clientVersion + ": " + exe + " " + arguments);

			var startInfo = new ProcessStartInfo(exe, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (var process = Process.Start(startInfo))
			{
				var stdout = process.StandardOutput.ReadToEndAsync();
				var stderr = process.StandardError.ReadToEndAsync();
				process.WaitForExit();
				var output = stdout.Result.Trim();
				Log.Debug("TwainScan exit code " + process.ExitCode + ": " + output);
				if (process.ExitCode == 0)
					return output;

				var error = output.Length > 0 ? output : stderr.Result.Trim();
				return error.Length > 0 ? error : "TwainScan exit code " + process.ExitCode;
			}
		}

		private string Upload(string file, string uploadId)
		{
			var get = new NameValueCollection();
			get["sID"] = Path.GetFileName(file);
			get["JSON"] = "1";

			var vars = new NameValueCollection();
			vars["upload_id"] = uploadId;
			// Only clients below 1.2 send proproot (ScanService checks it).
			if (!string.IsNullOrEmpty(proproot))
				vars["proproot"] = proproot;
			if (sessionId != null)
				vars["SESSION_ID"] = sessionId;

			var url = Address.Instance.GetPageUriBuilder("/ajax/k4/upload.ajax.php", tenant, serverPath)
				?.Uri.ToString();
			if (url == null) throw new Exception("serverPath can not be determined!");

			var result = Helper.UploadFileEx(file, url, "nhtml_files_file1",
				Mime.GetMimeType(Path.GetExtension(file)), get, vars, new CookieContainer());
			Log.Debug("Upload Result: " + result);
			return result;
		}
	}
}
