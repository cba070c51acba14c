/*
 * Entry point that keeps one daemon per session and manages the dashboard process. When the
 * single-instance mutex cannot be started, the process only launches the dashboard and returns.
 * Otherwise it builds and starts a DaemonProgram, shows the tray icon, launches the dashboard and
 * runs the message loop, then releases the mutex. StartApplication and StopApplication share the
 * static _app handle, so at most one launched dashboard is tracked.
 */
namespace SelbetoDaemon
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using Microsoft.Win32;

    public static class Program
    {
        private static Process _app;
        private static DaemonProgram _dp;

        [STAThread]
        public static void Main()
        {
            // Subscribed before the mutex check so that a log off or shutdown disposes the daemon
            // and releases the mutex.
            SystemEvents.SessionEnded += LogOffOrShutdownHandler;

            if (!MutexManager.SingleInstance.Start())
            {
                StartApplication(null, null);
            }
            else
            {
                _dp = new DaemonProgram();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Any unhandled exception in the domain produces a crash report through the
                // daemon.
                AppDomain.CurrentDomain.UnhandledException += _dp.HandleUnexpectedException;

                try
                {
                    _dp.Start();

                    var context = new SysTrayContext(_dp);

                    Program.StartApplication(null, null);
                    // Blocks until the tray context ends its thread; only then is the mutex
                    // released below.
                    Application.Run(context);
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error caught during the Launch of the Program: " + exc.Message + "\n" + exc.StackTrace);
                }

                MutexManager.SingleInstance.Stop();
            }
        }

        static private void LogOffOrShutdownHandler(object sender, SessionEndedEventArgs e)
        {
            _dp.Dispose();
            MutexManager.SingleInstance.Stop();
        }

        /// <summary>
        /// When a dashboard is already tracked, it is stopped and this method calls itself again;
        /// StopApplication clears _app, so the second call takes the launch branch. The path comes
        /// from the application/path element of config.xml, or from the built-in default when that
        /// read fails.
        /// </summary>
        static internal void StartApplication(object sender, EventArgs e)
        {
            if (_app == null)
            {
                var path = ConfigParameters.GUI_APPLICATION_PATH;
                try
                {
                    // Get option nodes from the config.xml file
                    var xml = XDocument.Load("config.xml");

                    path = xml.Root.Elements("application").Elements("path").SingleOrDefault().Value;
                }
                catch
                {
                }

                try
                {
                    _app = new Process();

                    _app.StartInfo.FileName = path;
                    _app.StartInfo.CreateNoWindow = true;
                    _app.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    _app.EnableRaisingEvents = true;

                    _app.Start();
                }
                catch
                {
                    // A failed launch leaves nothing tracked, so the next call tries again.
                    _app = null;
                }
            }
            else
            {
                StopApplication();
                Program.StartApplication(sender, e);
            }
        }

        /// <summary>
        /// Kills the dashboard if it is still running, disposes the handle either way and clears
        /// it.
        /// </summary>
        static internal void StopApplication()
        {
            if (_app != null)
            {
                if (_app.HasExited)
                {
                    _app.Dispose();
                }
                else
                {
                    _app.Kill();
                    _app.Dispose();
                }
                _app = null;
            }
        }
    }
}
