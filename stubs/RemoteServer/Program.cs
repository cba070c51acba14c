// Remote server stand-in (see Server.cs): listens on 127.0.0.1 at the port given as argument, or
// at config.xml's server port in the working folder, and sends each JSON message typed on its
// standard input to the connected daemons, as a broadcast from another device.
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace RemoteServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0
                ? int.Parse(args[0])
                : int.Parse(XDocument.Load("config.xml").Root.Elements("server").Elements("port").Single().Value);

            using (var server = new Server(port))
            {
                Console.WriteLine("Remote server stand-in listening on ws://127.0.0.1:" + port + "/");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    try
                    {
                        server.Broadcast(line);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("   not sent: " + e.Message);
                    }
                }
                // Standard input is closed: serve until the process is stopped.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
