using System;
using System.Threading;
using System.Windows.Forms;

namespace Belmeto.UI.Windows
{
    /// <summary>
    /// A Windows Forms message loop without a visible window, on its own STA thread, started by the
    /// constructor. Setting CloseRequestEvent ends the loop; CloseCompletedEvent is set once it has
    /// ended. The constructor throws when the loop cannot start (for example without a display);
    /// CloseCompletedEvent is set then too.
    /// </summary>
    public class HiddenApplication
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("HiddenApplication");

        private readonly ManualResetEvent _started = new ManualResetEvent(false);

        private Exception _startError;

        public ManualResetEvent CloseRequestEvent { get; } = new ManualResetEvent(false);

        public ManualResetEvent CloseCompletedEvent { get; } = new ManualResetEvent(false);

        public HiddenApplication()
        {
            var thread = new Thread(Run) { IsBackground = true, Name = "HiddenApplication" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            _started.WaitOne();
            if (_startError != null)
            {
                throw new InvalidOperationException("Hidden application could not start: " + _startError.Message, _startError);
            }
        }

        private void Run()
        {
            try
            {
                using (var context = new ApplicationContext())
                using (var control = new Control { Visible = false })
                {
                    // A window handle that is never shown; through it the close request reaches
                    // this thread's loop.
                    _ = control.Handle;
                    var waiter = new Thread(() =>
                    {
                        if (WaitHandle.WaitAny(new WaitHandle[] { CloseRequestEvent, CloseCompletedEvent }) == 0)
                        {
                            control.BeginInvoke(new Action(context.ExitThread));
                        }
                    });
                    waiter.IsBackground = true;
                    waiter.Start();
                    _started.Set();
                    Application.Run(context);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _startError = ex;
            }
            finally
            {
                CloseCompletedEvent.Set();
                _started.Set();
            }
        }
    }
}
