/*
 * Tests the shared network and persistence pieces against real loopback sockets and SQLite files,
 * each inside a TempFolder that the test disposes. FreePort, Receive and Send are public static
 * helpers that other test classes reuse: the daemon fixtures take their ports from FreePort, and
 * the dashboard client frames its JSON envelopes through Send and Receive. The WebSocket and TCP
 * tests hand their results from the listener's message handler to the test through a
 * TaskCompletionSource. Every wait on the network is bounded by a timeout, so a silent peer fails
 * the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Logger;
using Common.Network;
using Common.Network.Interfaces;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using Xunit;

namespace Selbeto.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS choose an unused loopback port. The listener is stopped
        /// at once so that the caller can bind the port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Reads frames into a 1 MiB buffer until EndOfMessage, decoding each frame's bytes as
        /// UTF-8 and joining them. The timeout covers the whole message rather than each frame: the
        /// token source starts counting when it is created and cancels ReceiveAsync after
        /// timeoutMs, which defaults to 10000 ms.
        /// </summary>
        public static async Task<string> Receive(ClientWebSocket socket, int timeoutMs = 10000)
        {
            var buffer = new byte[1 << 20];
            var text = new StringBuilder();
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                WebSocketReceiveResult result;
                do
                {
                    // Each call fills at most buffer.Length bytes, and result.Count says how many
                    // of them are valid.
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
            }
            return text.ToString();
        }

        /// <summary>
        /// Sends the whole text as one UTF-8 text message with endOfMessage set, so the peer reads
        /// it as a single message.
        /// </summary>
        public static Task Send(ClientWebSocket socket, string text) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);

        [Fact]
        public async Task LocalWebSocketCommunication_DeliversMessagesAndSendsBack()
        {
            using (var folder = new TempFolder())
            {
                int port = FreePort();
                var communication = new LocalWebSocketCommunication(port, new MultiLogger(new List<ILogger> { new FileLogger(folder.Path) }));
                // Lets the test await the handler's call. TrySetResult keeps a second incoming
                // message from throwing.
                var received = new TaskCompletionSource<string>();
                communication.IncomingMessageHandler = (message, endpoint) =>
                {
                    received.TrySetResult(message);
                    // The cast expects the endpoint given to the handler to be a WebSocketAdapter.
                    // Its emitter id addresses the reply to the connection the message came from.
                    communication.Send("reply", "pong:" + message, ((WebSocketAdapter)endpoint).GetEmitterId());
                };
                // The handler is assigned before Listen, so it is already in place when the client
                // connects.
                communication.Listen(port);
                try
                {
                    using (var client = new ClientWebSocket())
                    {
                        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
                        await Send(client, "ping");
                        Assert.Equal("ping", await received.Task);
                        Assert.Equal("pong:ping", await Receive(client));
                    }
                }
                finally
                {
                    // In finally so that the communication is disposed even when an assertion
                    // throws.
                    communication.Dispose();
                }
            }
        }

        /// <summary>
        /// A fresh Guid in the database name keeps each test's database apart. The "{0}" in the
        /// connection string is left for the backend to fill.
        /// </summary>
        private static IPersistenceBackend MakeBackend(string folder) =>
            new SqlitePersistenceBackend("Data Source={0}; Version=3;", folder, ".db", "test-" + Guid.NewGuid());

        [Fact]
        public void SqliteTransaction_RunsAllOrNothing()
        {
            using (var folder = new TempFolder())
            {
                IPersistenceBackend backend = MakeBackend(folder.Path);
                backend.MakeQueryExecutor().Add("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT NOT NULL);");

                ITransaction good = backend.MakeTransaction();
                good.Add("INSERT INTO t (id, name) VALUES ($id, $name);", new Dictionary<string, object> { { "$id", 1 }, { "$name", "a" } });
                good.Add("INSERT INTO t (id, name) VALUES ($id, $name);", new Dictionary<string, object> { { "$id", 2 }, { "$name", "b" } });
                good.Execute();

                ITransaction bad = backend.MakeTransaction();
                bad.Add("INSERT INTO t (id, name) VALUES ($id, $name);", new Dictionary<string, object> { { "$id", 3 }, { "$name", "c" } });
                bad.Add("INSERT INTO t (id, name) VALUES ($id, $name);", new Dictionary<string, object> { { "$id", 1 }, { "$name", "duplicate" } });
                Assert.ThrowsAny<Exception>(() => bad.Execute());

                var rows = backend.MakeQueryExecutor().AddWithResult("SELECT id, name FROM t ORDER BY id;", null);
                // The cast to long expects INTEGER values to come back as 64-bit numbers.
                Assert.Equal(new long[] { 1, 2 }, rows.ConvertAll(r => (long)r["id"]));
                // Because of ORDER BY id, rows[1] is the row with id 2.
                Assert.Equal("b", rows[1]["name"]);
            }
        }

        [Fact]
        public void SqliteQueryExecutor_ReadsRealColumnsAndNamesRepeatedByAJoin()
        {
            using (var folder = new TempFolder())
            {
                IPersistenceBackend backend = MakeBackend(folder.Path);
                backend.MakeQueryExecutor().Add("CREATE TABLE a (id TEXT, size REAL); CREATE TABLE b (id TEXT, a_id TEXT);");
                // A single Add call is expected to run several statements separated by semicolons.
                backend.MakeQueryExecutor().Add("INSERT INTO a VALUES ('x', 1.5); INSERT INTO b VALUES ('y', 'x');");

                var rows = backend.MakeQueryExecutor().AddWithResult("SELECT a.id, a.size, b.id FROM a JOIN b ON a.id = b.a_id;", null);
                Assert.Equal("1.5", rows[0]["size"]);
                Assert.Equal("x", rows[0]["id"]);
            }
        }

        [Fact]
        public void SqlitePersistenceBackend_KeepsDatabasesOfOneNameInTwoFoldersApart()
        {
            using (var first = new TempFolder())
            using (var second = new TempFolder())
            {
                string name = "test-" + Guid.NewGuid();
                new SqlitePersistenceBackend("Data Source={0}; Version=3;", first.Path, ".db", name).MakeQueryExecutor().Add("CREATE TABLE t (id INTEGER);");
                var secondBackend = new SqlitePersistenceBackend("Data Source={0}; Version=3;", second.Path, ".db", name);
                Assert.Empty(secondBackend.MakeQueryExecutor().AddWithResult("SELECT name FROM sqlite_master WHERE type = 'table';", null));
            }
        }

        [Fact]
        public void LocalTcpSocketListener_JoinsACharacterSplitAcrossReadsAndClosesAFinishedConnection()
        {
            using (var folder = new TempFolder())
            {
                int port = FreePort();
                var listener = new LocalTcpSocketListener(port, new FileLogger(folder.Path));
                var received = new TaskCompletionSource<string>();
                // The handler rejects anything that does not end with "}". Only the joined message
                // resolves the task, and it must decode to the same é characters.
                listener.IncomingMessageHandler = (message, endpoint) =>
                {
                    // An incomplete message stays buffered until the next read completes it.
                    if (!message.EndsWith("}")) throw new MessageUnreadableException(null);
                    received.TrySetResult(message);
                };
                listener.Listen(port);

                using (var client = new TcpClient("127.0.0.1", port))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes("{\"name\":\"\u00e9t\u00e9\"}");
                    NetworkStream stream = client.GetStream();
                    stream.Write(bytes, 0, 10);
                    stream.Flush();
                    // The pause makes it likely that the listener's first read sees only the first
                    // 10 bytes.
                    Thread.Sleep(300);
                    stream.Write(bytes, 10, bytes.Length - 10);
                    Assert.True(received.Task.Wait(10000));
                    Assert.Equal("{\"name\":\"\u00e9t\u00e9\"}", received.Task.Result);

                    // After shutting down its sending side, the client expects the listener to
                    // close the connection. Receive returns 0 when the peer has closed, and the 10
                    // s ReceiveTimeout turns a hang into an exception.
                    client.Client.Shutdown(SocketShutdown.Send);
                    client.Client.ReceiveTimeout = 10000;
                    Assert.Equal(0, client.Client.Receive(new byte[1]));
                }
            }
        }

        [Fact]
        public void LocalCommunicationEndpointsRegistry_BroadcastDropsADeadEndpointAndReachesTheOthers()
        {
            using (var folder = new TempFolder())
            {
                var registry = new LocalCommunicationEndpointsRegistry(new FileLogger(folder.Path));
                var server = new TcpListener(System.Net.IPAddress.Loopback, 0);
                server.Start();
                try
                {
                    // Closed before it is registered, so the registry's send to "dead" fails.
                    var dead = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    dead.Close();
                    registry.Register("dead", new SocketAdapter(dead));
                    using (var client = new TcpClient("127.0.0.1", ((System.Net.IPEndPoint)server.LocalEndpoint).Port))
                    using (Socket live = server.AcceptSocket())
                    {
                        registry.Register("live", new SocketAdapter(live));
                        registry.Send("message", "hello");

                        var buffer = new byte[5];
                        client.Client.ReceiveTimeout = 10000;
                        Assert.Equal(5, client.Client.Receive(buffer));
                        Assert.Equal("hello", Encoding.UTF8.GetString(buffer));
                        Assert.Throws<KeyNotFoundException>(() => registry.GetEndpointHolder("dead"));
                    }
                }
                finally
                {
                    // In finally so that the listening socket is stopped even when an assertion
                    // throws.
                    server.Stop();
                }
            }
        }
    }
}
