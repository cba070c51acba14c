/*
 * A remote server link: on/off state and callbacks, Connect, sending, and handlers per message
 * type.
 */
using System;

namespace Common.Network.Interfaces
{
    public interface IRemoteServerManager
    {
        bool IsOn { get; }
        Action OnServerOn { get; set; }
        Action<string> OnServerOff { get; set; }
        void Connect();
        void SendMessage(string messageType, string jsonMessage);
        void OnMessage(string messageType, Action<string, string> handler);
    }
}
