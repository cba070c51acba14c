/*
 * Tests the daemon program's lifecycle and settings. Start and ReStart must answer a dashboard
 * client on the daemon port from config.xml, and Dispose must remove the running marker. The
 * static launcher must start, restart and stop a dashboard process, and ReadXmlParameters must
 * load its four values. Each test writes config.xml through the fixture before the call that reads
 * it, with the daemon port first and the server port second. Private fields are read by
 * reflection, so renaming them breaks these tests.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using SelbetoDaemon;
using Xunit;

namespace Selbeto.Tests
{
    [Collection("daemon")]
    public class SelbetoDaemonTests
    {
        private readonly DaemonFixture _fixture;

        public SelbetoDaemonTests(DaemonFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed field shows up here as a
        /// NullReferenceException.
        /// </summary>
        private static object Field(DaemonProgram program, string name) =>
            typeof(DaemonProgram).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program);

        [Fact]
        public void Start_AnswersTheDashboardOnTheLocalWebSocket()
        {
            // The first free port becomes the daemon port that the dashboard client connects to.
            int port = CommonTests.FreePort();
            _fixture.WriteConfig(port, CommonTests.FreePort());
            var program = new DaemonProgram();
            program.Start();
            // Dispose sits in finally, so a failed assertion does not leave the daemon holding its
            // port for the later tests of the collection.
            try
            {
                using (var dashboard = new DashboardClient(port))
                {
                    dashboard.Send("requestActiveUser");
                    Assert.Equal("activeUser", (string)dashboard.WaitFor("activeUser")["type"]);
                }
            }
            finally
            {
                program.Dispose();
            }
        }

        [Fact]
        public void ReStart_ListensOnTheNewPortFromConfigXml()
        {
            _fixture.WriteConfig(CommonTests.FreePort(), CommonTests.FreePort());
            var program = new DaemonProgram();
            program.Start();
            try
            {
                // A new port is written after Start, so an answer on it can come only from ReStart
                // reading config.xml again.
                int port = CommonTests.FreePort();
                _fixture.WriteConfig(port, CommonTests.FreePort());
                program.ReStart();
                using (var dashboard = new DashboardClient(port))
                {
                    dashboard.Send("requestActiveUser");
                    dashboard.WaitFor("activeUser");
                }
            }
            finally
            {
                program.Dispose();
            }
        }

        [Fact]
        public void Dispose_RemovesTheRunningMarker()
        {
            _fixture.WriteConfig(CommonTests.FreePort(), CommonTests.FreePort());
            var program = new DaemonProgram();
            program.Start();
            string marker = System.IO.Path.Combine(_fixture.DataFolder, "running");
            Assert.True(System.IO.File.Exists(marker));
            program.Dispose();
            Assert.False(System.IO.File.Exists(marker));
        }

        [Fact]
        public void StartApplication_StartsTheDashboardAndASecondCallRestartsIt()
        {
            // A dashboard that keeps running until it is killed.
            string dashboard = System.IO.Path.Combine(_fixture.WorkingFolder.Path, "dashboard.sh");
            // exec makes the started process be sleep itself, so killing it ends it; the test
            // needs sh, sleep and chmod on the machine.
            System.IO.File.WriteAllText(dashboard, "#!/bin/sh\nexec sleep 600\n");
            Process.Start("chmod", "+x " + dashboard).WaitForExit();
            System.IO.File.WriteAllText(System.IO.Path.Combine(_fixture.WorkingFolder.Path, "config.xml"),
                $"<cfg><application><path>{dashboard}</path></application></cfg>");
            // Program keeps the launched process in the private static field _app, which is read
            // after each call.
            var app = typeof(Program).GetField("_app", BindingFlags.Static | BindingFlags.NonPublic);

            Program.StartApplication(null, null);
            var first = (Process)app.GetValue(null);
            Assert.False(first.HasExited);

            // Stopping disposes the program's handle, so an ended process is looked for by its id.
            Func<int, bool> ends = id => System.Threading.SpinWait.SpinUntil(() => Process.GetProcesses().All(p => p.Id != id), 5000);
            int firstId = first.Id;
            // The second call must end the first process, checked by its id within 5000 ms, and
            // must leave a new one running.
            Program.StartApplication(null, null);
            var second = (Process)app.GetValue(null);
            Assert.True(ends(firstId));
            Assert.False(second.HasExited);

            int secondId = second.Id;
            Program.StopApplication();
            Assert.True(ends(secondId));
        }

        [Fact]
        public void ReadXmlParameters_ReadsAllFourValuesOrKeepsAllDefaults()
        {
            var program = new DaemonProgram();
            // Daemon port 14001, server port 14002 and full log off; the host read back is
            // 127.0.0.1.
            _fixture.WriteConfig(14001, 14002, "false");
            program.ReadXmlParameters();
            Assert.Equal(new object[] { false, "127.0.0.1", 14002, 14001 },
                new[] { Field(program, "_fullLog"), Field(program, "_serverHostName"), Field(program, "_serverPort"), Field(program, "_daemonPort") });

            // One unreadable value sends all four back to the ConfigParameters defaults, with full
            // log on, even though both ports are valid; the values from the earlier read on the
            // same object are replaced.
            _fixture.WriteConfig(14001, 14002, "not-a-bool");
            program.ReadXmlParameters();
            Assert.Equal(new object[] { true, ConfigParameters.SERVER_HOSTNAME, ConfigParameters.SERVER_PORT, ConfigParameters.DAEMON_PORT },
                new[] { Field(program, "_fullLog"), Field(program, "_serverHostName"), Field(program, "_serverPort"), Field(program, "_daemonPort") });
        }
    }
}
