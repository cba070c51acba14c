using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selbeto.Tests
{
    /// <summary>
    /// One throwaway HOME for every daemon test (the SQLite connection cache is process-wide), and a
    /// working folder holding the config.xml the daemon reads.
    /// </summary>
    public sealed class DaemonFixture : IDisposable
    {
        public readonly TempFolder Home = new TempFolder();
        public readonly TempFolder WorkingFolder = new TempFolder();
        public readonly RemoteServer.Server Server = new RemoteServer.Server(CommonTests.FreePort());
        private readonly string _previousFolder = Directory.GetCurrentDirectory();

        public DaemonFixture()
        {
            Environment.SetEnvironmentVariable("HOME", Home.Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home.Path, ".config"));
            Directory.SetCurrentDirectory(WorkingFolder.Path);
        }

        public string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanroro Desktop Service");

        public void WriteConfig(int daemonPort, int serverPort, string fullLog = "true") =>
            File.WriteAllText(Path.Combine(WorkingFolder.Path, "config.xml"),
                $"<cfg><daemon><fulllog>{fullLog}</fulllog><port>{daemonPort}</port></daemon>" +
                $"<server><hostname>127.0.0.1</hostname><port>{serverPort}</port></server></cfg>");

        public void Dispose()
        {
            Server.Dispose();
            Directory.SetCurrentDirectory(_previousFolder);
            WorkingFolder.Dispose();
            Home.Dispose();
        }
    }

    /// <summary>
    /// The daemon started as Program starts it (without the tray), connected to the fixture's
    /// remote server stand-in, with a dashboard connected to its local WebSocket.
    /// </summary>
    public sealed class RunningDaemon : IDisposable
    {
        public readonly SelbetoDaemon.DaemonProgram Program = new SelbetoDaemon.DaemonProgram();
        public readonly DashboardClient Dashboard;
        public readonly int Port = CommonTests.FreePort();

        public RunningDaemon(DaemonFixture fixture)
        {
            fixture.WriteConfig(Port, fixture.Server.Port);
            Program.Start();
            Dashboard = new DashboardClient(Port);
            // The daemon tells the dashboards when it is connected to the server.
            while (!(bool)Dashboard.WaitFor("service")["body"]["status"]) { }
        }

        /// <summary>
        /// Signs in as the dashboard does and returns the initData that follows.
        /// </summary>
        public JObject SignIn(string email, string password = "secret")
        {
            Dashboard.Send("requestSetActiveUser", new { email, password, parameters = new { lang = "en_US" } });
            return Dashboard.WaitFor("initData");
        }

        /// <summary>
        /// Left false, the user is signed out before the daemon stops, so that the next daemon
        /// does not sign in again by itself.
        /// </summary>
        public bool KeepSignedIn { get; set; }

        public void Dispose()
        {
            if (!KeepSignedIn)
            {
                Dashboard.Send("logout");
                Dashboard.Send("requestActiveUser");
                Dashboard.WaitFor("activeUser");
            }
            Dashboard.Dispose();
            Program.Dispose();
        }
    }

    [CollectionDefinition("daemon")]
    public class DaemonCollection : ICollectionFixture<DaemonFixture>
    {
    }

    /// <summary>
    /// A dashboard as the real one joins the daemon: a local WebSocket client sending and reading
    /// JSON envelopes.
    /// </summary>
    public sealed class DashboardClient : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public DashboardClient(int port)
        {
            _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
        }

        public void Send(string type, object body = null) =>
            CommonTests.Send(_socket, new JObject { ["type"] = type, ["body"] = body == null ? null : JToken.FromObject(body) }.ToString()).Wait();

        /// <summary>
        /// The messages that the last WaitFor read and passed over.
        /// </summary>
        public readonly List<JObject> Skipped = new List<JObject>();

        /// <summary>
        /// Reads messages until one of the given type arrives.
        /// </summary>
        public JObject WaitFor(string type, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            Skipped.Clear();
            while (true)
            {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) throw new TimeoutException("No " + type + " message");
                var message = JObject.Parse(CommonTests.Receive(_socket, left).Result);
                if ((string)message["type"] == type) return message;
                Skipped.Add(message);
            }
        }

        /// <summary>
        /// Asserts that the daemon answered nothing of the given type before it answers a later
        /// request (it handles a dashboard's requests in order).
        /// </summary>
        public void AssertNoAnswer(string type)
        {
            Send("requestActiveUser");
            WaitFor("activeUser");
            Assert.DoesNotContain(Skipped, message => (string)message["type"] == type);
        }

        public void Dispose() => _socket.Dispose();
    }
}
