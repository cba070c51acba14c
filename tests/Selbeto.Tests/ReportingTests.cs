/*
 * Tests crash reporting in two parts: a manager that leaves a marker file while it runs and checks
 * that marker at the next start, and an online strategy that packs logs and the user database into
 * a CrashReport zip. The manager test uses a strategy that only counts calls. It swaps the
 * process-wide default web proxy for a loopback listener, so only the third manager sees an answer
 * to its web check. All three managers share one temporary folder, so they see the same marker.
 * The zip tests let the hand-over throw and then read the zip it leaves.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DaemonComponents.Communication.Reporting;
using Ionic.Zip;
using Xunit;

namespace Selbeto.Tests
{
    public class ReportingTests
    {
        /// <summary>
        /// Records the reports the crash reporting manager asks for.
        /// </summary>
        private class RecordingStrategy : IReportingStrategy
        {
            /// <summary>
            /// Incremented on each run call, so a test can count how many reports the manager asked
            /// for.
            /// </summary>
            public int Runs;

            public void run(Guid activeUserUrn, string activeUserEmail) => Runs++;
        }

        /// <summary>
        /// Answers the web check through a proxy on 127.0.0.1, as if the web were reachable.
        /// </summary>
        private sealed class ReachableWeb : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which LocalEndpoint reports once
            /// the listener has started.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Captured at construction so Dispose can put back the process-wide default proxy that
            /// the constructor replaces.
            /// </summary>
            private readonly IWebProxy _previous = WebRequest.DefaultWebProxy;

            public ReachableWeb()
            {
                _listener.Start();
                // Serves one connection at a time: it reads up to 8192 bytes of the request
                // without parsing them and sends an empty 200 reply, so any HTTP request through
                // the proxy gets an answer.
                Task.Run(() =>
                {
                    // Stopping the listener makes AcceptTcpClient throw, and the empty catch ends
                    // the loop and the background task.
                    try
                    {
                        while (true)
                            using (var client = _listener.AcceptTcpClient())
                            {
                                var stream = client.GetStream();
                                stream.Read(new byte[8192], 0, 8192);
                                var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                                stream.Write(answer, 0, answer.Length);
                            }
                    }
                    catch (Exception) { }
                });
                // Set only after Start, because the assigned port is known only then; from here
                // every WebRequest using the default proxy reaches this listener.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/");
            }

            public void Dispose()
            {
                // The proxy goes back first, then the listener stops, which ends the accept loop
                // above.
                WebRequest.DefaultWebProxy = _previous;
                _listener.Stop();
            }
        }

        [Fact]
        public void CrashReportingManager_MakesAMarkerOrReportsThePastCrashWhenTheWebAnswers()
        {
            using (var folder = new TempFolder())
            {
                var strategy = new RecordingStrategy();
                var manager = new CrashReportingManager(strategy, folder.Path);
                string marker = Path.Combine(folder.Path, "running");

                // First start in an empty folder: there is no marker yet, so the manager only
                // creates one and asks for no report.
                manager.InspectPastCrash(Guid.NewGuid(), "alice@example.org");
                Assert.True(File.Exists(marker));
                Assert.Equal(0, strategy.Runs);

                // A marker left by a run that did not stop cleanly, while the web check gets no
                // answer (this machine has no way out): nothing is sent and the marker stays.
                new CrashReportingManager(strategy, folder.Path).InspectPastCrash(Guid.NewGuid(), "alice@example.org");
                Assert.Equal(0, strategy.Runs);
                Assert.True(File.Exists(marker));

                // Same leftover marker, but now the web check reaches the loopback proxy, so
                // exactly one report is asked for; the proxy is restored when the block ends.
                using (new ReachableWeb())
                    new CrashReportingManager(strategy, folder.Path).InspectPastCrash(Guid.NewGuid(), "alice@example.org");
                Assert.Equal(1, strategy.Runs);

                // Disposing the first manager removes the marker that all three managers shared.
                manager.Dispose();
                Assert.False(File.Exists(marker));
            }
        }

        /// <summary>
        /// Runs the online strategy. The e-mail server is outside this project and cannot be
        /// reached here, so the hand-over fails and leaves the zip behind; its entries are returned.
        /// </summary>
        private static string[] ReportEntries(string dataFolder, string logFolder, Guid user)
        {
            Assert.ThrowsAny<Exception>(() => new OnlineReportingStrategy(dataFolder, logFolder, ".data").run(user, "alice@example.org"));
            // Single fails unless exactly one report zip was left; sorting the entry names lets
            // the expected arrays list them alphabetically.
            string zip = Directory.GetFiles(dataFolder, "CrashReport-*.zip").Single();
            using (var report = ZipFile.Read(zip))
                return report.Entries.Select(e => e.FileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void OnlineReportingStrategy_ZipsTheNewestLogAndTheUserDatabase()
        {
            using (var folder = new TempFolder())
            {
                string logs = Path.Combine(folder.Path, "logs");
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "old.log"), "old");
                // Backdated by a day so new.log is the newest log even when both files are written
                // within the file system's timestamp resolution.
                File.SetLastWriteTimeUtc(Path.Combine(logs, "old.log"), DateTime.UtcNow.AddDays(-1));
                File.WriteAllText(Path.Combine(logs, "new.log"), "new");
                var user = Guid.NewGuid();
                File.WriteAllText(Path.Combine(folder.Path, user + ".data"), "database");

                Assert.Equal(new[] { "db/" + user + ".data", "logs/new.log" }, ReportEntries(folder.Path, logs, user));
            }
        }

        [Fact]
        public void OnlineReportingStrategy_KeepsOnlyTheLogWhenTheZipIsTooLarge()
        {
            using (var folder = new TempFolder())
            {
                string logs = Path.Combine(folder.Path, "logs");
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "new.log"), "new");
                var user = Guid.NewGuid();
                // 26,000,000 seeded random bytes hardly compress, so a zip holding the database is
                // too large, and the strategy keeps only the log.
                var noise = new byte[26000000];
                new Random(1).NextBytes(noise);
                File.WriteAllBytes(Path.Combine(folder.Path, user + ".data"), noise);

                Assert.Equal(new[] { "logs/new.log" }, ReportEntries(folder.Path, logs, user));
            }
        }
    }
}
