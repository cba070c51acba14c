/*
 * Wraps a socket as an endpoint that sends strings as UTF-8 and byte arrays unchanged, with each
 * send running asynchronously.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Common.Network.Interfaces;

namespace Common.Network
{
    public class SocketAdapter : ILocalCommunicationEndpoint
    {
        private readonly Socket _socket;

        public SocketAdapter(Socket socket)
        {
            _socket = socket;
        }

        public Socket Socket
        {
            get { return _socket; }
        }

        public void Send(object data, string type = null)
        {
            byte[] dataToSend = null;
            string text = data as string;
            if (text != null)
                dataToSend = Encoding.UTF8.GetBytes(text);
            else if (data is byte[] bytes)
                dataToSend = bytes;

            // Any other data type, including null, sends nothing. The type argument is not used.
            if (dataToSend != null)
                _socket.BeginSend(dataToSend, 0, dataToSend.Length, SocketFlags.None,
                    OnSend, _socket);
        }

        /// <summary>
        /// Static callback that completes the send; the socket arrives as the asynchronous state.
        /// </summary>
        private static void OnSend(IAsyncResult ar)
        {
            var socket = (Socket)ar.AsyncState;
            try
            {
                socket.EndSend(ar);
            }
            catch (Exception)
            {
                // A peer that left or a closed socket ends the send here, on the thread-pool
                // callback; the receive side ends the connection.
            }
        }
    }
}
