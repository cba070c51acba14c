/*
 * Accepts TCP connections on the loopback address and reads each connection as a stream of UTF-8
 * text. The text gathered so far goes to IncomingMessageHandler, together with an endpoint for
 * replying on the same socket. Each connection gets its own StateObject, which carries the receive
 * buffer, the gathered text and the decoder from one asynchronous read to the next. Listen must
 * run before any connection is accepted. IncomingMessageHandler should be set first, because a
 * null handler throws inside the read and the buffered text is discarded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Logger;
using Common.Network.Interfaces;

namespace Common.Network
{
    public class StateObject
    {
        public Socket WorkSocket;
        /// <summary>
        /// Each receive reads at most 32768 bytes, so a longer message arrives over several reads.
        /// </summary>
        public const int BufferSize = 32768;
        public byte[] Buffer = new byte[BufferSize];
        public StringBuilder MessageSb = new StringBuilder();
        // Keeps the bytes of a character split across two reads until the rest arrives.
        public Decoder Utf8Decoder = Encoding.UTF8.GetDecoder();
    }

    public class LocalTcpSocketListener : ILocalCommunicationListener
    {

        private readonly ILogger _logger;

        private SocketAdapter _socketAdapter;

        public LocalTcpSocketListener(int serverPort, ILogger logger)
        {
            ServerPort = serverPort;
            _logger = logger;
        }

        public int ServerPort { get; private set; }
        public Action<string, ILocalCommunicationEndpoint> IncomingMessageHandler { get; set; }

        public void Listen(int port)
        {
            try
            {
                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, port);
                _socketAdapter = new SocketAdapter(new Socket(serverEndPoint.AddressFamily, SocketType.Stream,
                    ProtocolType.Tcp));
                _socketAdapter.Socket.Bind(serverEndPoint);
                // Up to 10 pending connections may queue before they are accepted.
                _socketAdapter.Socket.Listen(10);
                _socketAdapter.Socket.BeginAccept(AcceptCallback, _socketAdapter.Socket);
            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
            }
        }

        public void AcceptCallback(IAsyncResult ar)
        {
            Socket server = (Socket)ar.AsyncState;
            try
            {
                Socket handler = server.EndAccept(ar);
                StateObject state = new StateObject { WorkSocket = handler };
                handler.BeginReceive(state.Buffer, 0, StateObject.BufferSize, SocketFlags.None, ReadCallback, state);
            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
            }
            // Accepting is re-armed after each connection, even one whose setup failed, so the
            // listener keeps taking new clients.
            server.BeginAccept(AcceptCallback, server);
        }

        public void ReadCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.WorkSocket;

            try
            {
                int bytesRead = handler.EndReceive(ar);

                // Zero bytes means the peer closed; no further receive is posted, so the
                // connection ends here and its socket is closed.
                if (bytesRead <= 0)
                {
                    handler.Close();
                    return;
                }
                char[] chars = new char[state.Utf8Decoder.GetCharCount(state.Buffer, 0, bytesRead)];
                state.Utf8Decoder.GetChars(state.Buffer, 0, bytesRead, chars, 0);
                state.MessageSb.Append(chars);

                try
                {
                    // The handler gets everything received since its last successful call, plus a
                    // new adapter around the same socket on every read.
                    IncomingMessageHandler(state.MessageSb.ToString(), new SocketAdapter(handler));
                    state.MessageSb.Clear();
                }
                catch (MessageUnreadableException e)
                {
                    // The text is kept here, so the next read appends to it and the handler sees
                    // the combined text on its next call.
                    _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                }
                catch (Exception e)
                {
                    // Any other handler failure is logged and discards the buffered text.
                    _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                    state.MessageSb.Clear();
                }
                finally
                {
                    // The next receive is posted whatever the handler did, so one bad message does
                    // not end the connection.
                    handler.BeginReceive(state.Buffer, 0, StateObject.BufferSize, SocketFlags.None, ReadCallback, state);
                }
            }
            catch (Exception)
            {
                _logger.Log(LoggerMessageTypes.Error, null, null, null, new Exception("Error in ReadCallback"));
            }
        }

        private bool SocketConnected(Socket clientSocket)
        {
            try
            {
                // Poll waits up to 1000 microseconds. If the socket is readable but has zero bytes
                // available, the peer has closed and the method returns false; a socket error also
                // returns false.
                return !(clientSocket.Poll(1000, SelectMode.SelectRead) && clientSocket.Available == 0);
            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                return false;
            }
        }
    }
}
