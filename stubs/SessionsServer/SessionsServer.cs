// Stand-in for the sessions and account server, which can't be reached here. It listens with
// HttpListener on 127.0.0.1 and a free port, keeps accounts, tokens and sessions in memory, and
// answers what SelmeDex's REST clients send, always with a JSON body. Any non-empty login and
// password signs in, and the licence check always refuses.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SelmeDex.SessionsServer
{
    public class SessionsServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> usernamesByToken = new Dictionary<string, string>();
        private readonly Dictionary<string, string> ownersByGuid = new Dictionary<string, string>();
        private readonly Dictionary<string, GetSessionByGuidResponse> sessionsByGuid = new Dictionary<string, GetSessionByGuidResponse>();

        public string BaseUrl { get; }

        public SessionsServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Adds a shot to a stored session, as a device uploading it would.
        /// </summary>
        public void AddShot(string sessionGuid, FSXShotDetails shot)
        {
            lock (sessionsByGuid)
            {
                sessionsByGuid[sessionGuid].Shots.Add(shot);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (sessionsByGuid)
                {
                    Handle(context);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var route = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/');
            var body = JsonConvert.DeserializeObject<JObject>(new StreamReader(request.InputStream).ReadToEnd()) ?? new JObject();
            if (route == "POST api/account/login")
            {
                var login = (string)body["Login"];
                if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty((string)body["Password"]))
                {
                    Reply(context, 400, "Login and Password are required.");
                    return;
                }
                var newToken = Guid.NewGuid().ToString();
                usernamesByToken[newToken] = login;
                context.Response.Headers["FS-Authorization-Token"] = newToken;
                Reply(context, 200, login);
                return;
            }
            if (route == "POST api/licensing/checklicenses")
            {
                Reply(context, 403, "No licence could be confirmed for this account.");
                return;
            }
            var token = (request.Headers["Authorization"] ?? "").Replace("FS-Authorization-Token ", "");
            if (!usernamesByToken.TryGetValue(token, out var username))
            {
                Reply(context, 401, new { Message = "The token is not known; sign in again." });
                return;
            }
            var guid = request.QueryString["sessionGuid"] ?? (string)body["sessionGuid"] ?? (string)body["SessionGuid"];
            if (route == "POST api/account/getuserinfo")
            {
                Reply(context, 200, new GetInfoResponse { Username = username });
            }
            else if (route == "POST api/session/start")
            {
                guid = Guid.NewGuid().ToString();
                ownersByGuid[guid] = username;
                sessionsByGuid[guid] = new GetSessionByGuidResponse { Guid = guid, Name = (string)body["Name"], Comment = (string)body["Comment"], Created = DateTime.UtcNow };
                context.Response.Headers["FS-SessionID"] = guid;
                Reply(context, 200, guid);
            }
            else if (route == "GET api/session/user")
            {
                var startDate = request.QueryString["startDate"];
                var sessions = sessionsByGuid.Values.Where(s => ownersByGuid[s.Guid] == username && (startDate == null || s.Created >= DateTime.Parse(startDate)))
                    .Select(s => new SessionResultItem { Guid = s.Guid, Name = s.Name, Comment = s.Comment, Created = s.Created, ShotsPlayedCount = s.Shots.Count })
                    .ToList();
                Reply(context, 200, new SessionsGetUsersResponse { Count = sessions.Count, Sessions = sessions });
            }
            else if (guid == null || !ownersByGuid.TryGetValue(guid, out var owner) || owner != username)
            {
                Reply(context, 404, "No such session.");
            }
            else if (route == "GET api/session")
            {
                Reply(context, 200, sessionsByGuid[guid]);
            }
            else if (route == "DELETE api/session")
            {
                sessionsByGuid.Remove(guid);
                ownersByGuid.Remove(guid);
                Reply(context, 200, "Deleted");
            }
            else if (route == "POST api/session/update")
            {
                sessionsByGuid[guid].Name = (string)body["Name"] ?? sessionsByGuid[guid].Name;
                sessionsByGuid[guid].Comment = (string)body["Comment"] ?? sessionsByGuid[guid].Comment;
                Reply(context, 200, "Updated");
            }
            else
            {
                Reply(context, 404, "No such endpoint.");
            }
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
