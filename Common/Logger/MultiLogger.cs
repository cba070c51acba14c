/*
 * Passes one entry, unchanged, to several loggers.
 */
using System;
using System.Collections.Generic;

namespace Common.Logger
{
    /// <summary>
    /// Hands each entry to every logger in its list.
    /// </summary>
    public class MultiLogger : ILogger
    {
        private readonly List<ILogger> _loggers;

        public MultiLogger(List<ILogger> loggers)
        {
            // The caller's list is kept by reference, so loggers added to it later also receive
            // entries.
            _loggers = loggers;
        }

        public void Log(LoggerMessageTypes type, string message = null, Guid? id = null, DateTime? date = null, Exception exception = null)
        {
            // Loggers are called in list order; an exception from one skips those after it.
            foreach (ILogger logger in _loggers)
                logger.Log(type, message, id, date, exception);
        }
    }
}
