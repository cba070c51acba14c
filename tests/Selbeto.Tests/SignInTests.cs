/*
 * Integration tests for signing in and out against a running daemon, driven through its dashboard
 * connection. Each test sends dashboard requests and then waits for the named answers. They check
 * the answer bodies, the login refusal codes and the user file left in the fixture's data folder.
 * The last two tests stop one daemon and start another, so they also cover what carries over
 * between runs: the local user store and broadcasts sent while no daemon was running.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selbeto.Tests
{
    /// <summary>
    /// Places the class in the "daemon" collection, whose shared fixture xUnit injects into the
    /// constructor.
    /// </summary>
    [Collection("daemon")]
    public class SignInTests
    {
        /// <summary>
        /// Shared with the other test classes of the collection, so its data folder and server
        /// outlive each test.
        /// </summary>
        private readonly DaemonFixture _fixture;

        public SignInTests(DaemonFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Thirty-two hex digits plus a domain, so every test signs in a user that no earlier test
        /// has stored.
        /// </summary>
        private static string NewEmail() => Guid.NewGuid().ToString("N") + "@example.org";

        [Fact]
        public void SignIn_Online_AnswersActiveUserAndInitDataAndStoresTheUser()
        {
            string email = NewEmail();
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.Dashboard.Send("requestSetActiveUser", new { email, password = "secret", parameters = new { lang = "en_US" } });
                // The activeUser answer comes before initData, and the test reads them in that
                // order.
                var activeUser = daemon.Dashboard.WaitFor("activeUser");
                Assert.Equal(email, (string)activeUser["body"]["email"]);
                // The stored password must not be echoed back in the active user.
                Assert.Null(activeUser["body"]["password"]);
                var initData = daemon.Dashboard.WaitFor("initData");
                Assert.Equal(email, (string)initData["body"]["me"]["email"]);

                daemon.Dashboard.Send("requestActiveUser");
                // A second request must return the same urn, showing the sign-in persisted in the
                // daemon rather than only in the first answer.
                Assert.Equal((string)activeUser["body"]["urn"], (string)daemon.Dashboard.WaitFor("activeUser")["body"]["urn"]);
                // The user is kept as a file named after its urn with a .data extension in the
                // fixture's data folder.
                Assert.True(File.Exists(Path.Combine(_fixture.DataFolder, activeUser["body"]["urn"] + ".data")));
            }
        }

        [Fact]
        public void SignIn_RefusesEmptyEmailEmptyPasswordAndWrongPassword()
        {
            string email = NewEmail();
            using (var daemon = new RunningDaemon(_fixture))
            {
                // Signing in first means the email in the later requests belongs to an existing
                // account.
                daemon.SignIn(email);
                // The status after a refusal, passing over "login in progress" (107).
                Func<int> status = () =>
                {
                    int code;
                    // Reads login messages until one carries a code other than 107, so the
                    // in-progress notice never reaches an assertion.
                    do code = (int)daemon.Dashboard.WaitFor("login")["body"]["code"]; while (code == 107);
                    return code;
                };

                daemon.Dashboard.Send("requestSetActiveUser", new { email = "", password = "secret", parameters = new { lang = "en_US" } });
                // The expected codes are 101 for an empty email, 102 for an empty password and 105
                // for a wrong password.
                Assert.Equal(101, status());
                daemon.Dashboard.Send("requestSetActiveUser", new { email, password = "", parameters = new { lang = "en_US" } });
                Assert.Equal(102, status());
                daemon.Dashboard.Send("requestSetActiveUser", new { email, password = "wrong", parameters = new { lang = "en_US" } });
                Assert.Equal(105, status());
            }
        }

        [Fact]
        public void SignOut_LeavesNoActiveUser()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                // The logout is not awaited; the test relies on the daemon handling it before the
                // following request.
                daemon.Dashboard.Send("logout");
                daemon.Dashboard.Send("requestActiveUser");
                // With no active user the answer's body is a JSON null rather than a missing key.
                Assert.Equal(JTokenType.Null, daemon.Dashboard.WaitFor("activeUser")["body"].Type);
            }
        }

        [Fact]
        public void SignIn_Offline_FindsTheUserInTheLocalStore()
        {
            string email = NewEmail();
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(email);
                daemon.Dashboard.Send("logout");
            }
            // Fresh ports are written to the config, so the daemon started next does not reuse the
            // first one's ports.
            _fixture.WriteConfig(CommonTests.FreePort(), CommonTests.FreePort());
            var program = new SelbetoDaemon.DaemonProgram();
            program.Start();
            try
            {
                // The dashboard port is read back from config.xml in the working folder, at
                // daemon/port.
                using (var dashboard = new DashboardClient(int.Parse(System.Xml.Linq.XDocument.Load("config.xml").Root.Element("daemon").Element("port").Value)))
                {
                    dashboard.Send("requestSetActiveUser", new { email, password = "wrong", parameters = new { lang = "en_US" } });
                    // Here a wrong password gives 106, where the online test expects 105.
                    Assert.Equal(106, (int)dashboard.WaitFor("login")["body"]["code"]);
                    dashboard.Send("requestSetActiveUser", new { email, password = "secret", parameters = new { lang = "en_US" } });
                    Assert.Equal(email, (string)dashboard.WaitFor("activeUser")["body"]["email"]);
                }
            }
            finally
            {
                // In the finally block, so a failed assertion still disposes the daemon.
                program.Dispose();
            }
        }

        [Fact]
        public void Restart_SignsInAgainAndAppliesTheInbox()
        {
            string email = NewEmail();
            // The second daemon is never sent a sign-in, so the themeCreated it must produce
            // depends on this one staying signed in.
            using (var daemon = new RunningDaemon(_fixture) { KeepSignedIn = true })
                daemon.SignIn(email);

            // A theme made on another device while this daemon was stopped.
            Guid theme = Guid.NewGuid(), publicSpace = Guid.NewGuid(), user = Guid.NewGuid();
            // Sent while no daemon is running, so the next daemon must pick it up on start.
            _fixture.Server.Broadcast(new JObject
            {
                ["type"] = "theme:create",
                ["body"] = new JObject
                {
                    ["situation"] = new JObject { ["byUser"] = user, ["localDateTime"] = "2024-01-01T10:00:00Z", ["globalDateTime"] = "2024-01-01T10:00:00Z" },
                    ["urn"] = theme, ["name"] = "From another device",
                    ["publicSpace"] = new JObject { ["urn"] = publicSpace, ["themeSpaceLayoutType"] = "freespace" }
                }
            }.ToString());

            using (var daemon = new RunningDaemon(_fixture))
            {
                // Arrives without any request, as soon as the restarted daemon has applied the
                // message.
                var created = daemon.Dashboard.WaitFor("themeCreated");
                Assert.Equal("From another device", (string)created["body"]["name"]);
                daemon.Dashboard.Send("requestInitData");
                var themes = (JArray)daemon.Dashboard.WaitFor("initData")["body"]["themes"];
                // The theme must also be stored, not just announced, matched by its global urn.
                Assert.Contains(themes, t => (string)t["urn"] == theme.ToString());
            }
        }
    }
}
