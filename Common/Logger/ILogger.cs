/*
 * Contract for writing one log entry with optional details.
 */
using System;

namespace Common.Logger
{
    public interface ILogger
    {
        void Log(LoggerMessageTypes type, string message = null, Guid? id = null, DateTime? date = null, Exception exception = null);
    }
}
