/*
 * Exception that keeps the type of the message being handled in MessageType and in the text
 * "MessageType: " followed by that type.
 */
using System;

namespace DaemonComponents.Communication.Exceptions
{
    public class ForbiddenActionException : Exception
    {
        private readonly string _messageType;

        public ForbiddenActionException(string messageType)
            : base("MessageType: " + messageType)
        {
            _messageType = messageType;
        }

        public string MessageType
        {
            get { return _messageType; }
        }
    }
}
