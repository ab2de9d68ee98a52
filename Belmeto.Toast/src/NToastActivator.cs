/*
 * Base class for the COM activator that handles toast clicks. OnActivated counts the activations
 * in progress, passes each one to the subclass's HandleActivated, and asks the hidden application
 * to close when the count drops back to zero. At startup, HandleToastActivatedByHiddenApplication
 * runs only when the process was launched with "-ToastActivated". It creates a HiddenApplication
 * and stores it in the static _app, then blocks until that app reports it has closed. All of the
 * state is static, so the startup call must set _app before an activation finishes. Otherwise
 * ExitHiddenApplication finds nothing to close.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Runtime.InteropServices;
using Belmeto.UI.Windows;

namespace Belmeto.Toast.Notification
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(NotificationActivator.INotificationActivationCallback))]
    public abstract class NToastActivator : NotificationActivator
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("NToastActivator");

        private static HiddenApplication _app;

        internal static bool waitOnExit = false;

        private static bool _activationHandleStarted = false;

        private static int _activeCount = 0;

        public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
        {
            // This marks that an activation arrived, so the startup wait keeps blocking after its
            // 10 s limit instead of forcing the hidden app to close.
            _activationHandleStarted = true;
            // The count is atomic so that overlapping clicks close the app only after the last one
            // ends. For two clicks the count goes 0→1→2; the first to finish takes it to 1, and
            // the second takes it to 0 and triggers the close.
            System.Threading.Interlocked.Increment(ref _activeCount);
            try {
                HandleActivated(arguments, userInput, appUserModelId);
            } finally {
                if (System.Threading.Interlocked.Decrement(ref _activeCount) == 0)
                    ExitHiddenApplication();
            }
        }

        /// <summary>
        /// This is the subclass hook. It runs inside the counted region, so the close request still
        /// fires if it throws.
        /// </summary>
        public abstract void HandleActivated(string arguments, NotificationUserInput userInput, string appUserModelId);

        public static bool IsToastActivated()
        {
            // This matches an exact, case-sensitive command-line element, not a substring.
            return Environment.GetCommandLineArgs().Contains("-ToastActivated");
        }

        /// <summary>
        /// The null-conditional makes this a no-op when no hidden app has been created.
        /// </summary>
        protected void ExitHiddenApplication() => _app?.CloseRequestEvent.Set();

        public static bool HandleToastActivatedByHiddenApplication()
        {
            if (IsToastActivated()) {
                try {
                    var app = new HiddenApplication();
                    _app = app;
                    Log.Debug("Toast Activated. Wait some time...");
                    // The first wait lasts 10 s. After that, an activation that has started means
                    // waiting indefinitely. If no activation has started, the method requests a
                    // close and then allows two further 1 s waits.
                    if (app.CloseCompletedEvent.WaitOne(10000)) {
                        Log.Debug("Hidden app closed during wait.");
                    } else {
                        if (_activationHandleStarted) {
                            Log.Debug("Wait until Close Completed (CloseRequest).........");
                            app.CloseCompletedEvent.WaitOne();
                        } else {
                            // if process is started only for handle toast activation, than close it
                            Log.Debug("Request hidden app close...");
                            app.CloseRequestEvent.Set();
                            Log.Debug("Wait for completed...");
                            if (app.CloseCompletedEvent.WaitOne(1000)) {
                                Log.Debug("Close successful");
                            }
                            else {
                                Log.Debug("Close timeout occured");
                                app.CloseCompletedEvent.WaitOne(1000);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and printed, then a short pause follows; the method
                    // still reports the launch as handled.
                    Log.Error(ex);
                    Console.WriteLine(ex.Message);
                    System.Threading.Thread.Sleep(1000);
                }
                if (waitOnExit) {
                    Log.Debug("Press any key to continue...");
                    Console.ReadKey();
                }
                // True tells the caller this process was a toast launch and has already been
                // served.
                return true;
            }
            return false;
        }
    }
}
