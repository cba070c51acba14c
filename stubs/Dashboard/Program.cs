// Stand-in for the dashboard application, which is another program: connects to the daemon's local
// WebSocket (ws://127.0.0.1:<daemon port>, the port given as argument or read from config.xml in the
// working folder), sends each line typed on standard input as one message, and prints each message
// it receives on its own line.
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Dashboard
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0
                ? int.Parse(args[0])
                : int.Parse(XDocument.Load("config.xml").Root.Elements("daemon").Elements("port").Single().Value);

            using (var socket = new ClientWebSocket())
            {
                try
                {
                    socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Cannot connect to the daemon on port " + port + ": " + e.GetBaseException().Message);
                    return 1;
                }
                Console.Error.WriteLine("Connected to ws://127.0.0.1:" + port + "/");

                Task receiving = Task.Run(async () =>
                {
                    var buffer = new byte[65536];
                    while (socket.State == WebSocketState.Open)
                    {
                        var message = new MemoryStream();
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        Console.WriteLine(Encoding.UTF8.GetString(message.ToArray()));
                    }
                });

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(line)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }

                // Standard input is closed: keep printing until the daemon closes the connection.
                try { receiving.Wait(); } catch (AggregateException) { }
            }
            return 0;
        }
    }
}
