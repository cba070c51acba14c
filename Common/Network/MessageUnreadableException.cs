using System;

namespace Common.Network
{
    /// <summary>
    /// A received message that cannot be read; the cause is the inner exception.
    /// </summary>
    public class MessageUnreadableException : Exception
    {
        public MessageUnreadableException(Exception inner) : base(inner?.Message, inner)
        {
        }
    }
}
