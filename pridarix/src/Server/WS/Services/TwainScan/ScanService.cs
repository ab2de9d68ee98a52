/*
 * Runs one TWAIN scan request for a client and turns its outcome into a protocol response. Run
 * copies the request Params onto a ScanWrapper, filling defaults for the delete flag, color and
 * resolution, then starts the scan. It parses the wrapper's JSON upload results for the main file
 * and its thumbnail into UploadResultType, and builds a Response from them. Client must be
 * assigned before Run, because Run reads and writes its session tenant. The ntclscan Helper
 * supplies a temp directory that purges old scan files, and a multipart/form-data POST that
 * uploads a file and returns the server's response body as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Dms.Common.Configuration.Registry;
using Dms.Common.CSProtocol.WS;
using Dms.Common.CSProtocol;
using pridarix.Common;
using pridarix.Server.WS.Services.TwainScan.ntclscan;
using log4net;
using Newtonsoft.Json;
using Belmeto;

namespace pridarix.Server.WS.Services.TwainScan
{
	internal class ScanService : IMessageService, IMessageServiceEx
	{
		private static readonly ILog Log = LogManager.GetLogger(nameof(ScanService));
		
		/// <summary>
		/// A missing ClientVersion is treated as 1.0. ServerPath is always required; PropRoot is
		/// required only when the client version makes it apply.
		/// </summary>
		public ScanService(Params args)
		{
			if (args == null) throw new ArgumentNullException(nameof(args));
			
			// The default is written back into args, so Run later sees 1.0 rather than null.
			if (args.ClientVersion == null) 
				args.ClientVersion = new Version(1, 0);

			// PropRoot applies only to clients older than 1.2. For example, 1.1 compares below 1.2
			// and gives true, while 1.2 or 2.0 gives false.
			IsPropRootSupported = args.ClientVersion.CompareTo(new Version(1, 2)) < 0;

			if (string.IsNullOrEmpty(args.ServerPath))
				throw new ArgumentNullException(nameof(args.ServerPath));
			if (IsPropRootSupported && string.IsNullOrEmpty(args.PropRoot))
				throw new ArgumentNullException(nameof(args.PropRoot));

			Args = args;
		}
		
		public bool IsPropRootSupported { get; }
		public Params Args { get; }

		/// <summary>
		/// Run dereferences Client.SessionData with no null check.
		/// </summary>
		public IClient Client { get; set; }

		public ResponseBaseMessage Run()
		{
			// A tenant in the request overrides the session's tenant, and the session value,
			// overridden or not, is what the wrapper receives below.
			if (Args.Tenant != null)
			{
				Client.SessionData.Tenant = Args.Tenant;
			}

			// PreferredUploadIndex falls back to 0 when absent.
			var scanWrapper = new ScanWrapper(Args.ClientVersion, Args.TransportUID,
				Args.PreferredUploadIndex.GetValueOrDefault());
			// When the request omits them, the defaults are delete flag "1", color 2 and
			// resolution 150; numbers are passed on as strings.
			scanWrapper.sFDelete = Args.FDelete ?? "1";
			scanWrapper.sColor = (Args.Color ?? 2).ToString();
			scanWrapper.sRes = (Args.Res ?? 150).ToString();
			if (IsPropRootSupported)
			{
				scanWrapper.proproot = Args.PropRoot;
			}
			scanWrapper.tenant = Client.SessionData.Tenant;
			scanWrapper.serverPath = Args.ServerPath;
			// The session id is null unless ServerPath carries a SESSION_ID query parameter.
			scanWrapper.sessionId = Args.GetSessionId();
			// The outcome is read from ScanStatus and the two upload result strings right after
			// this call.
			scanWrapper.startScan();

			// Any status other than "0" is sent back as the error text.
			if (scanWrapper.ScanStatus != "0")
			{
				return new ResponseErrorMessage(scanWrapper.ScanStatus);
			}

			UploadResultType uploadResult = null;
			UploadResultType thumbUploadResult = null;

			if (scanWrapper.UploadResult != null)
			{
				Log.Debug("UploadResult: " + scanWrapper.UploadResult);
				// Malformed JSON is treated like a missing result, which the success check below
				// reports as an error.
				try
				{
					uploadResult = JsonConvert.DeserializeObject<UploadResultType>(scanWrapper.UploadResult);
				}
				catch (JsonException)
				{
					uploadResult = null;
				}
			}

			// The thumbnail result is optional: a missing or unparsable one only leaves the
			// thumbnail fields empty.
			if (scanWrapper.UploadThumbResult != null)
			{
				Log.Debug("UploadResult: " + scanWrapper.UploadThumbResult);
				try
				{
					thumbUploadResult = JsonConvert.DeserializeObject<UploadResultType>(scanWrapper.UploadThumbResult);
				}
				catch (JsonException)
				{
					thumbUploadResult = null;
				}
			}

			// Only the main upload decides success. The error text prefers the server's "message"
			// field, then "error", then a fixed text.
			if (uploadResult == null || !uploadResult.Success)
			{
				return new ResponseErrorMessage(uploadResult?.Error ?? "no uploadresult or not succeeded");
			}

			// ThumbPath starts null and is set only if the thumbnail upload succeeded. The upload
			// ids and Size come from the 1.1 "data" block, so they stay null for 1.0 replies.
			var response = new Response(uploadResult.Path, null,
				uploadResult.Data?.ResultingUploadId, thumbUploadResult?.Data?.ResultingUploadId);
			response.Size = uploadResult.Data?.Size;
			// A blank server path falls back to a relative path built from the local PDF name; for
			// example, a PDF named scan.pdf gives "./scan.pdf".
			if (string.IsNullOrWhiteSpace(response.Path))
				response.Path = "./" + Path.GetFileName(scanWrapper.fileNamePdf);

			if (thumbUploadResult != null && thumbUploadResult.Success)
			{
				response.ThumbPath = thumbUploadResult.Path;
				// Same fallback for the thumbnail, for example "./scan.pdf.thumb".
				if (string.IsNullOrWhiteSpace(response.ThumbPath))
					response.ThumbPath = "./" + Path.GetFileName(scanWrapper.fileNamePdf) + ".thumb";
			}

			return response;
		}

		/// <summary>
		/// Only attributed members are bound (OptIn), under the keys sColor, sFDelete, sRes and
		/// __demo, plus those of the base class.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		internal class Params : ScannerServiceBase.ScannerParamsBase
		{
			[JsonProperty("sColor")]
			public int? Color { get; set; }

			[JsonProperty("sFDelete")]
			public string FDelete { get; set; }
             
			[JsonProperty("sRes")]
			public int? Res { get; set; }

			/// <summary>
			/// Left out of serialized output when false.
			/// </summary>
			[JsonProperty("__demo", DefaultValueHandling = DefaultValueHandling.Ignore)]
			public bool IsDemo { get; set; }

			/// <summary>
			/// For "/upload?a=1&amp;SESSION_ID=abc&amp;b=2", group 2 captures "abc", stopping at
			/// the next '&amp;'. Returns null when ServerPath is blank or has no such parameter.
			/// The value is returned as found, without URL decoding.
			/// </summary>
			public string GetSessionId()
			{
				if (string.IsNullOrWhiteSpace(ServerPath)) return null;

				var regex = new Regex("([?&]SESSION_ID=)([^&]+)");
				var m = regex.Match(ServerPath);
				return !m.Success ? null : m.Groups[2].Value;
			}
		}

		/// <summary>
		/// Success reply sent to the client; ThumbPath is omitted from the JSON while it is null.
		/// </summary>
		internal class Response : ResponseBaseMessage
		{
			[JsonProperty("uploadId")]
			public string UploadId { get; set; }
			[JsonProperty("thumbUploadId")]
			public string ThumbUploadId { get; set; }
            [JsonProperty("path")]
            public string Path { get; set; }
			[JsonProperty("size")]
			public int? Size { get; set; }
			[JsonProperty("thumbPath", DefaultValueHandling = DefaultValueHandling.Ignore)]
			public string ThumbPath { get; set; }

			public Response() { }
			public Response(string path, string thumbPath, string uploadId, string thumbUploadId)
			{
				this.UploadId = uploadId;
				this.ThumbUploadId = thumbUploadId;
				this.Path = path;
				this.ThumbPath = thumbPath;
			}
		}

	    /// <summary>
	    /// Upload server reply in either protocol version: 1.0 sends "error" and "path", 1.1 sends
	    /// "message" and a "data" block, and both send "success".
	    /// </summary>
	    [JsonObject(MemberSerialization.OptIn)]
	    internal class UploadResultType
	    {
			[ProtocolVersion("1.0")]
			[JsonProperty("error")]
			public string Error_1_0 { get; set; }
			
			[ProtocolVersion("1.1")]
			[JsonProperty("message")]
			public string Error_1_1 { get; set; }

			/// <summary>
			/// Prefers the 1.1 field; for example, {"error":"a","message":"b"} gives "b".
			/// </summary>
			public string Error => Error_1_1 ?? Error_1_0;
			
			[ProtocolVersion("1.0")]
			[JsonProperty("path")]
			public string Path { get; set; }

			[ProtocolVersion("1.1")]
			[JsonProperty("data")]
			public UploadResultDataType Data { get; set; }

			[ProtocolVersion("1.1")]
			[ProtocolVersion("1.0")]
			[JsonProperty("success")]
			public bool Success { get; set; }

		    [JsonObject(MemberSerialization.OptIn)]
			[ProtocolVersion("1.1")]
			internal class UploadResultDataType
		    {
				[ProtocolVersion("1.1")]
				[JsonProperty("uploadId")]
				public string ResultingUploadId { get; set; }

				[ProtocolVersion("1.1")]
				[JsonProperty("size")]
				public int? Size { get; set; }
		    }
	    }
	}
}

namespace pridarix.Server.WS.Services.TwainScan.ntclscan
{
	internal static class Helper
	{
		private static readonly ILog Log = LogManager.GetLogger(nameof(Helper));

		/// <summary>
		/// The temp folder is a "Temp" subfolder beside the configured TwainScan path; for example,
		/// dir\tool.exe gives dir\Temp. Throws if the setting is empty or has no directory part. If
		/// the folder exists, scan outputs there that are 24 hours old or more are deleted first. A
		/// missing folder is not created.
		/// </summary>
		public static string GetTempDirectory()
		{
			string ntclScanPath = ClientSetupRegConfig.Instance.TwainScan;
			if (string.IsNullOrEmpty(ntclScanPath))
			{
				throw new Exception("TwainScan support not installed!");
			}

			var path = Path.GetDirectoryName(ntclScanPath);
			if (string.IsNullOrEmpty(path))
			{
				throw new Exception("No Path registry entry!");
			}

			path = Path.Combine(path, "Temp");

			if (Directory.Exists(path))
			{ 
				CleanupFiles(Directory.GetFiles(path, "*.pdf"));
				CleanupFiles(Directory.GetFiles(path, "*.jpg"));
				CleanupFiles(Directory.GetFiles(path, "*.tif"));
				CleanupFiles(Directory.GetFiles(path, "*.png"));
				CleanupFiles(Directory.GetFiles(path, "*.thumb"));
			}

			return path;
		}

		/// <summary>
		/// Uses the configured proxy address when one is set; otherwise it passes null and leaves
		/// the request's default proxy in place.
		/// </summary>
		public static string UploadFileEx(string uploadfile, string url, string fileFormName, string contenttype,
			System.Collections.Specialized.NameValueCollection querystring,
			System.Collections.Specialized.NameValueCollection postVars,
			System.Net.CookieContainer cookies)
		{
			var proxy = string.IsNullOrEmpty(Dms.Common.Configuration.Registry.ClientSetupRegConfig.Instance.ProxyAddress) 
				? null : new System.Net.WebProxy(Dms.Common.Configuration.Registry.ClientSetupRegConfig.Instance.ProxyAddress);
				
			return UploadFileExInternal(uploadfile, url, fileFormName, contenttype,
				querystring, postVars, cookies, proxy);
		}

		/// <summary>
		/// Posts one file as multipart/form-data and returns the response body. Query pairs are
		/// appended unencoded, giving "url?a=1&amp;b=2&amp;" with a trailing '&amp;', or "url?"
		/// when there are none. step records the last stage reached and is put in the message of
		/// the wrapping exception, with the original failure as inner exception.
		/// </summary>
		public static string UploadFileExInternal(string uploadfile, string url, string fileFormName, string contenttype,
			System.Collections.Specialized.NameValueCollection querystring,
			System.Collections.Specialized.NameValueCollection postVars,
			System.Net.CookieContainer cookies,
			System.Net.IWebProxy proxy)
		{
			var step = "uf";
			try
			{
				if (postVars == null) postVars = new System.Collections.Specialized.NameValueCollection();
				if (string.IsNullOrEmpty(fileFormName)) fileFormName = "file";
				if (string.IsNullOrEmpty(contenttype)) contenttype = "application/octet-stream";
				step = "uf.qs";
				string qs = "?";
				if (querystring != null)
				{
					foreach (var key in querystring.Keys)
					{
						qs = qs + key + "=" + querystring.Get((string)key) + "&";
					}
				}
				step = "uf.uri";
				Uri uri = new Uri(url + qs);
				step = "uf.wr";
				// The boundary is ten dashes followed by the current tick count in hex.
				string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
				System.Net.HttpWebRequest webrequest = (System.Net.HttpWebRequest)
					System.Net.WebRequest.Create(uri);
				Log.Debug(url + " " + uploadfile);
				if (proxy != null)
				{
					step = "uf.proxy";
					webrequest.Proxy = proxy;
					Log.Debug(string.Format("Proxy: {0}", proxy.GetProxy(new Uri(url))));
				}
				step = "uf.ws.setup";
				webrequest.CookieContainer = cookies;
				webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
				webrequest.Method = "POST";
				step = "uf.post";
				// Build up the post message header
				StringBuilder sb = new StringBuilder();
				step = "uf.postvars";
				// Each form field becomes its own part, placed ahead of the file part.
				if (postVars.Count > 0)
				{
					foreach (var key in postVars)
					{
						var val = postVars[(string)key];
						sb.Append("--" + boundary);
						sb.Append("\r\n");
						sb.Append("Content-Disposition: form-data; name=\"" + key + "\"");
						sb.Append("\r\n");
						sb.Append("\r\n");
						sb.Append(val);
						sb.Append("\r\n");
					}
				}
				sb.Append("--");
				sb.Append(boundary);
				sb.Append("\r\n");
				sb.Append("Content-Disposition: form-data; name=\"");
				sb.Append(fileFormName);
				sb.Append("\"; filename=\"");
				sb.Append(System.IO.Path.GetFileName(uploadfile));
				sb.Append("\"");
				sb.Append("\r\n");
				sb.Append("Content-Type: ");
				sb.Append(contenttype);
				sb.Append("\r\n");
				sb.Append("\r\n");
				step = "uf.hdr";
				string postHeader = sb.ToString();
				byte[] postHeaderBytes = System.Text.Encoding.UTF8.GetBytes(postHeader);
				step = "uf.enc";
				// Build the trailing boundary string as a byte array
				// ensuring the boundary appears on a line by itself
				byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
				// FileShare.None makes the open fail while another handle has the file open.
				step = "uf.fs";
				using (System.IO.FileStream fileStream = new System.IO.FileStream(uploadfile,
					System.IO.FileMode.Open, System.IO.FileAccess.Read,
					System.IO.FileShare.None))
				{
					// ContentLength must equal the header, file and trailing-boundary byte counts
					// exactly, because the body is streamed after it is set.
					long length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
					webrequest.ContentLength = length;

					using System.IO.Stream requestStream = webrequest.GetRequestStream();
					step = "uf.sendheader";
					// Write out our post header
					requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

					// Write out the file contents
					byte[] buffer = new byte[Math.Min(4096, (int)fileStream.Length)];
					int bytesRead = 0;
					// The buffer holds at most 4096 bytes and is smaller for small files; for an
					// empty file it has length 0 and the loop ends at once.
					step = "uf.send";
					while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
						requestStream.Write(buffer, 0, bytesRead);

					// Write out the trailing boundary
					step = "uf.sendboundary";
					requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
				}
				step = "uf.rsp";
				System.IO.Stream responseStream;
				try
				{
					System.Net.WebResponse response = webrequest.GetResponse();

					responseStream = response.GetResponseStream();
				}
				catch (System.Net.WebException ex)
				{
					// An HTTP error status still yields its body, so the server's error text is
					// returned instead of thrown. A WebException with no response fails here and
					// is wrapped.
					step = "uf.rsp.fallback";
					responseStream = ex.Response.GetResponseStream();
				}
				step = "uf.rsp.usi";
				using (responseStream)
				{
					step = "uf.rsp.rs";
					using (StreamReader reader = new StreamReader(responseStream))
					{
						step = "uf.rsp.read";
						return reader.ReadToEnd();
					}
				}
			}
			catch (Exception uex)
			{
				throw new Exception("UploadFileEx Error: " + step, uex);
			}
		}

		/// <summary>
		/// Age is taken as an absolute value, so files stamped 24 hours or more in the future are
		/// deleted too. Errors on a single file are ignored so the rest are still processed.
		/// </summary>
		private static void CleanupFiles(string[] files)
		{
			DateTime now = DateTime.Now;
			foreach (string fileName in files)
			{
				try
				{
					DateTime modified = File.GetLastWriteTime(fileName);
					TimeSpan age = now - modified;
					double hoursTotal = Math.Abs(age.TotalHours);
					if (hoursTotal >= 24.0)
						File.Delete(fileName);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
