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
        public static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static async Task<string> Receive(ClientWebSocket socket, int timeoutMs = 10000)
        {
            var buffer = new byte[1 << 20];
            var text = new StringBuilder();
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
            }
            return text.ToString();
        }

        public static Task Send(ClientWebSocket socket, string text) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);

        [Fact]
        public async Task LocalWebSocketCommunication_DeliversMessagesAndSendsBack()
        {
            using (var folder = new TempFolder())
            {
                int port = FreePort();
                var communication = new LocalWebSocketCommunication(port, new MultiLogger(new List<ILogger> { new FileLogger(folder.Path) }));
                var received = new TaskCompletionSource<string>();
                communication.IncomingMessageHandler = (message, endpoint) =>
                {
                    received.TrySetResult(message);
                    communication.Send("reply", "pong:" + message, ((WebSocketAdapter)endpoint).GetEmitterId());
                };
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
                    communication.Dispose();
                }
            }
        }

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
                Assert.Equal(new long[] { 1, 2 }, rows.ConvertAll(r => (long)r["id"]));
                Assert.Equal("b", rows[1]["name"]);
            }
        }
    }
}
