/*
 * Runs entity gestures end to end against a running daemon and the fixture's remote server:
 * publishing, sharing, linking, deleting, and changing a publishing strategy or share rights. Each
 * test's Setup starts a daemon, signs in with a fresh email, creates themes One and Two and a
 * selbeto in One. It then sends requests through Change, which also expects the server's reply to
 * empty the sendbox, and reads the outcome back from initData. The "daemon" collection makes these
 * tests share one DaemonFixture and keeps them from running in parallel. One test checks that
 * refused requests get no answer and change nothing, and the last one feeds broadcasts from the
 * server side.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Selbeto.Tests.ThemesAndSelbetosTests;

namespace Selbeto.Tests
{
    [Collection("daemon")]
    public class EntitiesTests
    {
        /// <summary>
        /// Injected by xUnit through the constructor, one instance for the whole collection.
        /// </summary>
        private readonly DaemonFixture _fixture;

        public EntitiesTests(DaemonFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// A signed-in daemon with two themes and a selbeto in the first theme's private space.
        /// </summary>
        private sealed class Setup : IDisposable
        {
            public readonly RunningDaemon Daemon;
            /// <summary>
            /// One and Two are theme objects as CreateTheme returns them. Selbeto is the selbeto
            /// created in One.
            /// </summary>
            public readonly JObject One, Two, Selbeto;

            public Setup(DaemonFixture fixture)
            {
                Daemon = new RunningDaemon(fixture);
                // A new random email gives each test its own user, so checks such as Single() on
                // selbetos only see what this test made.
                Daemon.SignIn(Guid.NewGuid().ToString("N") + "@example.org");
                One = CreateTheme(Daemon, "One");
                Two = CreateTheme(Daemon, "Two");
                Selbeto = CreateSelbeto(Daemon, One, "hello");
            }

            /// <summary>
            /// Requests name the selbeto by its localUrn.
            /// </summary>
            public JToken Entity => Selbeto["localUrn"];
            public object Situation(JObject theme) => new { inTheme = theme["localUrn"] };
            /// <summary>
            /// Picks the space by member name. For example, Space(One, "public") reads
            /// One["publicSpace"]["localUrn"].
            /// </summary>
            public static JToken Space(JObject theme, string visibility) => theme[visibility + "Space"]["localUrn"];
            /// <summary>
            /// A structure that places the entity in the chosen space with a freespace layout at x
            /// 5, y 5.
            /// </summary>
            public static object Layout(JObject theme, string visibility) => new { hostContainer = Space(theme, visibility), hostContainerLayoutType = "freespace", hostedEntityLayoutData = new { x = 5, y = 5 } };

            /// <summary>
            /// Sends the request and checks that the server's reply emptied the sendbox.
            /// </summary>
            public JObject Change(string request, object body, string answer)
            {
                // Item1 is the answer message, whose body is returned. Item2 carries sendboxCount,
                // which must be 0 once the server has replied.
                var answers = ThemesAndSelbetosTests.Change(Daemon, request, body, answer);
                Assert.Equal(0, (int)answers.Item2["sendboxCount"]);
                return (JObject)answers.Item1["body"];
            }

            public JObject InitData() => ThemesAndSelbetosTests.InitData(Daemon);

            /// <summary>
            /// Returns the one structure placing Entity in the given container, or null when there
            /// is none. SingleOrDefault throws if two match, so a duplicate placement fails the
            /// test.
            /// </summary>
            public JToken Structure(JObject initData, JToken container) =>
                initData["structures"].SingleOrDefault(s => (string)s["hostContainer"] == (string)container && (string)s["hostedEntity"] == (string)Entity);

            public void Dispose() => Daemon.Dispose();
        }

        [Fact]
        public void Publish_PlacesTheEntityAndSetsItsStrategy()
        {
            using (var setup = new Setup(_fixture))
            {
                setup.Change("publishEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, publishingStrategy = 3, structure = Setup.Layout(setup.One, "public") }, "entityPublished");
                var initData = setup.InitData();
                Assert.Equal("PUBLISH", (string)setup.Structure(initData, Setup.Space(setup.One, "public"))["gesture"]);
                Assert.Equal(3, (int)initData["selbetos"].Single()["publishingStrategy"]);

                // The owner publishing as PUBLIC sets that strategy too.
                setup.Change("publishEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, publishingStrategy = 2, structure = Setup.Layout(setup.One, "public") }, "entityPublished");
                Assert.Equal(2, (int)setup.InitData()["selbetos"].Single()["publishingStrategy"]);
            }
        }

        [Fact]
        public void UpdatePublishingStrategy_ToPrivateLeavesThePublicSpace()
        {
            using (var setup = new Setup(_fixture))
            {
                setup.Change("publishEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, publishingStrategy = 3, structure = Setup.Layout(setup.One, "public") }, "entityPublished");
                setup.Change("updateEntityPublishingStrategy", new { situation = setup.Situation(setup.One), entity = setup.Entity, publishingStrategy = 1, structure = new { hostContainer = Setup.Space(setup.One, "public") } }, "entityPublishingStrategyUpdated");
                var initData = setup.InitData();
                Assert.Equal(1, (int)initData["selbetos"].Single()["publishingStrategy"]);
                Assert.Null(setup.Structure(initData, Setup.Space(setup.One, "public")));
            }
        }

        [Fact]
        public void Share_GivesRightsAndTransferMovesTheOwner()
        {
            using (var setup = new Setup(_fixture))
            {
                setup.Change("shareEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, shareeTheme = setup.Two["localUrn"], rights = 2, structure = Setup.Layout(setup.Two, "public") }, "entityShared");
                var initData = setup.InitData();
                // Single with a predicate requires exactly one rights row for Two.
                Assert.Equal(2, (int)initData["rights"].Single(r => (string)r["theme"] == (string)setup.Two["localUrn"])["type"]);
                Assert.Equal("SHARE", (string)setup.Structure(initData, Setup.Space(setup.Two, "public"))["gesture"]);

                setup.Change("shareEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, shareeTheme = setup.Two["localUrn"], rights = 4, structure = Setup.Layout(setup.Two, "private") }, "entityShared");
                Assert.Equal((string)setup.Two["localUrn"], (string)setup.InitData()["selbetos"].Single()["owner"]);
            }
        }

        [Fact]
        public void UpdateShareRights_RaisesTheRights()
        {
            using (var setup = new Setup(_fixture))
            {
                setup.Change("shareEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, shareeTheme = setup.Two["localUrn"], rights = 2, structure = Setup.Layout(setup.Two, "public") }, "entityShared");
                setup.Change("updateEntityShareRights", new { situation = setup.Situation(setup.One), entity = setup.Entity, shareeTheme = setup.Two["localUrn"], rights = 3, structure = new { hostContainer = Setup.Space(setup.Two, "public") } }, "entityShareRightsUpdated");
                Assert.Equal(3, (int)setup.InitData()["rights"].Single(r => (string)r["theme"] == (string)setup.Two["localUrn"])["type"]);
            }
        }

        [Fact]
        public void Link_PlacesTheEntityInAnotherContainer()
        {
            using (var setup = new Setup(_fixture))
            {
                setup.Change("linkEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, structure = Setup.Layout(setup.One, "public") }, "entityLinked");
                Assert.Equal("LINK", (string)setup.Structure(setup.InitData(), Setup.Space(setup.One, "public"))["gesture"]);
            }
        }

        [Fact]
        public void Delete_ByTheOwnerFromItsPrivateSpaceRemovesTheEntity()
        {
            using (var setup = new Setup(_fixture))
            {
                setup.Change("deleteEntity", new { situation = setup.Situation(setup.One), entityType = 1, entity = setup.Entity, hostContainer = Setup.Space(setup.One, "private") }, "entityDeleted");
                var initData = setup.InitData();
                Assert.Empty(initData["selbetos"]);
                Assert.Empty(initData["structures"]);
            }
        }

        [Fact]
        public void Refusals_GiveNoAnswerAndNoChange()
        {
            using (var setup = new Setup(_fixture))
            {
                var dashboard = setup.Daemon.Dashboard;
                // Rights start at 3, so the later update to 2 is not a raise.
                setup.Change("shareEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, shareeTheme = setup.Two["localUrn"], rights = 3, structure = Setup.Layout(setup.Two, "public") }, "entityShared");
                var before = setup.InitData();

                // Rights not greater than the current ones.
                dashboard.Send("updateEntityShareRights", new { situation = setup.Situation(setup.One), entity = setup.Entity, shareeTheme = setup.Two["localUrn"], rights = 2, structure = new { hostContainer = Setup.Space(setup.Two, "public") } });
                dashboard.AssertNoAnswer("entityShareRightsUpdated");
                // Linking into a container that already holds the entity.
                dashboard.Send("linkEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, structure = Setup.Layout(setup.One, "private") });
                dashboard.AssertNoAnswer("entityLinked");
                // The owner deleting from a container other than its private space.
                dashboard.Send("deleteEntity", new { situation = setup.Situation(setup.One), entityType = 1, entity = setup.Entity, hostContainer = Setup.Space(setup.Two, "public") });
                dashboard.AssertNoAnswer("entityDeleted");
                // Publishing with the private strategy.
                dashboard.Send("publishEntity", new { situation = setup.Situation(setup.One), entity = setup.Entity, publishingStrategy = 1, structure = Setup.Layout(setup.One, "public") });
                dashboard.AssertNoAnswer("entityPublished");

                var after = setup.InitData();
                // Compares the JSON text of each part taken before and after the refused requests.
                foreach (var part in new[] { "selbetos", "structures", "rights" })
                    Assert.Equal(before[part].ToString(), after[part].ToString());
            }
        }

        [Fact]
        public void Broadcast_PublishFromAnotherDeviceIsAppliedAndForwarded()
        {
            using (var setup = new Setup(_fixture))
            {
                // A new urn that the daemon does not hold yet.
                Guid selbeto = Guid.NewGuid();
                Broadcast(_fixture, "entity:publish", new JObject
                {
                    ["situation"] = new JObject { ["inTheme"] = setup.One["urn"] }, ["entityType"] = 1,
                    ["entity"] = new JObject
                    {
                        ["urn"] = selbeto, ["globalCreatedAt"] = "2024-01-01T10:00:00Z", ["globalUpdatedAt"] = null, ["owner"] = setup.One["urn"],
                        ["publishingStrategy"] = 3, ["publishingStrategyGlobalUpdatedAt"] = null, ["confidential"] = false, ["names"] = new JObject { ["en_US"] = "remote" }
                    },
                    ["publishingStrategy"] = 3,
                    ["structure"] = new JObject { ["hostContainer"] = setup.One["publicSpaceUrn"], ["hostContainerLayoutType"] = "freespace", ["hostedEntityLayoutData"] = new JObject { ["x"] = 0, ["y"] = 0 } }
                }, DateTime.UtcNow);

                Assert.Equal(selbeto.ToString(), (string)setup.Daemon.Dashboard.WaitFor("entityPublished")["body"]["entity"]["urn"]);
                Assert.Contains(setup.InitData()["selbetos"], s => (string)s["names"]["en_US"] == "remote");

                // A link of a tag not held here names its owner theme by the local urn.
                Broadcast(_fixture, "entity:link", new JObject
                {
                    ["situation"] = new JObject { ["inTheme"] = setup.One["urn"] }, ["entityType"] = 1,
                    ["entity"] = new JObject
                    {
                        ["urn"] = Guid.NewGuid(), ["globalCreatedAt"] = "2024-01-01T10:00:00Z", ["globalUpdatedAt"] = null, ["owner"] = setup.One["urn"],
                        ["publishingStrategy"] = 3, ["publishingStrategyGlobalUpdatedAt"] = null, ["confidential"] = false, ["names"] = new JObject { ["en_US"] = "linked" }
                    },
                    ["structure"] = new JObject { ["hostContainer"] = setup.One["publicSpaceUrn"], ["hostContainerLayoutType"] = "freespace", ["hostedEntityLayoutData"] = new JObject { ["x"] = 0, ["y"] = 0 } }
                }, DateTime.UtcNow);
                // The broadcast gave the owner as One["urn"], and the forwarded entity must carry
                // One["localUrn"] instead.
                Assert.Equal((string)setup.One["localUrn"], (string)setup.Daemon.Dashboard.WaitFor("entityLinked")["body"]["entity"]["owner"]);
            }
        }
    }
}
