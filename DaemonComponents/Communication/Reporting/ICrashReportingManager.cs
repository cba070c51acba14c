/*
 * Crash reporting for the active user, named by urn and email; it is IDisposable, so its owner
 * disposes it.
 */
using System;

namespace DaemonComponents.Communication.Reporting
{
    public interface ICrashReportingManager : IDisposable
    {
        void CreateReport(Guid activeUserUrn, string activeUserEmail);
        void InspectPastCrash(Guid activeUserUrn, string activeUserEmail);
    }
}
