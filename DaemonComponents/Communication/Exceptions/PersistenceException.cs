/*
 * Exception for a persistence problem while a message is handled; it keeps the message type in
 * MessageType and appends it to a fixed prefix in Message.
 */
using System;

namespace DaemonComponents.Communication.Exceptions
{
    public class PersistenceException : Exception
    {
        private readonly string _messageType;

        public PersistenceException(string messageType)
            : base("Persistence problem when handling Message: " + messageType)
        {
            _messageType = messageType;
        }

        public string MessageType
        {
            get { return _messageType; }
        }
    }
}
