/*
 * Wraps a websocket connection as an endpoint that sends any data as its ToString text and ignores
 * the type argument.
 */
using Fleck;
using Common.Network.Interfaces;

namespace Common.Network
{
    public class WebSocketAdapter : ILocalCommunicationEndpoint
    {
        private readonly IWebSocketConnection _webSocket;

        public WebSocketAdapter(IWebSocketConnection webSocket)
        {
            _webSocket = webSocket;
        }

        public IWebSocketConnection WebSocket
        {
            get {  return _webSocket; }
        }

        public void Send(object data, string type = null)
        {
            // Null data throws NullReferenceException here.
            _webSocket.Send(data.ToString());
        }

        public string GetEmitterId()
        {
            // The connection id as a string, the same form LocalWebSocketCommunication uses as its
            // registry key.
            return _webSocket.ConnectionInfo.Id.ToString();
        }
    }
}
