/*
 * Same shape as ForbiddenActionException under its own type, so a catch block can tell the two
 * apart; a null messageType gives the text "MessageType: ".
 */
using System;

namespace DaemonComponents.Communication.Exceptions
{
    public class InconsistentMessageException : Exception
    {
        private readonly string _messageType;

        public InconsistentMessageException(string messageType)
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
