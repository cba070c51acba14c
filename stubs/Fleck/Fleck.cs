// Stand-in for the Fleck WebSocket server library, which is not served here: only the members that
// Common's LocalWebSocketCommunication and WebSocketAdapter call, handing the real WebSocket work on
// to WebSocketSharp-netstandard.
using System;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;
using SharpServer = WebSocketSharp.Server.WebSocketServer;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly SharpServer _server;

        public WebSocketServer(string location)
        {
            Uri uri = new Uri(location);
            _server = new SharpServer(IPAddress.Parse(uri.Host), uri.Port);
            // A client that drops its connection is not worth a stack trace on the console.
            _server.Log.Output = (data, path) => { };
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Only the root path is served here, so a client that asks for any other path is
            // refused; Fleck accepts the connection whatever path it asks for.
            _server.AddWebSocketService("/", () => new Behavior(this, config));
            _server.Start();
        }

        /// <summary>
        /// Stops listening; as with Fleck, the connections' own callbacks do not fire for it.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if (_server.IsListening) _server.Stop();
        }

        private bool _disposed;

        private class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = message => { };
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public Guid Id { get; } = Guid.NewGuid();
            public string ClientIpAddress { get; set; }
            public int ClientPort { get; set; }
            public WebSocket Socket { get; set; }

            public void Send(string message) => Socket.Send(message);

            public void Close() => Socket.Close();
        }

        private class Behavior : WebSocketBehavior
        {
            private readonly WebSocketServer _owner;
            private readonly Action<IWebSocketConnection> _config;
            private readonly Connection _connection = new Connection();

            public Behavior(WebSocketServer owner, Action<IWebSocketConnection> config)
            {
                _owner = owner;
                _config = config;
            }

            protected override void OnOpen()
            {
                _connection.Socket = Context.WebSocket;
                _connection.ClientIpAddress = Context.UserEndPoint.Address.ToString();
                _connection.ClientPort = Context.UserEndPoint.Port;
                _config(_connection);
                _connection.OnOpen();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Binary frames are dropped in this stub; Fleck hands them to a separate OnBinary
                // callback.
                if (e.IsText) _connection.OnMessage(e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                if (!_owner._disposed) _connection.OnClose();
            }
        }
    }
}
