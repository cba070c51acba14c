/*
 * Plain exception whose optional message, null by default, goes straight to Exception.
 */
using System;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedGuidFieldException : Exception
    {
        public UninitializedGuidFieldException(string message = null)
            : base(message)
        { }
    }
}
