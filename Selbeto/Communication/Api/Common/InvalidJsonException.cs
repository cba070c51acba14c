/*
 * Exception with no members of its own; ShouldSerializeEmail throws it.
 */
using System;

namespace Selbeto.Communication.Api.Common {
    public class InvalidJsonException : Exception {
    }
}
