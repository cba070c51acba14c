// Stand-in for the remote synchronization server, which is outside this project: a WebSocket
// server on 127.0.0.1 speaking the daemon's wire protocol. It keeps accounts (a new email signs
// up), answers sign-ins, answers synchronizedData:get with a full snapshot of what it holds for the
// user or with the inbox of what came after lastMessageId, applies each change request to its store
// and answers it with the reply the daemon expects (new global urns for new local urns), and relays
// broadcasts to the connected daemons. Everything is kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RemoteServer
{
    public class Server : IDisposable
    {
        private readonly WebSocketServer _server;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly object _lock = new object();

        public Server(int port)
        {
            _server = new WebSocketServer(IPAddress.Loopback, port);
            _server.Log.Output = (data, path) => { };
            _server.AddWebSocketService("/", () => new Session(this));
            _server.Start();
        }

        public int Port => _server.Port;

        public void Dispose()
        {
            if (_server.IsListening) _server.Stop();
        }

        /// <summary>
        /// A message from another device: logged in every account's inbox under a new id and sent
        /// to the daemons signed in to that account.
        /// </summary>
        public void Broadcast(string text)
        {
            lock (_lock)
                foreach (var account in _accounts.Values)
                {
                    var envelope = Parse(text);
                    envelope["inboxMessageId"] = ++account.InboxSeq;
                    Send(account, envelope);
                }
        }

        internal void Open(Session session)
        {
            lock (_lock) _sessions.Add(session);
        }

        internal void Close(Session session)
        {
            lock (_lock) _sessions.Remove(session);
        }

        internal void Handle(Session session, string text)
        {
            lock (_lock)
            {
                var envelope = Parse(text);
                string type = (string)envelope["type"];
                var body = envelope["body"] as JObject;
                Console.WriteLine("<- " + type);
                switch (type)
                {
                    case "authentication:get":
                        Authenticate(session, body);
                        break;
                    case "synchronizedData:get":
                        if (session.Account != null) Synchronize(session, body);
                        break;
                    case "logout":
                        session.Account = null;
                        break;
                    default:
                        if (session.Account != null && body != null) Apply(session.Account, type, envelope, body);
                        break;
                }
            }
        }

        private static JObject Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        private static void SendTo(Session session, string type, JObject body)
        {
            session.SendText(new JObject { ["type"] = type, ["body"] = body }.ToString(Formatting.None));
            Console.WriteLine("-> " + type);
        }

        private void Send(Account account, JObject envelope)
        {
            account.Inbox.Add(envelope);
            foreach (var session in _sessions.Where(s => s.Account == account))
                session.SendText(envelope.ToString(Formatting.None));
            Console.WriteLine("-> " + envelope["type"] + " #" + envelope["inboxMessageId"]);
        }

        private void Authenticate(Session session, JObject body)
        {
            string email = (string)body["email"], password = (string)body["password"];
            Account account;
            if (!_accounts.TryGetValue(email, out account))
                _accounts[email] = account = new Account { Email = email, Password = password, Urn = Guid.NewGuid(), CreatedAt = Now() };
            else if (account.Password != password)
            {
                SendTo(session, "authentication:failed", new JObject { ["email"] = email, ["code"] = 105 });
                return;
            }

            var parameters = new JObject { ["lang"] = "en_US" };
            foreach (var parameter in (body["parameters"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                if (parameter.Value.Type != JTokenType.Null) parameters[parameter.Name] = parameter.Value.ToString();

            session.Account = account;
            SendTo(session, "authentication", new JObject
            {
                ["email"] = email, ["password"] = password, ["parameters"] = parameters,
                ["urn"] = account.Urn, ["accessToken"] = Guid.NewGuid().ToString("N")
            });
        }

        private void Synchronize(Session session, JObject body)
        {
            var account = session.Account;
            if (body?["lastMessageId"] != null)
            {
                long last = (long)body["lastMessageId"];
                SendTo(session, "inbox", new JObject
                {
                    ["inbox"] = new JArray(account.Inbox.Where(e => (long)e["inboxMessageId"] > last)
                        .Select(e => new JObject { ["messageType"] = e["type"], ["message"] = e }))
                });
                return;
            }

            SendTo(session, "fullServerSnapshot", new JObject
            {
                ["me"] = new JObject { ["urn"] = account.Urn, ["email"] = account.Email, ["name"] = account.Email.Split('@')[0], ["createdAt"] = account.CreatedAt, ["icon"] = "" },
                ["users"] = new JArray(),
                ["themes"] = new JArray(account.Themes.Values),
                ["participants"] = new JArray(),
                ["intendants"] = new JArray(account.Intendants),
                ["containers"] = new JArray(account.Containers.Values),
                ["selbetos"] = new JArray(account.Selbetos.Values),
                ["rights"] = new JArray(account.Rights.Values),
                ["structures"] = new JArray(account.Structures.Values),
                ["resources"] = new JArray(account.Resources.Values),
                ["lastMessageId"] = account.InboxSeq
            });
        }

        /// <summary>
        /// Applies one change request and answers it; a request sent again gets the same answer.
        /// </summary>
        private void Apply(Account account, string type, JObject envelope, JObject body)
        {
            string key = envelope["sendboxMessageId"] + "|" + type;
            JObject reply;
            if (account.Answered.TryGetValue(key, out reply))
            {
                foreach (var session in _sessions.Where(s => s.Account == account))
                    session.SendText(reply.ToString(Formatting.None));
                return;
            }

            var situation = body["situation"] as JObject ?? new JObject();
            var replySituation = new JObject { ["byUser"] = situation["byUser"] ?? account.Urn.ToString(), ["globalDateTime"] = Now() };
            if (!string.IsNullOrEmpty((string)situation["inTheme"])) replySituation["inTheme"] = situation["inTheme"];

            string replyType;
            var replyBody = new ChangeRequest(account, body, replySituation).Apply(type, out replyType);
            if (replyBody == null)
            {
                Console.WriteLine("   (not handled: " + type + ")");
                return;
            }

            reply = new JObject
            {
                ["type"] = replyType, ["sendboxMessageId"] = envelope["sendboxMessageId"], ["inboxMessageId"] = ++account.InboxSeq,
                ["synchronizationCode"] = 7, ["id"] = envelope["id"], ["addressee"] = account.Urn, ["body"] = replyBody
            };
            account.Answered[key] = reply;
            Send(account, reply);
        }
    }

    /// <summary>
    /// One account's data, in the shapes of the full snapshot.
    /// </summary>
    public class Account
    {
        public string Email, Password, CreatedAt;
        public Guid Urn;
        public long InboxSeq;
        public readonly List<JObject> Inbox = new List<JObject>();
        public readonly Dictionary<string, JObject> Answered = new Dictionary<string, JObject>();
        /// <summary>The daemon's local urns of new objects, mapped to their global urns.</summary>
        public readonly Dictionary<string, string> Globals = new Dictionary<string, string>();
        public readonly Dictionary<string, JObject> Themes = new Dictionary<string, JObject>();
        public readonly Dictionary<string, JObject> Containers = new Dictionary<string, JObject>();
        public readonly Dictionary<string, JObject> Selbetos = new Dictionary<string, JObject>();
        public readonly Dictionary<string, JObject> Structures = new Dictionary<string, JObject>();
        public readonly Dictionary<string, JObject> Rights = new Dictionary<string, JObject>();
        public readonly Dictionary<string, JObject> Resources = new Dictionary<string, JObject>();
        public readonly List<JObject> Intendants = new List<JObject>();

        public string Global(JToken localUrn)
        {
            string local = (string)localUrn;
            string global;
            if (!Globals.TryGetValue(local, out global)) Globals[local] = global = Guid.NewGuid().ToString();
            return global;
        }
    }

    public class Session : WebSocketBehavior
    {
        private readonly Server _server;

        public Session(Server server)
        {
            _server = server;
        }

        public Account Account { get; set; }

        public void SendText(string text)
        {
            if (State == WebSocketState.Open) Send(text);
        }

        protected override void OnOpen() => _server.Open(this);

        protected override void OnClose(CloseEventArgs e) => _server.Close(this);

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                _server.Handle(this, e.Data);
            }
            catch (Exception exception)
            {
                Console.WriteLine("   error: " + exception.Message);
            }
        }
    }
}
