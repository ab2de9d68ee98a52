using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Dms.Common.CSProtocol.WS.Driver
{
    /// <summary>
    /// The WebSocket server the DMS page talks to, on ws://127.0.0.1:port/. Each text frame is a
    /// command handed to the MessageReceived handler; its CommandResult goes back as one frame with
    /// "command" (and "commandId") added. A handler exception becomes a failed reply and the
    /// connection stays open.
    /// </summary>
    public class ServerInfo : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("ServerInfo");

        private readonly WebSocketServer _server;
        private readonly List<Connection> _connections = new List<Connection>();

        public ServerInfo(int port, EventHandler<IMessageReceivedEventArgs> messageReceived)
        {
            MessageReceived += messageReceived;
            // Loopback only, so only programs on this machine can connect.
            _server = new WebSocketServer(IPAddress.Loopback, port);
            // WebSocketSharp's own messages (e.g. a page dropping its connection) go to the log,
            // not to the console.
            _server.Log.Output = (data, file) => Log.Debug(data.Message);
            // The factory runs once per session, so every connection gets its own Connection and
            // SessionData.
            _server.AddWebSocketService("/", () => new Connection(this));
        }

        /// <summary>
        /// The running server, null until one is started.
        /// </summary>
        public static ServerInfo Instance { get; private set; }

        public event EventHandler<IMessageReceivedEventArgs> MessageReceived;

        public int Port => _server.Port;

        public int ClientCount
        {
            // Counts sessions between OnOpen and OnClose; the list is locked because those run on
            // the server's threads.
            get { lock (_connections) return _connections.Count; }
        }

        /// <summary>
        /// Open connections that have sent at least one command.
        /// </summary>
        public int ActiveClientCount
        {
            get { lock (_connections) return _connections.Count(c => c.IsActive); }
        }

        public void Start()
        {
            _server.Start();
            // Set only after Start returns, so a failed start leaves Instance unchanged.
            Instance = this;
            Log.Info($"Listening on ws://127.0.0.1:{_server.Port}/");
        }

        /// <summary>
        /// Sends {"push":..} to every open connection and returns how many got it.
        /// </summary>
        public int PushToClients(object message)
        {
            // Serialized once and sent as is to every client.
            var text = JsonConvert.SerializeObject(message);
            Connection[] connections;
            // Sends from a snapshot outside the lock, so a slow send or a closing session does not
            // hold up the list.
            lock (_connections)
                connections = _connections.ToArray();
            return connections.Count(c => c.TrySend(text));
        }

        /// <summary>
        /// Closes the listener and every connection.
        /// </summary>
        public void StopRequest()
        {
            // Only a listening server is stopped, so repeated calls do nothing.
            if (_server.IsListening)
            {
                Log.Info("Stop request");
                _server.Stop();
            }
        }

        public void Dispose()
        {
            StopRequest();
            // Clears Instance only when it is this server, so a newer one stays registered.
            if (Instance == this)
                Instance = null;
        }

        private string Handle(Connection client, string text)
        {
            var message = new Message(text);
            var command = MessageHelper.GetCommand(message);
            var args = new MessageReceivedEventArgs(message, client);
            JObject reply;
            try
            {
                MessageReceived?.Invoke(this, args);
                // No handler, a handler that leaves Handled false, or a null result all end up as
                // the failed reply below.
                if (!args.Handled || args.CommandResult == null)
                    throw new WSException($"Command {command} is not handled!");
                reply = JObject.FromObject(args.CommandResult);
            }
            catch (Exception e)
            {
                Log.Error($"{command}: {e.Message}", e);
                reply = JObject.FromObject(new ResponseErrorMessage(e.Message));
            }
            // "command" goes first; "commandId" is added only when the message has one, so replies
            // can be paired with requests.
            reply.AddFirst(new JProperty("command", command));
            var commandId = MessageHelper.GetCommandId(message);
            if (commandId.HasValue)
                reply.Add("commandId", commandId.Value);
            return reply.ToString(Formatting.None);
        }

        private class Message : IMessage
        {
            public Message(string text) => Text = text;
            public string Text { get; }
        }

        private class MessageReceivedEventArgs : EventArgs, IMessageReceivedEventArgs
        {
            public MessageReceivedEventArgs(IMessage message, IClient client)
            {
                Message = message;
                Client = client;
            }

            public IMessage Message { get; }
            public IClient Client { get; }
            public ResponseBaseMessage CommandResult { get; set; }
            public bool Handled { get; set; }
        }

        private class Connection : WebSocketBehavior, IClient
        {
            private readonly ServerInfo _owner;

            public Connection(ServerInfo owner)
            {
                _owner = owner;
            }

            public SessionData SessionData { get; } = new SessionData();

            public bool IsActive { get; private set; }

            public bool TrySend(string text)
            {
                try
                {
                    // A session that is not open counts as not sent; send errors are logged, not
                    // thrown.
                    if (State != WebSocketState.Open)
                        return false;
                    Send(text);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Debug("Push failed: " + e.Message);
                    return false;
                }
            }

            protected override void OnOpen()
            {
                lock (_owner._connections)
                    _owner._connections.Add(this);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (_owner._connections)
                    _owner._connections.Remove(this);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Binary frames are ignored and get no reply.
                if (!e.IsText)
                    return;
                // Set on the first text frame and kept until the session closes.
                IsActive = true;
                Send(_owner.Handle(this, e.Data));
            }
        }
    }
}
