/*
 * Plain exception that passes its required message straight to Exception.
 */
using System;

namespace Selbeto.Communication.Serialization.Converters
{
    public class UninitializedLangException : Exception
    {
        public UninitializedLangException(string message) : base(message)
        {
        }
    }
}
