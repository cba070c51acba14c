/*
 * Keeps one WebSocket link to the remote server. Connect starts an attempt on a pool task; on
 * success it sets IsOn, runs OnServerOn, and the same task then reads frames, joining fragments
 * into one text that goes to the handler registered for its "type". _sendLock guards _socket, IsOn
 * and _connecting, and it also makes sends wait for each other. A failed attempt, a read error or
 * a close from the server reports OnServerOff, and nothing reconnects, so Connect must be called
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Logger;
using Common.Network.Interfaces;
using Newtonsoft.Json.Linq;

namespace Common.Network
{
    /// <summary>
    /// Client of the remote server over a WebSocket at ws://host:port/: one JSON envelope per text
    /// frame, each incoming frame handed, in arrival order, to the handler registered for its
    /// "type".
    /// </summary>
    public class WebSocketRemoteServerManager : IRemoteServerManager, IDisposable
    {
        private readonly ILogger _logger;
        private readonly Dictionary<string, Action<string, string>> _handlers = new Dictionary<string, Action<string, string>>();
        /// <summary>
        /// One lock covers both state and sends, because a ClientWebSocket allows only one send at
        /// a time and SendMessage needs IsOn and _socket to stay consistent.
        /// </summary>
        private readonly object _sendLock = new object();
        private ClientWebSocket _socket;
        /// <summary>
        /// Stays true from Connect until its attempt ends, so a second Connect made meanwhile
        /// returns without opening another socket.
        /// </summary>
        private bool _connecting;
        private bool _disposed;
        private string _host;
        private int _port;

        public WebSocketRemoteServerManager(string host, int port, ILogger logger)
        {
            _logger = logger;
            Initialize(host, port);
        }

        public bool IsOn { get; private set; }
        public Action OnServerOn { get; set; }
        public Action<string> OnServerOff { get; set; }

        /// <summary>
        /// Points the next connection at host:port; a live connection is dropped, which reports
        /// OnServerOff. Handlers and callbacks are kept.
        /// </summary>
        public void Initialize(string host, int port)
        {
            _host = host;
            _port = port;
            Disconnect();
        }

        public void OnMessage(string messageType, Action<string, string> handler)
        {
            // Registering the same type again replaces its handler; handlers run on the receive
            // task, not on the caller's thread.
            _handlers[messageType] = handler;
        }

        /// <summary>
        /// One connection attempt; does nothing while a connection is up or being made.
        /// </summary>
        public void Connect()
        {
            ClientWebSocket socket;
            lock (_sendLock)
            {
                if (IsOn || _connecting || _disposed) return;
                _connecting = true;
                // The attempt keeps its own local copy, so Initialize replacing or nulling _socket
                // meanwhile does not redirect it.
                socket = _socket = new ClientWebSocket();
            }
            Task.Run(async () =>
            {
                try
                {
                    await socket.ConnectAsync(new Uri($"ws://{_host}:{_port}/"), CancellationToken.None);
                }
                catch (Exception e)
                {
                    lock (_sendLock) _connecting = false;
                    OnServerOff?.Invoke(e.Message);
                    return;
                }
                lock (_sendLock)
                {
                    _connecting = false;
                    IsOn = true;
                }
                OnServerOn?.Invoke();
                await Receive(socket);
            });
        }

        private async Task Receive(ClientWebSocket socket)
        {
            // A message longer than 64 KiB comes in several reads, all appended to the stream
            // before it is decoded.
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            // A close frame leaves through the catch below, the same path as a
                            // network error.
                            if (result.MessageType == WebSocketMessageType.Close) throw new WebSocketException("Connection closed by the server");
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        // Decoding only the whole message keeps a multi-byte UTF-8 character from
                        // being split across reads; handlers run one at a time, so a slow one
                        // delays reading.
                        Dispatch(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                bool wasOn;
                lock (_sendLock)
                {
                    // A socket aborted by Initialize or Dispose no longer matches _socket, so its
                    // failure stays silent, because Disconnect has already reported.
                    wasOn = IsOn && _socket == socket;
                    if (wasOn) IsOn = false;
                }
                if (wasOn) OnServerOff?.Invoke(e.Message);
            }
        }

        private void Dispatch(string text)
        {
            try
            {
                // Text that is not JSON throws and is logged; a missing type gives null and is
                // ignored, as is an unregistered type, while handler exceptions are logged and the
                // loop goes on.
                string type = (string)JObject.Parse(text)["type"];
                Action<string, string> handler;
                if (type != null && _handlers.TryGetValue(type, out handler))
                    handler(type, text);
            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
            }
        }

        /// <summary>
        /// Sends the envelope as one text frame; dropped while disconnected.
        /// </summary>
        public void SendMessage(string messageType, string jsonMessage)
        {
            lock (_sendLock)
            {
                if (!IsOn) return;
                try
                {
                    // Waiting inside the lock blocks the caller until the frame is written;
                    // jsonMessage is sent as it is, and messageType is used only in the error log.
                    _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(jsonMessage)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                catch (Exception e)
                {
                    _logger.Log(LoggerMessageTypes.Error, "Sending " + messageType + " failed", null, null, e);
                }
            }
        }

        private void Disconnect()
        {
            ClientWebSocket socket;
            bool wasOn;
            lock (_sendLock)
            {
                socket = _socket;
                wasOn = IsOn;
                _socket = null;
                IsOn = false;
            }
            socket?.Abort();
            if (wasOn) OnServerOff?.Invoke("Disconnected");
        }

        public void Dispose()
        {
            // Later Connect calls return at once, and clearing OnServerOff first keeps the
            // disposal silent.
            _disposed = true;
            OnServerOff = null;
            Disconnect();
        }
    }
}
