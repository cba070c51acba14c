/*
 * Tests for creating, updating and deleting themes and selbetos, and for messages broadcast from
 * the server as though from another device. Change sends one dashboard request and pairs the two
 * answers it yields: the local one, and the one that follows the server's reply, which alone holds
 * synchronizationCount. CreateTheme and CreateSelbeto build on Change. They return the local body
 * with the server's global urns copied in, because dashboard requests address entities by localUrn
 * while broadcasts use the global urn. Broadcast fills in the situation with a new user and the
 * caller's localDateTime, so a test can send changes older or newer than ones already applied.
 * Several tests wait for a later answer as proof that the daemon has handled every message before
 * it.
 */
using System;
using System.Linq;
using DaemonComponents.Communication.Remote;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selbeto.Tests
{
    /// <summary>
    /// Shares the "daemon" collection fixture, so these tests never overlap the sign-in tests.
    /// </summary>
    [Collection("daemon")]
    public class ThemesAndSelbetosTests
    {
        private readonly DaemonFixture _fixture;

        public ThemesAndSelbetosTests(DaemonFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// A unique address per call, so each test works on an empty user with no themes.
        /// </summary>
        private static string NewEmail() => Guid.NewGuid().ToString("N") + "@example.org";

        /// <summary>
        /// Sends a request and returns the daemon's two answers of the given type: the local one,
        /// then the one that follows the server's reply.
        /// </summary>
        public static Tuple<JObject, JObject> Change(RunningDaemon daemon, string request, object body, string answer)
        {
            daemon.Dashboard.Send(request, body);
            // Both answers must be of the requested type; another answer of that type arriving
            // between them would be paired wrongly.
            JObject first = daemon.Dashboard.WaitFor(answer), second = daemon.Dashboard.WaitFor(answer);
            // Either may arrive first; only the one after the server's reply carries synchronizationCount.
            return first[RemoteHub.KeySynchronizationCount] == null ? Tuple.Create(first, second) : Tuple.Create(second, first);
        }

        /// <summary>
        /// Returns the local answer's body, with the global urns from the server's reply added.
        /// </summary>
        public static JObject CreateTheme(RunningDaemon daemon, string name)
        {
            var created = Change(daemon, "createTheme", new { situation = new { }, name, colour = 16711680 }, "themeCreated");
            // The server's answer reports what is still pending; zero means the create left
            // nothing unsent.
            Assert.Equal(0, (int)created.Item2["sendboxCount"]);
            Assert.False(string.IsNullOrEmpty((string)created.Item2["body"]["urn"]));
            // The local body holds localUrn and nested space objects with their own localUrn,
            // which CreateSelbeto reads.
            var theme = (JObject)created.Item1["body"];
            foreach (var global in new[] { "urn", "publicSpaceUrn", "privateSpaceUrn" })
                theme[global] = created.Item2["body"][global];
            return theme;
        }

        /// <summary>
        /// A message from another device, played through the remote server stand-in.
        /// </summary>
        public static void Broadcast(DaemonFixture fixture, string type, JObject body, DateTime localDateTime)
        {
            // The body must already hold a situation object, which is filled in place.
            var situation = (JObject)body["situation"];
            situation["byUser"] = Guid.NewGuid();
            // The time is written as given followed by a literal Z, so callers pass UTC times.
            situation["localDateTime"] = localDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // Always now; only localDateTime varies between calls, and the refusal tests set it to
            // older or newer times.
            situation["globalDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            fixture.Server.Broadcast(new JObject { ["type"] = type, ["body"] = body }.ToString());
        }

        public static JObject CreateSelbeto(RunningDaemon daemon, JObject theme, string name)
        {
            // Places the selbeto in the theme's private space at x 10, y 20, addressed by local
            // urns.
            var created = Change(daemon, "createSelbeto", new
            {
                situation = new { inTheme = theme["localUrn"] },
                selbeto = new { names = new { en_US = name } },
                structure = new { hostContainer = theme["privateSpace"]["localUrn"], hostContainerLayoutType = "freespace", hostedEntityLayoutData = new { x = 10, y = 20 } }
            }, "selbetoCreated");
            Assert.Equal(0, (int)created.Item2["sendboxCount"]);
            var selbeto = (JObject)created.Item1["body"]["selbeto"];
            // Only the urn is taken from the server's answer; the rest is the local body.
            selbeto["urn"] = created.Item2["body"]["selbeto"]["urn"];
            return selbeto;
        }

        /// <summary>
        /// Waits until the server has answered everything in the sendbox.
        /// </summary>
        public static void WaitForEmptySendbox(RunningDaemon daemon)
        {
            // Up to 50 polls 200 ms apart, so about ten seconds of sleeping before the test fails.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                daemon.Dashboard.Send("requestActiveUser");
                // sendboxCount sits on the message itself, beside body, not inside it.
                if ((int)daemon.Dashboard.WaitFor("activeUser")["sendboxCount"] == 0) return;
                System.Threading.Thread.Sleep(200);
            }
            Assert.Fail("The sendbox was not emptied");
        }

        public static JObject InitData(RunningDaemon daemon)
        {
            daemon.Dashboard.Send("requestInitData");
            return (JObject)daemon.Dashboard.WaitFor("initData")["body"];
        }

        [Fact]
        public void Theme_CreateUpdateDelete()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                var theme = CreateTheme(daemon, "Work");
                var listed = InitData(daemon);
                Assert.Equal("Work", (string)listed["themes"].Single()["name"]);
                // The theme owns two freespace containers, matching the public and private spaces
                // that CreateTheme reads.
                Assert.Equal(2, listed["containers"].Count(c => (string)c["owner"] == (string)theme["localUrn"] && (string)c["themeSpaceLayoutType"] == "freespace"));

                // Updates address the theme by its localUrn inside the situation.
                var updated = Change(daemon, "updateTheme", new { situation = new { inTheme = theme["localUrn"] }, name = "Renamed", colour = 255 }, "themeUpdated");
                Assert.Equal("Renamed", (string)updated.Item1["body"]["name"]);
                // Both the local answer and the server-confirmed one carry the new name.
                Assert.Equal("Renamed", (string)updated.Item2["body"]["name"]);
                Assert.Equal(0, (int)updated.Item2["sendboxCount"]);
                Assert.Equal("Renamed", (string)InitData(daemon)["themes"].Single()["name"]);

                var deleted = Change(daemon, "deleteTheme", new { situation = new { inTheme = theme["localUrn"] } }, "themeDeleted");
                Assert.Equal(0, (int)deleted.Item2["sendboxCount"]);
                // After deletion the theme list is empty rather than missing.
                Assert.Empty(InitData(daemon)["themes"]);
            }
        }

        [Fact]
        public void Selbeto_CreateUpdateAndLayout()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                var theme = CreateTheme(daemon, "Work");
                var selbeto = CreateSelbeto(daemon, theme, "hello");

                var updated = Change(daemon, "updateSelbeto", new
                {
                    situation = new { inTheme = theme["localUrn"] }, localUrn = selbeto["localUrn"],
                    names = new { en_US = "renamed" }, visualProperties = new { }, confidential = false, icon = ""
                }, "selbetoUpdated");
                Assert.Equal(0, (int)updated.Item2["sendboxCount"]);

                // Moves the selbeto from x 10, y 20 to x 40, y 60 within the same private space.
                var layout = Change(daemon, "updateLayoutData", new
                {
                    situation = new { inTheme = theme["localUrn"] }, hostedEntity = selbeto["localUrn"], hostContainer = theme["privateSpace"]["localUrn"],
                    hostContainerLayoutType = "freespace", hostedEntityLayoutData = new { x = 40, y = 60 }
                }, "layoutDataUpdated");
                Assert.Equal(0, (int)layout.Item2["sendboxCount"]);

                var listed = InitData(daemon);
                Assert.Equal("renamed", (string)listed["selbetos"].Single()["names"]["en_US"]);
                var structure = listed["structures"].Single();
                Assert.Equal((string)selbeto["localUrn"], (string)structure["hostedEntity"]);
                // Layout data is stored under its layout type, so the freespace x reads 40 after
                // the move.
                Assert.Equal(40, (int)structure["layoutData"]["freespace"]["x"]);
            }
        }
    
        [Fact]
        public void Broadcast_SelbetoCreateFromAnotherDeviceIsAppliedAndForwarded()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                var theme = CreateTheme(daemon, "Work");
                Guid selbeto = Guid.NewGuid();
                // One that cannot be read (it has no selbeto) does not hold up the ones after it.
                Broadcast(_fixture, "selbeto:create", new JObject { ["situation"] = new JObject { ["inTheme"] = theme["urn"] } }, DateTime.UtcNow);
                Broadcast(_fixture, "selbeto:create", new JObject
                {
                    ["situation"] = new JObject { ["inTheme"] = theme["urn"] },
                    ["selbeto"] = new JObject { ["urn"] = selbeto, ["names"] = new JObject { ["en_US"] = "from elsewhere" } },
                    ["structure"] = new JObject { ["hostContainer"] = theme["privateSpaceUrn"], ["hostContainerLayoutType"] = "freespace", ["hostedEntityLayoutData"] = new JObject { ["x"] = 1, ["y"] = 2 } }
                }, DateTime.UtcNow);

                // Takes the first selbetoCreated, which must come from the second broadcast.
                Assert.Equal("from elsewhere", (string)daemon.Dashboard.WaitFor("selbetoCreated")["body"]["selbeto"]["names"]["en_US"]);
                // Single also shows that the unreadable message created nothing.
                Assert.Equal("from elsewhere", (string)InitData(daemon)["selbetos"].Single()["names"]["en_US"]);
            }
        }

        [Fact]
        public void Broadcast_OutdatedThemeUpdateIsRefused()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                var theme = CreateTheme(daemon, "Work");
                // Change has consumed both themeUpdated answers of this local update, so the next
                // one waited for comes from a broadcast.
                Change(daemon, "updateTheme", new { situation = new { inTheme = theme["localUrn"] }, name = "Local", colour = 255 }, "themeUpdated");
                // Dated an hour back, older than the local update, so the test expects no
                // themeUpdated for it.
                Broadcast(_fixture, "theme:update", new JObject
                {
                    ["situation"] = new JObject { ["inTheme"] = theme["urn"] }, ["name"] = "Outdated", ["colour"] = 255
                }, DateTime.UtcNow.AddHours(-1));
                Broadcast(_fixture, "theme:update", new JObject
                {
                    ["situation"] = new JObject { ["inTheme"] = theme["urn"] }, ["name"] = "Newer", ["colour"] = 255
                }, DateTime.UtcNow.AddMinutes(1));

                // The first themeUpdated after the local update must already be the newer
                // broadcast.
                Assert.Equal("Newer", (string)daemon.Dashboard.WaitFor("themeUpdated")["body"]["name"]);
                Assert.Equal("Newer", (string)InitData(daemon)["themes"].Single()["name"]);
            }
        }

        [Fact]
        public void Broadcast_LayoutOlderThanAnAppliedOneIsRefused()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                var theme = CreateTheme(daemon, "Work");
                var selbeto = CreateSelbeto(daemon, theme, "hello");
                // Uses global urns, as broadcasts do, with only x varying between calls.
                Func<int, JObject> layout = x => new JObject
                {
                    ["situation"] = new JObject { ["inTheme"] = theme["urn"] }, ["hostedEntity"] = selbeto["urn"], ["hostContainer"] = theme["privateSpaceUrn"],
                    ["hostContainerLayoutType"] = "freespace", ["hostedEntityLayoutData"] = new JObject { ["x"] = x, ["y"] = 0 }
                };
                // Dated two minutes ahead, so it is newer than the layout set at creation and is
                // applied.
                Broadcast(_fixture, "layoutData:update", layout(70), DateTime.UtcNow.AddMinutes(2));
                Assert.Equal(70, (int)daemon.Dashboard.WaitFor("layoutDataUpdated")["body"]["hostedEntityLayoutData"]["x"]);
                // Dated one minute ahead, older than the one applied, so it should leave x at 70.
                Broadcast(_fixture, "layoutData:update", layout(99), DateTime.UtcNow.AddMinutes(1));
                // A later message shows that the daemon has handled the one before it.
                Broadcast(_fixture, "theme:update", new JObject { ["situation"] = new JObject { ["inTheme"] = theme["urn"] }, ["name"] = "Newer", ["colour"] = 255 }, DateTime.UtcNow.AddMinutes(1));
                // Only the marker's answer is awaited, since the refused layout produces none to
                // wait for.
                daemon.Dashboard.WaitFor("themeUpdated");
                // The stored layout still shows 70, not 99.
                Assert.Equal(70, (int)InitData(daemon)["structures"].Single()["layoutData"]["freespace"]["x"]);
            }
        }

        [Fact]
        public void DeleteTheme_HandsASharedEntityToTheOtherTheme()
        {
            using (var daemon = new RunningDaemon(_fixture))
            {
                daemon.SignIn(NewEmail());
                JObject one = CreateTheme(daemon, "One"), two = CreateTheme(daemon, "Two");
                var selbeto = CreateSelbeto(daemon, one, "hello");
                // Puts the selbeto into theme Two's public space as well, at x 5, y 5.
                Change(daemon, "shareEntity", new
                {
                    situation = new { inTheme = one["localUrn"] }, entity = selbeto["localUrn"], shareeTheme = two["localUrn"], rights = 2,
                    structure = new { hostContainer = two["publicSpace"]["localUrn"], hostContainerLayoutType = "freespace", hostedEntityLayoutData = new { x = 5, y = 5 } }
                }, "entityShared");
                // The entity is used most in the theme being deleted.
                Change(daemon, "classify", new { add = new[] { new { accessor = "https://example.org/", type = 1, associations = new[] { new { selbeto = selbeto["localUrn"], inTheme = one["localUrn"] } } } } }, "classified");

                // Theme One owns the selbeto and is the one deleted.
                var deleted = Change(daemon, "deleteTheme", new { situation = new { inTheme = one["localUrn"] } }, "themeDeleted");
                Assert.Equal(0, (int)deleted.Item2["sendboxCount"]);
                // After the deletion the single selbeto's owner is theme Two's local urn.
                Assert.Equal((string)two["localUrn"], (string)InitData(daemon)["selbetos"].Single()["owner"]);
            }
        }
    }
}
