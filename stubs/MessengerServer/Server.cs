// Stand-in for the messenger web service and its sign-in service, which can't be had here. It
// answers the requests that YMsgClient makes, in the forms that YMsgClient and JSonProcessor parse,
// over plain HTTP on 127.0.0.1, and keeps real state: accounts (from a text file), tokens, signed-on
// sessions with their numbered notices, offline messages and relayed files.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MessengerServer
{
    public class Account
    {
        public string Id;
        public string Password;
        public string[] Buddies;
        public bool AsksCaptcha;
    }

    /// <summary>A signed-on user and the notices waiting for it; a notice's sequence is its index.</summary>
    public class Session
    {
        public string Id;
        public string User;
        public int PresenceState;
        public string PresenceMessage;
        public List<JsonObject> Notices = new List<JsonObject>();
    }

    public class Server : IDisposable
    {
        /// <summary>The host that a new session is told to use; LocalHosts points it here too.</summary>
        public const string SessionHost = "rcore1.messenger.yahooapis.com";

        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, string> requestTokens = new Dictionary<string, string>();
        readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        readonly Dictionary<string, Session> online = new Dictionary<string, Session>();
        readonly Dictionary<string, List<JsonNode>> offline = new Dictionary<string, List<JsonNode>>();
        readonly Dictionary<string, string> captchas = new Dictionary<string, string>();
        readonly Dictionary<string, byte[]> relayed = new Dictionary<string, byte[]>();
        readonly HttpListener listener = new HttpListener();
        readonly Random random = new Random();

        public int Port { get; private set; }

        /// <summary>Each line of the accounts file: id password buddy,buddy yes|no (asks for a captcha).</summary>
        public Server(string accountsFile, int port)
        {
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 4 && !f[0].StartsWith("#"))
                    accounts[f[0]] = new Account { Id = f[0], Password = f[1], Buddies = f[2].Split(','), AsksCaptcha = f[3] == "yes" };
            }
            if (port == 0)
            {
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            MemoryStream body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            int status = 200;
            string text;
            lock (this)
            {
                try
                {
                    text = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.QueryString, body.ToArray(), context.Response.Headers, ref status);
                }
                catch (Exception ex)
                {
                    // A body or query that can't be read, such as a message that isn't JSON.
                    status = 400;
                    text = "Error=" + ex.Message;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Answer(string method, string path, NameValueCollection query, byte[] body, WebHeaderCollection headers, ref int status)
        {
            string user;
            if (path == "/WSLogin/V1/get_auth_token")
                return Login(query, ref status);
            // This stub answers the captcha address with the word itself as plain text, where a
            // real captcha address serves an image for a person to read.
            if (path == "/captcha" && captchas.TryGetValue(query["data"] ?? "", out string word))
                return word;
            if (path == "/oauth/v2/get_token" && requestTokens.TryGetValue(query["oauth_token"] ?? "", out user))
            {
                string token = NewToken();
                accessTokens[token] = user;
                return "oauth_token=" + token + "&oauth_token_secret=" + NewToken() + "&oauth_expires_in=3600&oauth_session_handle=" + NewToken() + "&oauth_authorization_expires_in=86400";
            }

            // Everything else carries an access token, and a session id where it names one.
            Session session = online.Values.FirstOrDefault(s => s.Id == query["sid"]);
            if (!accessTokens.TryGetValue(query["oauth_token"] ?? "", out user) || (query["sid"] != null && session == null))
            {
                status = 401;
                return "Error=401";
            }
            string[] parts = path.Split('/');
            if (path == "/v1/session" && method == "GET")
                return new JsonObject { ["loggedIn"] = 1, ["crumb"] = NewToken() }.ToJsonString();
            if (path == "/v1/session" && method == "POST")
            {
                JsonNode presence = JsonNode.Parse(body);
                int state = (int)presence["presenceState"];
                string message = (string)presence["presenceMessage"];
                if (online.TryGetValue(user, out session))
                    SetPresence(session, state, message);
                else
                    session = SignOn(user, state, message);
                return new JsonObject { ["sessionId"] = session.Id, ["primaryLoginId"] = user, ["server"] = SessionHost, ["notifyServer"] = SessionHost }.ToJsonString();
            }
            if (session == null)
            {
                status = 404;
                return "";
            }
            if (path == "/v1/session" && method == "DELETE")
                SignOff(session);
            else if (path == "/v1/contacts")
                return Contacts(session).ToJsonString();
            else if (path == "/v1/notifications")
                return Notifications(session, int.Parse(query["seq"]), int.Parse(query["count"])).ToJsonString();
            else if (path.StartsWith("/v1/message/yahoo/") && !Send(session, parts[4], (string)JsonNode.Parse(body)["message"]))
                status = 404;
            else if (path.StartsWith("/v1/displayImage/custom/yahoo/"))
                headers["X-Yahoo-msgr-imageurl"] = "http://127.0.0.1:" + Port + "/displayImage/" + parts[5] + ".jpg";
            else if (path == "/relay")
                relayed[query["receiver"]] = body;
            return "";
        }

        string Login(NameValueCollection query, ref int status)
        {
            status = 401;
            if (!accounts.TryGetValue(query["login"] ?? "", out Account account) || account.Password != query["passwd"])
                return "Error=1212\r\n";
            if (account.AsksCaptcha)
            {
                string data = query["captchadata"] ?? "";
                bool solved = captchas.TryGetValue(data, out string word) && word == query["captchaword"];
                captchas.Remove(data);
                if (!solved)
                {
                    data = NewToken();
                    captchas[data] = new string(Enumerable.Range(0, 6).Select(i => (char)('a' + random.Next(26))).ToArray());
                    return "Error=1214\r\nCaptchaData=" + data + "\r\nCaptchaUrl=http://127.0.0.1:" + Port + "/captcha?data=" + data + "\r\n";
                }
            }
            status = 200;
            string token = NewToken();
            requestTokens[token] = account.Id;
            return "RequestToken=" + token;
        }

        static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        static void Notify(Session session, string kind, JsonObject notice)
        {
            notice["sequence"] = session.Notices.Count;
            session.Notices.Add(new JsonObject { [kind] = notice });
        }

        /// <summary>The signed-on users who have this user among their buddies.</summary>
        IEnumerable<Session> Watchers(string user)
        {
            return online.Values.Where(s => accounts[s.User].Buddies.Contains(user)).ToList();
        }

        /// <summary>Signs a user on: offline messages come first; buddies see it unless invisible (-1).</summary>
        public Session SignOn(string user, int state, string message)
        {
            lock (this)
            {
                Session session = new Session { Id = NewToken(), User = user, PresenceState = state, PresenceMessage = message ?? "" };
                online[user] = session;
                if (offline.TryGetValue(user, out List<JsonNode> messages))
                {
                    Notify(session, "offlineMessage", new JsonObject { ["messages"] = new JsonArray(messages.ToArray()) });
                    offline.Remove(user);
                }
                if (state != -1)
                {
                    foreach (Session watcher in Watchers(user))
                        Notify(watcher, "buddyInfo", new JsonObject { ["contact"] = new JsonArray(new JsonObject { ["sender"] = user, ["presenceState"] = state, ["presenceMessage"] = session.PresenceMessage }) });
                }
                return session;
            }
        }

        public void SetPresence(Session session, int state, string message)
        {
            lock (this)
            {
                session.PresenceState = state;
                session.PresenceMessage = message ?? "";
                foreach (Session watcher in Watchers(session.User))
                    Notify(watcher, "buddyStatus", new JsonObject { ["sender"] = session.User, ["presenceState"] = state, ["presenceMessage"] = session.PresenceMessage });
            }
        }

        public void SignOff(Session session)
        {
            lock (this)
            {
                online.Remove(session.User);
                foreach (Session watcher in Watchers(session.User))
                    Notify(watcher, "logOff", new JsonObject { ["buddy"] = session.User, ["status"] = -1 });
            }
        }

        /// <summary>Sends msg as written; one who is signed off gets it at the next sign-on. False for an unknown user.</summary>
        public bool Send(Session from, string to, string msg)
        {
            lock (this)
            {
                if (!accounts.ContainsKey(to))
                    return false;
                JsonObject message = new JsonObject { ["sender"] = from.User, ["receiver"] = to, ["msg"] = msg };
                if (online.TryGetValue(to, out Session session))
                    Notify(session, "message", message);
                else if (offline.TryGetValue(to, out List<JsonNode> messages))
                    messages.Add(message);
                else
                    offline[to] = new List<JsonNode> { message };
                return true;
            }
        }

        /// <summary>The session's notices from seq on, at most count.</summary>
        public JsonObject Notifications(Session session, int seq, int count)
        {
            lock (this)
            {
                JsonNode[] notices = session.Notices.Skip(seq).Take(count).Select(n => n.DeepClone()).ToArray();
                int pending = Math.Max(0, session.Notices.Count - seq - notices.Length);
                return new JsonObject { ["@pendingMsg"] = pending, ["@syncStatus"] = 0, ["responses"] = new JsonArray(notices) };
            }
        }

        /// <summary>The user's buddies with the presence that they show: signed off and invisible ones are -1.</summary>
        JsonObject Contacts(Session session)
        {
            JsonArray contacts = new JsonArray();
            foreach (string buddy in accounts[session.User].Buddies)
            {
                online.TryGetValue(buddy, out Session s);
                bool shown = s != null && s.PresenceState != -1;
                JsonObject presence = new JsonObject { ["presenceState"] = shown ? s.PresenceState : -1, ["presenceMessage"] = shown ? s.PresenceMessage : "" };
                contacts.Add(new JsonObject { ["contact"] = new JsonObject { ["id"] = buddy, ["uri"] = "/v1/contact/yahoo/" + buddy, ["presence"] = presence } });
            }
            return new JsonObject { ["contacts"] = contacts };
        }

        /// <summary>The bytes last relayed to this user, or null.</summary>
        public byte[] Relayed(string receiver)
        {
            lock (this)
            {
                relayed.TryGetValue(receiver, out byte[] bytes);
                return bytes;
            }
        }
    }
}
