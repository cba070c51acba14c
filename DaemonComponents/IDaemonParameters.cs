/*
 * Daemon settings: application name, folders, server host and port, local socket port and two
 * intervals. Every property is get-only, so through this interface the values are set only by
 * Initialize. Initialize takes one data folder although two folder properties are exposed.
 */
using System;

namespace DaemonComponents
{
    public interface IDaemonParameters
    {
        string ApplicationName { get; }
        string UserDataFolder { get; }
        string IconCacheFolder { get; }
        string ServerHostname { get;}
        int ServerPort { get; }
        int LocalTcpSocketPort { get; }
        int RemoteServerConnectionInterval { get; }
        TimeSpan SendboxMessageProcessAndResponseInterval { get; }

        void Initialize(string applicationName,
                        string selbetoLocalDataFolder, string serverHostname,
                        int serverPort, int localTcpSocketPort,
                        int remoteServerConnectionInterval,
                        TimeSpan sendboxMessageProcessAndResponseInterval);
    }
}
