using Common.Logger;
using Common.Network.Interfaces;
using Fleck;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Network
{
    /// <summary>
    /// Serves local WebSocket clients and also acts as their registry, keyed by connection id.
    /// </summary>
    public class LocalWebSocketCommunication : ILocalCommunicationListener, ILocalCommunicationEndpointsRegistry, IDisposable
    {
        #region Private members

        Dictionary<string, WebSocketAdapter> _registryApplicationConnections = null;
        // Connections open, close and send on the server's threads, so the registry is locked.
        readonly object _registryLock = new object();
        WebSocketServer _localWebSocketServer = null;
        readonly MultiLogger _logger;

        #endregion

        #region Public properties

        public Action<string, ILocalCommunicationEndpoint> IncomingMessageHandler { get; set; }

        #endregion

        #region Initialization

        public void Dispose()
        {
            if (_localWebSocketServer != null)
            {
                _localWebSocketServer.Dispose();
                _localWebSocketServer = null;
            }
            lock (_registryLock)
                if (_registryApplicationConnections != null)
                {
                    // ToList copies the entries first, because closing a socket can fire OnClose,
                    // which removes entries from this dictionary.
                    _registryApplicationConnections.ToList().ForEach(kv => kv.Value.WebSocket.Close());
                    _registryApplicationConnections.Clear();
                    _registryApplicationConnections = null;
                }
        }

        /// <summary>
        /// Initialize internal state
        /// </summary>
        /// <param name="port">local port to listen to</param>
        public void Initialize(int port)
        {
            // Disposing first closes any previous server and connections, so Initialize can be
            // called again.
            Dispose();

            _localWebSocketServer = new WebSocketServer($"ws://127.0.0.1:{port}");
            lock (_registryLock)
                _registryApplicationConnections = new Dictionary<string, WebSocketAdapter>();
        }

        #endregion

        #region Constructor

        public LocalWebSocketCommunication(int port, MultiLogger logger)
        {
            _logger = logger;
            Initialize(port);
        }

        #endregion

        #region ILocalCommunicationListener implementation

        /// <summary>
        /// Start listening for web socket connections on the port given at initialization
        /// </summary>
        /// <param name="port">local port to listen to</param>
        public void Listen(int port)
        {
            // The port argument is ignored; the server uses the port given to Initialize.
            _localWebSocketServer.Start((webSocket) =>
            {
                webSocket.OnOpen = () =>
                {
                    Register(webSocket.ConnectionInfo.Id.ToString(), new WebSocketAdapter(webSocket));
                    _logger.Log(LoggerMessageTypes.Conf, $"Local connection opened by { webSocket.ConnectionInfo.ClientIpAddress }:{ webSocket.ConnectionInfo.ClientPort } ({ webSocket.ConnectionInfo.Id })");
                };
                // Closed connections are unregistered, so later broadcasts skip them.
                webSocket.OnClose = () => Remove(webSocket.ConnectionInfo.Id.ToString());
                // If the id is no longer registered, the handler receives a null endpoint.
                webSocket.OnMessage = message => IncomingMessageHandler(message, GetWebSocketAdapter(webSocket.ConnectionInfo.Id.ToString()));
            });
        }

        #endregion

        #region ILocalCommunicationEndpointsRegistry implementation


        /// <summary>
        /// Get an EndpointHolder registered for the specified id
        /// </summary>
        /// <param name="emitter">the connection's id</param>
        /// <returns>The EndpointHolder</returns>
        public EndpointHolder GetEndpointHolder(string emitter)
        {
            EndpointHolder eh = new EndpointHolder();
            // Unlike the TCP registry, each call returns a new holder, so replacing its endpoint
            // does not change the registry. Unknown ids throw.
            lock (_registryLock)
                eh.Endpoint = _registryApplicationConnections[emitter];
            return eh;
        }

        /// <summary>
        /// Get the WebSocketAdapter with the specified id
        /// </summary>
        /// <param name="emitter">the connection's id</param>
        /// <returns>The WebSocketAdapter</returns>
        private WebSocketAdapter GetWebSocketAdapter(string emitter)
        {
            lock (_registryLock)
                return _registryApplicationConnections.ContainsKey(emitter) ? _registryApplicationConnections[emitter] : null;
        }

        /// <summary>
        /// Register a new connection
        /// </summary>
        /// <param name="emitter">Id of connection. If the id is null or empty, the function returns silently</param>
        /// <param name="lastEndpoint">the connection to register (will override the previous one if this id already exists)</param>
        public void Register(string emitter, ILocalCommunicationEndpoint lastEndpoint)
        {
            if (string.IsNullOrEmpty(emitter)) return;

            lock (_registryLock)
                if (_registryApplicationConnections.ContainsKey(emitter))
                    _registryApplicationConnections[emitter] = lastEndpoint as WebSocketAdapter;
                else
                    _registryApplicationConnections.Add(emitter, lastEndpoint as WebSocketAdapter);
        }

        /// <summary>
        /// Send the specified data to registered connections
        /// </summary>
        /// <param name="type">type of message to send</param>
        /// <param name="data">The actual message. This can be an object which will be converted to a string before sending. The data variable cannot be NULL</param>
        /// <param name="emitter">If this parameter is set to a non-empty value, the data will be sent to the corresponding connection otherwise the data will be broadcasted to all</param>
        public void Send(string type, object data, string emitter = null)
        {
            lock (_registryLock)
                try
                {
                    if (!string.IsNullOrEmpty(emitter))
                    {
                        if (_registryApplicationConnections.ContainsKey(emitter))
                            _registryApplicationConnections[emitter].Send(data, type);
                    }
                    else
                    {
                        foreach (var kv in _registryApplicationConnections.ToList())
                            try
                            {
                                kv.Value.Send(data, type);
                            }
                            catch (Exception e)
                            {
                                // A dead connection is logged and dropped; the others still get
                                // the message.
                                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                                _registryApplicationConnections.Remove(kv.Key);
                            }
                    }
                }
                catch (Exception e)
                {
                    _logger.Log(LoggerMessageTypes.Error, null, null, null, e);

                    // Unlike the TCP registry, an empty emitter also reaches the removal, which is
                    // harmless because that key is never registered.
                    if (emitter != null)
                        _registryApplicationConnections.Remove(emitter);
                }
        }

        /// <summary>
        /// Unregister local connection
        /// </summary>
        /// <param name="emitter">id of connection</param>
        public void Remove(string emitter)
        {
            lock (_registryLock)
                if (_registryApplicationConnections != null)
                    if (_registryApplicationConnections.ContainsKey(emitter))
                        _registryApplicationConnections.Remove(emitter);
        }

        #endregion
    }
}
