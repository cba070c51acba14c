/*
 * Drives a running daemon through its dashboard connection to check how resources are classified
 * into a selbeto, read back, searched and updated, and how broadcasts from other users about them
 * are received. Each test builds a Setup, which starts its own daemon, signs in a new user,
 * classifies the URL into a new theme and selbeto, and is disposed when the test ends. Requests go
 * out with Dashboard.Send, and the reply is awaited by its message type with WaitFor, so each
 * check follows the reply to the step before it. Change, InitData, Broadcast and
 * WaitForEmptySendbox come from ThemesAndSelbetosTests through the static using.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Selbeto.Tests.ThemesAndSelbetosTests;

namespace Selbeto.Tests
{
    /// <summary>
    /// Shares one DaemonFixture with the other classes of the daemon collection; xUnit runs the
    /// tests of a collection one after another, so they do not compete for its folders and config.
    /// </summary>
    [Collection("daemon")]
    public class ResourcesTests
    {
        private const string Url = "https://example.org/";
        private readonly DaemonFixture _fixture;

        public ResourcesTests(DaemonFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// A signed-in daemon with a theme and a selbeto, and the URL resource classified into it.
        /// </summary>
        private sealed class Setup : IDisposable
        {
            public readonly RunningDaemon Daemon;
            /// <summary>
            /// JSON answers for the created theme and selbeto; tests read their localUrn for
            /// dashboard requests and their urn for broadcasts.
            /// </summary>
            public readonly JObject Theme, Selbeto;

            public Setup(DaemonFixture fixture)
            {
                Daemon = new RunningDaemon(fixture);
                // A new random address for each Setup, so no two tests sign in as the same user.
                Daemon.SignIn(Guid.NewGuid().ToString("N") + "@example.org");
                Theme = CreateTheme(Daemon, "One");
                Selbeto = CreateSelbeto(Daemon, Theme, "hello");
                // The URL is classified with type 1, and the add list of the answer must echo it
                // back before any test starts.
                var classified = Classify(new { accessor = Url, type = 1, associations = new[] { Association } });
                Assert.Equal(Url, (string)classified["add"].Single()["accessor"]);
            }

            /// <summary>
            /// Rebuilt on every read from the local urns; the broadcasts in the tests use the urn
            /// fields instead.
            /// </summary>
            public object Association => new { selbeto = Selbeto["localUrn"], inTheme = Theme["localUrn"] };

            /// <summary>
            /// Adds the given items and returns the local answer, once the server's reply has
            /// emptied the sendbox.
            /// </summary>
            public JObject Classify(params object[] add)
            {
                // Item1 is the classified answer whose body is returned; Item2 carries the
                // sendboxCount checked next.
                var answers = Change(Daemon, "classify", new { add }, "classified");
                Assert.Equal(0, (int)answers.Item2["sendboxCount"]);
                return (JObject)answers.Item1["body"];
            }

            public JObject Request(string accessor, int type)
            {
                Daemon.Dashboard.Send("requestResource", new { accessor, type });
                // Takes the body of the next message of type resource as the answer to this
                // request.
                return (JObject)Daemon.Dashboard.WaitFor("resource")["body"];
            }

            public JArray Find(object search)
            {
                Daemon.Dashboard.Send("findResources", search);
                return (JArray)Daemon.Dashboard.WaitFor("resourcesFound")["body"]["resources"];
            }

            public void Dispose() => Daemon.Dispose();
        }

        [Fact]
        public void Classify_UrlAndFileAreStoredWithTheirGlobalUrns()
        {
            using (var setup = new Setup(_fixture))
            {
                // The file is placed in the fixture's working folder; GetRelativePath splits it
                // into a key and a path, and the answer's storageUnits must hold that path under
                // that key.
                string file = Path.Combine(_fixture.WorkingFolder.Path, "notes.txt");
                File.WriteAllText(file, "notes");
                var added = setup.Classify(new { accessor = file, type = 3, associations = new[] { setup.Association } })["add"].Single();
                var split = new Common.Files.FileManagement(null, null, null).GetRelativePath(file);
                Assert.Equal(split.Item2, (string)added["storageUnits"][split.Item1]);

                // The URL and the file must both have a global urn and must show this user's own
                // association, reached by theme urn and then selbeto urn.
                foreach (var resource in new[] { setup.Request(Url, 1), setup.Request(file, 3) })
                {
                    Assert.NotEqual(Guid.Empty, (Guid)resource["globalUrn"]);
                    Assert.True((bool)resource["associationsByTheme"][(string)setup.Theme["localUrn"]][(string)setup.Selbeto["localUrn"]]["includesAnAssociationFromMe"]);
                }
            }
        }

        [Fact]
        public void Classify_RemoveTakesTheAssociationAway()
        {
            using (var setup = new Setup(_fixture))
            {
                // The removal names its author by this user's urn from the init data, next to the
                // local selbeto and theme urns.
                string me = (string)InitData(setup.Daemon)["me"]["urn"];
                var answers = Change(setup.Daemon, "classify", new
                {
                    remove = new[] { new { accessor = Url, type = 1, associations = new[] { new { selbeto = setup.Selbeto["localUrn"], byUser = me, inTheme = setup.Theme["localUrn"] } } } }
                }, "classified");
                Assert.Equal(0, (int)answers.Item2["sendboxCount"]);
                // With author filter 3 the search in the selbeto finds nothing once the
                // association is gone.
                Assert.Empty(setup.Find(new { authorFilter = 3, selbetos = new[] { setup.Selbeto["localUrn"] } }));
            }
        }

        [Fact]
        public void RequestResource_AnswersTheResourceAndRefusesAnEmptyAccessor()
        {
            using (var setup = new Setup(_fixture))
            {
                var resource = setup.Request(Url, 1);
                Assert.Equal(1, (int)resource["type"]);
                Assert.Equal(1, (int)resource["associationsByTheme"][(string)setup.Theme["localUrn"]][(string)setup.Selbeto["localUrn"]]["numberOfAssociationsInTotal"]);

                // An empty accessor must produce no resource message at all.
                setup.Daemon.Dashboard.Send("requestResource", new { accessor = "", type = 1 });
                setup.Daemon.Dashboard.AssertNoAnswer("resource");
            }
        }

        [Fact]
        public void FindResources_BySelbetosThemesAndEachAuthorFilter()
        {
            using (var setup = new Setup(_fixture))
            {
                // A resource classified into the same selbeto by someone else, from another device.
                Broadcast(_fixture, "resource:classify", new JObject
                {
                    ["situation"] = new JObject(),
                    ["add"] = new JArray(new JObject
                    {
                        ["accessor"] = "https://example.net/", ["type"] = 1, ["globalUrn"] = Guid.NewGuid(),
                        ["associations"] = new JArray(new JObject { ["selbeto"] = setup.Selbeto["urn"], ["inTheme"] = setup.Theme["urn"] })
                    })
                }, DateTime.UtcNow);
                // Waiting for classified makes sure the broadcast resource is stored before the
                // searches run.
                setup.Daemon.Dashboard.WaitFor("classified");

                var selbetos = new[] { setup.Selbeto["localUrn"] };
                Func<JArray, string[]> accessors = found => found.Select(r => (string)r["accessor"]).OrderBy(a => a).ToArray();
                // Filter 3 finds only the Url this user classified, and an empty inThemes list
                // does not narrow that; filters 2 and 1 also find the other user's resource.
                Assert.Equal(new[] { Url }, accessors(setup.Find(new { authorFilter = 3, selbetos })));
                Assert.Equal(new[] { Url }, accessors(setup.Find(new { authorFilter = 3, selbetos, inThemes = new string[0] })));
                Assert.Equal(new[] { "https://example.net/", Url }, accessors(setup.Find(new { authorFilter = 2, selbetos })));
                Assert.Equal(new[] { "https://example.net/", Url }, accessors(setup.Find(new { authorFilter = 1, selbetos })));
                // A null filter with only the theme finds both resources, while an empty selbetos
                // list finds nothing even with filter 1.
                Assert.Equal(new[] { "https://example.net/", Url }, accessors(setup.Find(new { authorFilter = (object)null, inThemes = new[] { setup.Theme["localUrn"] } })));
                Assert.Empty(setup.Find(new { authorFilter = 1, selbetos = new string[0] }));
            }
        }

        [Fact]
        public void UpdateResource_ChangesTheTitleAndGoesToTheServer()
        {
            using (var setup = new Setup(_fixture))
            {
                // The local answer comes first; WaitForEmptySendbox then waits until the update
                // has left the sendbox before the title is read back.
                setup.Daemon.Dashboard.Send("updateResource", new { accessor = Url, title = "Example", type = 1 });
                Assert.Equal("Example", (string)setup.Daemon.Dashboard.WaitFor("resourceUpdated")["body"]["title"]);
                WaitForEmptySendbox(setup.Daemon);
                Assert.Equal("Example", (string)setup.Request(Url, 1)["title"]);

                // A resource whose global urn is still to come: the update waits in the sendbox
                // behind the classification and goes out once that reply has arrived.
                setup.Daemon.Dashboard.Send("classify", new { add = new[] { new { accessor = "https://example.com/", type = 1, associations = new[] { setup.Association } } } });
                setup.Daemon.Dashboard.Send("updateResource", new { accessor = "https://example.com/", title = "Later", type = 1 });
                setup.Daemon.Dashboard.WaitFor("resourceUpdated");
                WaitForEmptySendbox(setup.Daemon);
                Assert.Equal("Later", (string)setup.Request("https://example.com/", 1)["title"]);
            }
        }

        [Fact]
        public void Broadcast_UpdateOfAFileElsewhereNamesItsAuthorAndKeepsTheRelativePath()
        {
            using (var setup = new Setup(_fixture))
            {
                // A file on a storage unit that this machine does not have, classified by someone else.
                Guid file = Guid.NewGuid();
                Broadcast(_fixture, "resource:classify", new JObject
                {
                    ["situation"] = new JObject(),
                    ["add"] = new JArray(new JObject
                    {
                        ["accessor"] = "notes.txt", ["type"] = 3, ["globalUrn"] = file, ["storageUnits"] = new JObject { ["ELSEWHERE"] = "notes.txt" },
                        ["associations"] = new JArray(new JObject { ["selbeto"] = setup.Selbeto["urn"], ["inTheme"] = setup.Theme["urn"] })
                    })
                }, DateTime.UtcNow);
                setup.Daemon.Dashboard.WaitFor("classified");

                var situation = new JObject();
                // The update names the resource only by its global urn; the answer must map it
                // back to the notes.txt accessor and carry the same byUser as the situation object
                // handed to Broadcast.
                Broadcast(_fixture, "resource:update", new JObject { ["situation"] = situation, ["globalUrn"] = file, ["title"] = "Notes", ["type"] = 3 }, DateTime.UtcNow);
                var updated = setup.Daemon.Dashboard.WaitFor("resourceUpdated")["body"];
                Assert.Equal("notes.txt", (string)updated["accessor"]);
                Assert.Equal((string)situation["byUser"], (string)updated["situation"]["byUser"]);
            }
        }
    }
}
