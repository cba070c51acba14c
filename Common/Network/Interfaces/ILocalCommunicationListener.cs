/*
 * Listens on a port and hands each incoming string, with its endpoint, to IncomingMessageHandler.
 */
using System;

namespace Common.Network.Interfaces
{
    public interface ILocalCommunicationListener
    {
        Action<string, ILocalCommunicationEndpoint> IncomingMessageHandler { get; set; }
        void Listen(int port);
    }
}
