/*
 * Thrown when a crash report zip stays over the size limit even after the reduced retry.
 */
using System;

namespace DaemonComponents.Communication.Reporting
{
    public class OversizedCrashReportException : Exception
    {
        public OversizedCrashReportException(string message)
            : base("Error while building the crash report. Zip file has exceeded the maximum file size: " + message)
        {
        }
    }
}
