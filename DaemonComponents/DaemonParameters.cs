/*
 * Holds the daemon's configuration values as read-only properties, all set by Initialize, which
 * the constructor calls. Initialize also derives the icon cache folder from the user data folder
 * and creates it on disk, so building an instance touches the file system.
 */
using System;
using System.IO;

namespace DaemonComponents
{
    public class DaemonParameters : IDaemonParameters
    {
        private string _applicationName;
        /// <summary>
        /// Never passed in: derived as the IconsCache subfolder of the user data folder and exposed
        /// as IconCacheFolder.
        /// </summary>
        private string _defaultIconFolder;
        private int _localTcpSocketPort;
        private string _selbetoLocalDataFolder;
        private string _serverHostname;
        private int _serverPort;
        private int _remoteServerConnectionInterval;
        private TimeSpan _sendboxMessageProcessAndResponseInterval;


        public string ApplicationName { get { return _applicationName; } }
        public string IconCacheFolder { get { return _defaultIconFolder; } }
        public int LocalTcpSocketPort { get { return _localTcpSocketPort; } }
        public string UserDataFolder { get { return _selbetoLocalDataFolder; } }
        public string ServerHostname { get { return _serverHostname; } }
        public int ServerPort { get { return _serverPort; } }
        public int RemoteServerConnectionInterval { get { return _remoteServerConnectionInterval; }}
        public TimeSpan SendboxMessageProcessAndResponseInterval { get { return _sendboxMessageProcessAndResponseInterval; } }


        public DaemonParameters(string applicationName, string selbetoLocalDataFolder, string serverHostname, int serverPort, int localTcpSocketPort, int remoteServerConnectionInterval, TimeSpan sendboxMessageProcessAndResponseInterval)
        {
            Initialize(applicationName, selbetoLocalDataFolder, serverHostname, serverPort, localTcpSocketPort, remoteServerConnectionInterval, sendboxMessageProcessAndResponseInterval);
        }

        /// <summary>
        /// Public, so it can be called again to replace every value; each call recomputes the icon
        /// folder from the new data folder.
        /// </summary>
        public void Initialize(string applicationName, string selbetoLocalDataFolder, string serverHostname, int serverPort, int localTcpSocketPort, int remoteServerConnectionInterval, TimeSpan sendboxMessageProcessAndResponseInterval)
        {
            _applicationName = applicationName;
            _serverHostname = serverHostname;
            _serverPort = serverPort;
            _localTcpSocketPort = localTcpSocketPort;
            _remoteServerConnectionInterval = remoteServerConnectionInterval;
            _sendboxMessageProcessAndResponseInterval = sendboxMessageProcessAndResponseInterval;

            _selbetoLocalDataFolder = selbetoLocalDataFolder;
            // For example, a data folder of C:\Data gives C:\Data\IconsCache; Path.Combine throws
            // if the data folder is null.
            _defaultIconFolder = Path.Combine(_selbetoLocalDataFolder, @"IconsCache");
            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // calls are harmless; it throws if the path is invalid or access is denied.
            Directory.CreateDirectory(_defaultIconFolder);
        }        
    }
}
