/*
 * Exception type with no members beyond those inherited from Exception.
 */
using System;

namespace Selbeto.Communication.Api.Common {
    public class MissingNamesException : Exception {
    }
}
