using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services
{
    /// <summary>
    /// Handles the "GC" command, which deletes or reports files directly inside the pridarix temp
    /// folder that are older than Age.
    /// </summary>
    internal class GCService : IMessageService
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(GCService));
        private readonly DateTime _now;

        [JsonObject(MemberSerialization.OptOut)]
        public class Params
        {
            [JsonProperty("verbose")]
            public bool Verbose { get; set; }

            /// <summary>  Specify file names to check or delete.
            /// If this parameter is not set, check all files in temporary folder.
            ///  
            /// File name should be specified without any path, as a file
            /// directly inside TempDirectory. Names containing "..", "/" or "\"
            /// are ignored. </summary>
            [JsonProperty("files")]
            public string[] Files { get; set; }

            /// <summary>
            /// A file must be strictly older than Age to be deleted. With the default of 24 hours,
            /// a file written 25 hours before _now is deleted, while one written exactly 24 hours
            /// before is skipped.
            /// </summary>
            [JsonProperty("age")]
            public TimeSpan Age { get; set; } = TimeSpan.FromHours(24);

            /// <summary>
            /// The default is true, so a request without "dry" only reports and never deletes.
            /// </summary>
            [JsonProperty("dry")]
            public bool DryRun { get; set; } = true;
        }

        [JsonObject(MemberSerialization.OptOut)]
        internal class FileItem
        {
            private readonly string _path;

            public FileItem(string path)
            {
                _path = path ?? throw new ArgumentNullException(nameof(path));
                Name = Path.GetFileName(path);
                WriteTime = File.GetLastWriteTime(path);
            }

            [DefaultValue(true)]
            [JsonProperty("success", DefaultValueHandling = DefaultValueHandling.Populate)]
            public bool Success { get; set; } = true;

            /// <summary> File was actually deleted.  
            /// For DryRun, set to true if file will be deleted.
            /// Set only if Success is true </summary>
            [JsonProperty("deleted", DefaultValueHandling = DefaultValueHandling.Populate)]
            public bool Deleted { get; set; }

            /// <summary> Set only if Success is false </summary>
            [JsonProperty("ioError", DefaultValueHandling = DefaultValueHandling.Populate)]
            public string IOError { get; set; }

            /// <summary> File name, without path </summary>
            [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Populate)]
            public string Name { get; }

            /// <summary> File WriteTime </summary>
            [JsonProperty("writeTime", DefaultValueHandling = DefaultValueHandling.Populate)]
            public DateTime WriteTime { get; }

            /// <summary> File was not checked because it is too recent 
            /// Set only if Success is true </summary>
            [JsonProperty("skipped", DefaultValueHandling = DefaultValueHandling.Populate)]
            public bool Skipped { get; set; }

            /// <summary>
            /// Deleted is set only after File.Delete returns. If the delete throws, Deleted stays
            /// false and Success becomes false.
            /// </summary>
            public bool Delete(bool dryRun)
            {
                try
                {
                    if (dryRun)
                        Log.Debug($"File {Name} will be deleted");
                    else
                        File.Delete(_path);
                    Deleted = true;
                }
                catch (Exception ex)
                {
                    Success = false;
                    // The directory part of the path in the message is replaced, so the client
                    // sees the file under a "pridarix" folder and not the full temp path.
                    IOError = ex.Message.Replace(Path.GetDirectoryName(_path) + @"\", @"pridarix\");
                    Log.Error($"GC: {IOError}");
                }
                return Success;
            }
        }

        [JsonObject(MemberSerialization.OptOut)]
        internal class Response : ResponseBaseMessage
        {
            /// <summary> Specify if files were deleted or check only </summary>
            [JsonProperty("dry")]
            public bool DryRun { get; set; }

            /// <summary> Specify list of all checked files.
            /// Files list is omitted if there is too much of them </summary>
            [JsonProperty("files", DefaultValueHandling = DefaultValueHandling.Populate)]
            public List<FileItem> Files { get; set; }

            [JsonProperty("stat")]
            public Stat Stat { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        internal class Stat
        {
            [JsonProperty("deletedCount")]
            public int DeletedCount { get; set; }

            [JsonProperty("errorCount")]
            public int ErrorCount { get; set; }

            [JsonProperty("skippedCount")]
            public int SkippedCount { get; set; }
        }

        public GCService(Params args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            Args = args;
            // This is captured once, so every file in a run is aged against the same instant.
            // GetLastWriteTime and DateTime.Now are both local time.
            _now = DateTime.Now;
        }

        public Params Args { get; }

        public ResponseBaseMessage Run()
        {
            Stat stat = new Stat();
            string tempDir = ScannerServiceBase.GetTempDirectory();

            string[] files;
            //  if ParamsModel has not Files member specified, read all files in temporary folder.
            //  If Files member is specified, list of file is created from this list.
            //  All not existing files are removed from list.
            if (Args.Files != null)
            files = Args.Files
                .Where(f => !f.Contains("..") && !f.Contains('/') && !f.Contains('\\') && !f.Contains(':'))
                .Select(f => Path.Combine(tempDir, f))
                .Where(f => File.Exists(f))
                .ToArray();
            else
                files = Directory.GetFiles(tempDir, "*", SearchOption.TopDirectoryOnly);

            // List of deleted files is sorted by WriteTime property, last files are first.
            List<FileItem> fileItems = files
                .Select(file => new FileItem(file))
                .OrderByDescending(f => f.WriteTime)
                .ToList();

            // delete files older than age
            // check each filename
            foreach (FileItem fileItem in fileItems)
            {
                // Each file ends in exactly one count: errors first, then deleted, then skipped.
                // Delete either sets Deleted or clears Success, and the else branch sets Skipped.
                if (_now - fileItem.WriteTime > Args.Age)
                    fileItem.Delete(Args.DryRun);
                else
                    fileItem.Skipped = true;

                // update statistics
                if (!fileItem.Success) 
                    ++stat.ErrorCount;
                else
                if (fileItem.Deleted) 
                    ++stat.DeletedCount;
                else
                if (fileItem.Skipped)
                    ++stat.SkippedCount;
            }
            Response response = new Response
            {
                DryRun = Args.DryRun,
                Stat = stat
            };

            // specify list of checked files
            // Number of items in list is limited to 1000 or 100 files if there is any undeleted files.
            // Response contents will not contains information about 1000 and more files.
            //      if Verbose is true, return list of first 1000 files
            //      if Verbose is false, return list of first 100 files with error of unsuccessfully deleted
            if (Args.Verbose)
            {
                // Because of the sort above, verbose output gives the 1000 most recently written
                // files.
                response.Files = fileItems.Take(1000).ToList();
            }
            else
            {
                // Non-verbose output lists only failed files, at most 100, and sends null when
                // nothing failed.
                response.Files = fileItems.Where(f => !f.Success).Take(100).ToList();
                if (response.Files.Count == 0)
                    response.Files = null;
            }

            return response;
        }
    }
}
