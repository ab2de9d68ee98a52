/*
 * Watches the document work folder and passes file-name changes to the analyzer, while a polling
 * loop keeps checking for files that have been unlocked. HandleLoop sets the order: ProcessManager
 * takes the detector mutexes, Initialize builds the shared FileList and an inactive watcher, and
 * InternalHandleLoop turns on events and polls until a close is requested. The watcher handlers
 * and DetectUnlockedFiles all work on the same FileList. The constructor only logs TwainScan
 * status and copies the NAPS2 settings from the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Dms.Common.Configuration.Registry;
using Dms.Common.CSProtocol.WS.Driver;
using pridarix.Common;
using log4net;
using Belmeto;
using Belmeto.Configuration.Application;

namespace pridarix.Server {
    class Detector : IDisposable {
        static readonly ILog Log = LogManager.GetLogger("Detector");

        // Flag: Has Dispose already been called? 
        bool _disposed;
        /// <summary>
        /// Null until Initialize creates it, and set back to null by Dispose; the Watcher property
        /// reads and writes this same field.
        /// </summary>
        FileSystemWatcher _watcher;

        internal Detector() {
            Log.Debug($"Detector {AssemblyHelper.EntryAssembly.GetName().Version}");
            var scanPath = ClientSetupRegConfig.Instance.TwainScan;
            if (string.IsNullOrEmpty(scanPath))
                Log.Debug("TwainScan support disabled.");
            else {
                if (!File.Exists(scanPath))
                    Log.Warn("TwainScan does not exist!? " + scanPath);
                else
                    Log.Debug("TwainScan " + ClientSetupRegConfig.Instance.TwainScanVersionString + " support active.");
            }
            // Static and public, so it can be called again later to copy changed NAPS2 registry
            // values.
            UpdateConfigFromRegistry();
        }

        internal FileList FileList { get; set; }
        internal FileSystemWatcher Watcher {
            get => _watcher;
            set => _watcher = value;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Detector() {
            Dispose(false);
        }

        /// <summary>
        /// "Dispose" is logged before the guard, so it is logged again on a second call, but the
        /// work runs once. On the finalizer path (disposing false), only the flag is set.
        /// </summary>
        private void Dispose(bool disposing) {
            Log.Debug("Dispose");
            if (!_disposed) {
                if (disposing) {
                    // Release managed resources
                    if (Watcher != null) {
                        // Events are switched off before the watcher is disposed.
                        Watcher.EnableRaisingEvents = false;
                        Watcher.Dispose();
                        Watcher = null;
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Throws on a second call because FileList is already set. The Initializer instance is not
        /// kept; only its work on the list matters here.
        /// </summary>
        void Initialize() {
            if (FileList != null)
                throw new Exception("Multiple initialization called!");
            FileList = new FileList();
            new Initializer(FileList);

            var watcher = new FileSystemWatcher(Global.XOptions.DocWorkFolder);
            watcher.Created += w_Created;
            watcher.Deleted += w_Deleted;
            watcher.Renamed += w_Renamed;
            watcher.Error += w_Error;
            // Only file-name changes (create, delete, rename) raise events, including in
            // subfolders. Writes to file content do not.
            watcher.NotifyFilter = NotifyFilters.FileName;
            watcher.IncludeSubdirectories = true;
            _watcher = watcher;
        }

        internal void HandleLoop() {
            using (var pm = new ProcessManager()) {
                // Aquire runs before Initialize. If another detector is running, it throws before
                // any work file is read.
                pm.Aquire();
                Initialize();
                try {
                    InternalHandleLoop(pm);
                }
                finally {
                    pm.Release();
                }
            }
        }
        /// <summary>
        /// Requires Initialize to have run first, as HandleLoop does.
        /// </summary>
        void InternalHandleLoop(ProcessManager pm) {
            if (FileList == null)
                throw new DevException("Initialization not called!");

            // Added only while the loop runs and removed in the finally block, so it does not stay
            // attached after the loop ends.
            AppDomain.CurrentDomain.UnhandledException += WatcherUnhandledException;
            try {
                _watcher.EnableRaisingEvents = true;
                // Becomes true once another process holds one of the close mutexes, as
                // ProcessManager.CloseInstances does while it waits for detectors to release
                // theirs.
                while (!pm.IsCloseRequested) {
                    try {
                        if (Global.IsHeartBeatNeed()) {
                            Trace.WriteLine("SYN      " + DebugWriter.GetMemDumpString());
                            Global.ResetHeartBeat();
                        }
                        // The result is ignored, because events arrive through the handlers. The
                        // 250 ms timeout paces the loop, so in a quiet folder DetectUnlockedFiles
                        // runs about four times a second.
                        _watcher.WaitForChanged(WatcherChangeTypes.All, 250);
                        DetectUnlockedFiles();
                    }
                    catch (Exception e) {
                        // An error in one pass is logged and the loop goes on to the next pass.
                        Log.Error(e);
                    }
                }
                Log.Info("Close requested.");
                ServerInfo.Instance?.StopRequest();
            }
            catch (Exception e) {
                // Errors outside the polling loop are rethrown, and the finally in HandleLoop
                // still releases the mutexes.
                Log.Error(e);
                throw;
            }
            finally {
                AppDomain.CurrentDomain.UnhandledException -= WatcherUnhandledException;
            }
        }

        void WatcherUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            handleError("Unhandled", e.ExceptionObject as Exception);
        }

        void handleError(string place, Exception ex) {
            Log.Error(ex);
        }

        void Msg(string message) {
            Log.Debug(message);
        }
        void w_Error(object sender, ErrorEventArgs e) {
            Msg(e.GetException().Message);
        }
        /// <summary>
        /// Each handler catches its own exceptions so that a failing analyzer call is logged and
        /// does not leave the watcher callback.
        /// </summary>
        void w_Deleted(object sender, FileSystemEventArgs e) {
            try {
                Msg($"{e.ChangeType} ({Tools.FriendlyFileName(e.FullPath)})");
                Analyzer.OnFileDeleted(FileList, e.FullPath);
            }
            catch (Exception ex) {
                handleError("Deleted", ex);
            }
        }
        void w_Created(object sender, FileSystemEventArgs e) {
            try {
                Msg($"{e.ChangeType} ({Tools.FriendlyFileName(e.FullPath)})");
                Analyzer.OnFileCreated(FileList, e.FullPath);
            }
            catch (Exception ex) {
                handleError("Created", ex);
            }
        }
        void w_Renamed(object sender, RenamedEventArgs e) {
            try {
                Msg($"Renamed: {Tools.FriendlyFileName(e.OldFullPath)} to {Tools.FriendlyFileName(e.FullPath)}");
                Analyzer.OnFileRenamed(FileList, e.OldFullPath, e.FullPath);
            }
            catch (Exception ex) {
                handleError("Renamed", ex);
            }
        }

        void DetectUnlockedFiles() {
            FileList.DetectUnlockedFiles();
        }
        /// <summary>
        /// Null registry values are still assigned and overwrite the helper's current values; they
        /// are just not logged.
        /// </summary>
        public static void UpdateConfigFromRegistry() {
            Dms.NAPS2.Naps2PathHelper.DefaultConsoleExePath = ClientSetupRegConfig.Instance.Naps2ConsoleExePath;
            if (Dms.NAPS2.Naps2PathHelper.DefaultConsoleExePath != null) {
                Log.Debug("Default NAPS2 path is " + Dms.NAPS2.Naps2PathHelper.DefaultConsoleExePath);
            }
            Dms.NAPS2.Naps2PathHelper.CustomExeArguments = ClientSetupRegConfig.Instance.Naps2Arguments;
            if (Dms.NAPS2.Naps2PathHelper.CustomExeArguments != null) {
                Log.Debug("Default NAPS2 arguments is " + Dms.NAPS2.Naps2PathHelper.CustomExeArguments);
            }
        }
    }
}
