/*
 * Runs the notification-area icon whose menu drives the daemon and the dashboard. The menu strip
 * starts empty, and its items are rebuilt on every opening to launch the dashboard, check for
 * updates, create a bug report, restart the daemon or exit. The ApplicationExit handler stops the
 * dashboard, removes the icon and disposes the daemon.
 */
namespace SelbetoDaemon
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Http;
    using System.Reflection;
    using System.Windows.Forms;
    using DaemonComponents;

    public class SysTrayContext : ApplicationContext
    {
        private readonly Container _components;
        private readonly NotifyIcon _notifyIcon;
        private readonly DaemonProgram _dp;

        public SysTrayContext(DaemonProgram dp)
        {
            this._dp = dp;

            this._components = new Container();

            // Placeholder strip with no items; the Opening handler fills it each time it is shown.
            this._notifyIcon = new NotifyIcon(this._components)
            {
                Text = "Lanroro Desktop Service",
                Icon = Icons.YT_Logo_YellowTransparent_25,
                Visible = true,
                ContextMenuStrip = new ContextMenuStrip() // This will be replaced by the contextmenu opening event dynamically
            };

            // A double-click launches the dashboard, or restarts it when one is already tracked.
            this._notifyIcon.DoubleClick += new EventHandler(Program.StartApplication);
            this._notifyIcon.ContextMenuStrip.Opening += new CancelEventHandler(ContextMenuOpening);

            Application.ApplicationExit += OnDaemonExit;
        }

        /// <summary>
        /// Stops the dashboard first, then closes the menu, removes the icon and disposes the
        /// daemon.
        /// </summary>
        private void OnDaemonExit(object sender, EventArgs e)
        {
            Program.StopApplication();

            if (this._notifyIcon.ContextMenuStrip != null)
            {
                this._notifyIcon.ContextMenuStrip.Close();
            }

            if (this._notifyIcon != null)
            {
                this._notifyIcon.Dispose();
            }

            this._dp.Dispose();
        }

        private void RestartDaemon(Object sender, EventArgs e)
        {
            this._dp.ReStart();
        }

        private void ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Lets the menu open even though the strip may have no items at this point.
            e.Cancel = false;
            // Items are cleared first so that repeated openings do not pile up duplicate entries;
            // the old items and their bitmaps are disposed.
            foreach (var item in this._notifyIcon.ContextMenuStrip.Items.OfType<ToolStripItem>().ToList())
            {
                item.Image?.Dispose();
                item.Dispose();
            }
            this._notifyIcon.ContextMenuStrip.Items.Clear();
            // Each item gets its own bitmap made from the icon, which the next opening disposes.
            // The bug report item calls the daemon's handler directly.
            this._notifyIcon.ContextMenuStrip.Items.AddRange(new ToolStripItem[] {
				new ToolStripMenuItem("Launch Lanroro Dashboard", Icons.YT_Logo_YellowTransparent_25.ToBitmap(), new EventHandler(Program.StartApplication)),
				new ToolStripMenuItem("Check for updates", Icons.YT_Logo_YellowTransparent_25.ToBitmap(), new EventHandler(this.CheckForUpdates)),
				new ToolStripMenuItem("Create a bug report", Icons.YT_Logo_YellowTransparent_25.ToBitmap(), new EventHandler(this._dp.HandleUnexpectedException)),
				new ToolStripMenuItem("Restart Lanroro", Icons.YT_Logo_YellowTransparent_25.ToBitmap(), new EventHandler(this.RestartDaemon)),
				new ToolStripMenuItem("Exit Lanroro", Icons.YT_Logo_YellowTransparent_25.ToBitmap(), new EventHandler(this.Exit))});
        }

        private void ContextMenuMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Invokes NotifyIcon's non-public ShowContextMenu through reflection, so that a
                // left-button release opens the menu at the icon.
                MethodInfo MethodShowContextMenu = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodShowContextMenu.Invoke(this._notifyIcon, null);
            }
        }

        /// <summary>
        /// The notify icon was created inside the container, so disposing the container also
        /// disposes it; the explicit dispose covers the non-disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this._components != null)
            {
                this._components.Dispose();
            }

            if (this._notifyIcon != null)
            {
                this._notifyIcon.Dispose();
            }
        }

        private void Exit(Object sender, EventArgs e)
        {
            // Ending the thread makes Application.Run return in Program.Main, which then releases
            // the mutex.
            this.ExitThread();
        }

        /// <summary>
        /// A network failure or malformed response is shown as a message.
        /// </summary>
        private async void CheckForUpdates(Object sender, EventArgs e)
        {
            // Only the first two space-separated numbers of the response are read. With "3 7"
            // against an installed 3.5, the update is offered; with "2 9" against 3.0, it is not.
            // Fewer than two parts or a non-number throws and is reported below.
            int major, minor;
            try
            {
                string version;
                using (var client = new HttpClient())
                    version = await client.GetStringAsync(new Uri(ConfigParameters.LATEST_VERSION_URL));
                var versionParts = version.Split(' ');
                major = int.Parse(versionParts[0]);
                minor = int.Parse(versionParts[1]);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Lanroro could not check for updates: " + exc.Message);
                return;
            }

            // A later major, or a later minor of the installed major, offers the update.
            if (major > CurrentVersionAndRelease.VERSION || (major == CurrentVersionAndRelease.VERSION && minor > CurrentVersionAndRelease.RELEASE))
            {
                var dlg = MessageBox.Show(string.Format("You've got Lanroro v{0}r{1}. Would you like to update to the latest v{2}r{3}?", CurrentVersionAndRelease.VERSION, CurrentVersionAndRelease.RELEASE, major, minor), "Update Lanroro?", MessageBoxButtons.YesNo);

                if (dlg == DialogResult.Yes)
                {
                    // Opens the download address with the system's default handler when the user
                    // agrees.
                    Process.Start(ConfigParameters.DOWNLOAD_URL);
                }
            }
            else
            {
                MessageBox.Show(string.Format("Congratulations, you have the latest version of Lanroro (v{0}r{1}).", CurrentVersionAndRelease.VERSION, CurrentVersionAndRelease.RELEASE));
            }
        }
    }
}
