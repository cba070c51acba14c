/*
 * Thrown without a message when the synchro_state table returns more than one row.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Synchro
{
    public class SynchroStateException : Exception
    {
        public SynchroStateException()
        {
        }
    }
}
