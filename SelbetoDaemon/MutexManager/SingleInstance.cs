namespace SelbetoDaemon.MutexManager
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// One daemon per user: the running instance's process id is kept in a file in the user's
    /// application-data folder (named mutexes are not shared between processes under Mono).
    /// </summary>
    public static class SingleInstance
    {
        private static readonly string PidFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ConfigParameters.PROGRAM_NAME, "instance.pid");

        /// <summary>
        /// True when this process is the only instance; it stays so until Stop.
        /// </summary>
        public static bool Start()
        {
            int pid;
            if (File.Exists(PidFilePath) && int.TryParse(File.ReadAllText(PidFilePath), out pid) && IsRunning(pid))
                return false;

            Directory.CreateDirectory(Path.GetDirectoryName(PidFilePath));
            File.WriteAllText(PidFilePath, Process.GetCurrentProcess().Id.ToString());
            return true;
        }

        public static void Stop()
        {
            int pid;
            if (File.Exists(PidFilePath) && int.TryParse(File.ReadAllText(PidFilePath), out pid) && pid == Process.GetCurrentProcess().Id)
                File.Delete(PidFilePath);
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
