/*
 * One reporting step, run with the same user urn and email pair.
 */
using System;

namespace DaemonComponents.Communication.Reporting
{
    public interface IReportingStrategy
    {
        void run(Guid activeUserUrn, string activeUserEmail);
    }
}
