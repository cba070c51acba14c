namespace SelbetoDaemon
{
    using Common.Network.Interfaces;

    /// <summary>
    /// Built-in settings: the defaults that ReadXmlParameters keeps when config.xml does not give
    /// them, the default dashboard path and the update URLs.
    /// </summary>
    public static class ConfigParameters
    {
        public const bool DAEMON_FULLLOG = true;
        public const int DAEMON_PORT = 13467;
        public const string DOWNLOAD_URL = "https://www.lanroro.example/download/";
        public const string GUI_APPLICATION_PATH = @"LanroroDesktopDashboard\Lanroro Desktop Dashboard.exe";
        public const string LATEST_VERSION_URL = "https://www.lanroro.example/latest.txt";

        public const string PROGRAM_NAME = "Lanroro Desktop Service";
        public const string LOG_FOLDER_NAME = "logs";
        public const string USER_DATABASE_EXTENSION = ".data";

        public const string SERVER_HOSTNAME = "203.0.113.10";
        public const int SERVER_PORT = 413;
    }
}
