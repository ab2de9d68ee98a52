using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Dms.Common.Threading;
using pridarix.Common;
using log4net;

namespace pridarix.Server
{
    /// <summary>
    /// Named mutexes keep a single detector per work folder path and machine-wide, and let another
    /// process request a close.
    /// </summary>
    class ProcessManager : IDisposable
    {
        static readonly ILog Log = LogManager.GetLogger("ProcessManager");

        private bool _disposed = false;
        readonly string _baseMutexName;
        internal ProcessManager() {
            // This should be something like safe LegacyDocWorkFolder:
            var basePath = GetLegacyDocWorkFolder();
            // Kernel object names may not contain backslashes outside the namespace prefix. For
            // example, C:\Users\x\AppData\Roaming\K2ClientSuite\Work becomes
            // C..Users.x.AppData.Roaming.K2ClientSuite.Work after both joins.
            basePath = string.Join(".", basePath.Split(Path.DirectorySeparatorChar));
            basePath = string.Join(".", basePath.Split(Path.VolumeSeparatorChar));
            _baseMutexName = basePath;
            Log.Debug(_baseMutexName);
            DetectorMutex = new MutexManager($"pridarix.server.detector.{_baseMutexName}");
            CloseMutex = new MutexManager($"pridarix.server.close.{_baseMutexName}");
            GlobalCloseMutex = new MutexManager("dmsone.pridarix.server.close");
            GlobalDetectorMutex = new MutexManager("dmsone.pridarix.server.detector");
        }

        private string GetLegacyDocWorkFolder() {
            var parentPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var legacyClientPath = Path.Combine(parentPath, "K2ClientSuite");
            var legacyDocWorkPath = Path.Combine(legacyClientPath, "Work");
            return legacyDocWorkPath;
        }

        MutexManager GlobalCloseMutex { get; set; }
        MutexManager CloseMutex { get; set; }
        MutexManager GlobalDetectorMutex { get; set; }
        MutexManager DetectorMutex { get; set; }

        /// <summary>
        /// True while any process holds either close mutex, which CloseInstances does for the whole
        /// close.
        /// </summary>
        internal bool IsCloseRequested => !CloseMutex.CanAcquire() || !GlobalCloseMutex.CanAcquire();

        /// <summary>
        /// Global first, then local. If the local one fails, the global one is released so no
        /// half-held state remains. Release frees them in reverse order.
        /// </summary>
        internal void Aquire() {
            var locked = GlobalDetectorMutex.Aquire();
            if (!locked)
                throw new CsException("Detector already running! G");
            try {
                if (!DetectorMutex.Aquire())
                    throw new CsException("Detector already running! L");
            }
            catch {
                GlobalDetectorMutex.Release();
                throw;
            }
        }
        internal void Release() {
            DetectorMutex.Release();
            GlobalDetectorMutex.Release();
        }
        internal bool IsRunning() {
            return !DetectorMutex.CanAcquire() || !GlobalDetectorMutex.CanAcquire();
        }
        /// <summary>
        /// Holds both close mutexes so running detectors see IsCloseRequested, then waits with no
        /// time limit until both detector mutexes are free. It always returns true.
        /// </summary>
        internal bool CloseInstances() {
            
            Log.Debug("Close request initiated...");
            // Close mutexes are taken local then global and released in reverse, so concurrent
            // closers cannot deadlock.
            CloseMutex.Mutex.WaitOne();
            try {
                GlobalCloseMutex.Mutex.WaitOne();
                try {
                    if (!DetectorMutex.CanAcquire() || !GlobalDetectorMutex.CanAcquire()) {
                        Global.CancellationTokenSource.Cancel();
                        // This is required to tear down the service.
                        Log.Debug("Wait for closing of instances...");
                        // Polls every 100 ms. Either detector mutex still held means an instance
                        // is still shutting down.
                        while (!DetectorMutex.CanAcquire() || !GlobalDetectorMutex.CanAcquire()) {
                            Thread.Sleep(100);
                        }
                        Log.Debug("Closes completed.");
                        Thread.Sleep(500);
                    }
                    else {
                        Log.Debug("Nothing to close.");
                    }
                }
                finally {
                    GlobalCloseMutex.Release();
                }
            }
            finally {
                CloseMutex.Release();
            }
            return true;
        }
        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~ProcessManager() {

            Dispose(false);
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose() {

            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        private void Dispose(bool disposing) {
            // Check to see if Dispose has already been called.
            if (!_disposed) {

                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing) {
                    DetectorMutex?.Dispose();
                    CloseMutex?.Dispose();
                    GlobalCloseMutex?.Dispose();
                    GlobalDetectorMutex?.Dispose();
                    DetectorMutex = null;
                    CloseMutex = null;
                    GlobalCloseMutex = null;
                    GlobalDetectorMutex = null;
                }
                _disposed = true;
            }
        }
    }
}
