/*
 * Declares four parameterless exception types that carry no message or extra data, so a catch
 * block can tell these failures apart only by their type.
 */
using System;

namespace Selbeto.Communication.Api.MessageBodies
{
    public class MissingAssociationsForResourceException : Exception
    {
        public MissingAssociationsForResourceException()
        {
        }
    }

    public class UnknownResourceTypeException : Exception
    {
        public UnknownResourceTypeException()
        {
        }
    }

    public class UninitializedUrlException : Exception
    {
        public UninitializedUrlException()
        {
        }
    }

    public class UninitializedFileException : Exception
    {
        public UninitializedFileException()
        {
        }
    }
}
