using Dms.Common.CSProtocol.WS.Driver;
using Dms.Common.Server;
using pridarix.Server;
using pridarix.Server.WS.Services;

namespace pridarix
{
    public static class Invoker
    {
        /// <summary>
        /// Asks every running instance to close and waits until they have.
        /// </summary>
        public static void CloseInstances()
        {
            using (var pm = new ProcessManager())
                pm.CloseInstances();
        }

        /// <summary>
        /// Serves the page on the configured WebSocket port and watches the work folder until a
        /// close is requested.
        /// </summary>
        public static void Start()
        {
            using (var pm = new ProcessManager())
            {
                // Checked before the port is taken, so a second instance reports the running one.
                if (pm.IsRunning())
                    throw new CsException("Detector already running!");
            }
            using (var server = new ServerInfo(ConnectionConfiguration.Instance.WSPort, new ServiceDispatcher().OnCommandReceived))
            using (Global.CancellationTokenSource.Token.Register(server.StopRequest))
            using (var detector = new Detector())
            {
                server.Start();
                detector.HandleLoop();
            }
        }
    }
}
