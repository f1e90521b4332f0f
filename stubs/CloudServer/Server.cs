/*
 * Stand-in for servers that can't be had here: the Live (SkyDrive) REST API v5.0 and its sign-in
 * service, and the Box API 2.0 and its sign-in service (BoxRoutes.cs). One HttpListener on 127.0.0.1 that keeps real folders and files in memory (Drive.cs),
 * signs in without a user (authorize redirects at once with a code), issues tokens and checks them
 * on every call. Runs and tests point the library's addresses at it through appSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        class Grant
        {
            public string Service;
            public DateTime Expires;
        }

        const int TokenLifetime = 3600;

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();

        public readonly Drive Live = new Drive("folder.root", "SkyDrive", "folder.", "file.");

        /// <summary>
        /// The address the server answers on, ending in "/".
        /// </summary>
        public string Url { get; private set; }

        public Server(string url)
        {
            Url = url;
            listener.Prefixes.Add(url);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            Server server = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/");
            server.Start();
            Console.WriteLine("Listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Requests are handled one at a time on this single thread, so the token tables and drives
        /// need no locks; the real services answer many requests at once.
        /// </summary>
        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                Handle(context);
            }
        }

        void Handle(HttpListenerContext c)
        {
            string[] path = c.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
            try
            {
                if (path.Length > 1 && path[0] == "live")
                    HandleLive(c, path.Skip(1).ToArray());
                else if (path.Length > 1 && path[0] == "box")
                    HandleBox(c, path.Skip(1).ToArray());
                else
                    Reply(c, 404, new JObject { ["error"] = "no such address" });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Reply(c, 500, new JObject { ["error"] = e.Message });
            }
        }

        #region Sign-in

        /// <summary>
        /// There is no user to ask: a well-formed request is granted at once.
        /// </summary>
        void Authorize(HttpListenerContext c, string service)
        {
            var query = c.Request.QueryString;
            // Any client_id value is accepted, scope is not read, and redirect_uri is used as
            // given, without the check against a registered application that the services make.
            string error = query["client_id"] == null ? "invalid_request" : query["response_type"] != "code" ? "unsupported_response_type" : null;
            string code = NewKey();
            if (error == null)
                codes[code] = service;
            c.Response.Redirect(query["redirect_uri"] + (error == null ? "?code=" + code
                : "?error=" + error + "&error_description=" + Uri.EscapeDataString("The request was refused: " + error)));
            c.Response.Close();
        }

        /// <summary>
        /// Trades a code, once, or a refresh token and the client secret for a new token. Box
        /// refresh tokens are used once and replaced; Live ones stay valid. Refresh tokens hold
        /// '+', '/' and '=', as encoded tokens do, so they only come back whole when form-encoded.
        /// </summary>
        void Token(HttpListenerContext c, string service)
        {
            Dictionary<string, string> form = ReadForm(c);
            bool byCode = form.ContainsKey("grant_type") && form["grant_type"] == "authorization_code";
            Dictionary<string, string> grants = byCode ? codes : refreshTokens;
            string key, owner;
            form.TryGetValue(byCode ? "code" : "refresh_token", out key);
            // The client secret's value is never compared, a code is traded without one, and codes
            // never expire; the services check the client's credentials and let an unused code
            // lapse within minutes.
            if (key == null || !grants.TryGetValue(key, out owner) || owner != service || (!byCode && !form.ContainsKey("client_secret")))
            {
                Reply(c, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The code, refresh token or client secret is not valid." });
                return;
            }
            if (byCode || service == "box")
                grants.Remove(key);
            string access = NewKey(), refresh = byCode || service == "box" ? "+/" + NewKey() + "=" : key;
            accessTokens[access] = new Grant { Service = service, Expires = DateTime.UtcNow.AddSeconds(TokenLifetime) };
            refreshTokens[refresh] = service;
            Reply(c, 200, new JObject { ["token_type"] = "bearer", ["expires_in"] = TokenLifetime, ["access_token"] = access, ["refresh_token"] = refresh });
        }

        bool Authorized(HttpListenerContext c, string service)
        {
            string header = c.Request.Headers["Authorization"] ?? "";
            Grant grant;
            if (header.StartsWith("Bearer ") && accessTokens.TryGetValue(header.Substring(7), out grant) && grant.Service == service)
            {
                if (grant.Expires > DateTime.UtcNow)
                    return true;
                Fail(c, service, 401, "request_token_expired", "The access token has expired.");
                return false;
            }
            Fail(c, service, 401, "request_token_invalid", "The access token is missing or not valid.");
            return false;
        }

        static string NewKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        #endregion

        #region Live

        void HandleLive(HttpListenerContext c, string[] path)
        {
            string method = c.Request.HttpMethod;
            Item item;
            switch (path[0])
            {
                case "oauth20_authorize.srf":
                    Authorize(c, "live");
                    return;
                case "oauth20_token.srf":
                    Token(c, "live");
                    return;
                case "content":
                case "thumbnail":
                    // Download addresses work without a token, as the service's own do. File
                    // contents come in chunks, without a length.
                    item = Live.Get(path[1]);
                    byte[] data = item == null ? null : path[0] == "content" ? item.Data : item.Thumbnail;
                    if (data == null)
                        Fail(c, "live", 404, "resource_not_found", "There is no such file.");
                    else
                        Reply(c, 200, data, "application/octet-stream", path[0] == "content");
                    return;
                case "v5.0":
                    break;
                default:
                    Fail(c, "live", 404, "request_url_invalid", "There is no such address.");
                    return;
            }
            if (!Authorized(c, "live"))
                return;

            if (path.Length > 2 && path[1] == "me" && path[2] == "skydrive")
                path = new[] { path[0], Live.Root.Id }.Concat(path.Skip(3)).ToArray();
            item = path.Length > 1 ? Live.Get(path[1]) : null;
            if (item == null)
            {
                Fail(c, "live", 404, "resource_not_found", "There is no such object.");
                return;
            }
            // Query parameters such as limit and offset are ignored, so the whole folder always
            // comes back in one answer, where Live can page a listing.
            if (path.Length == 3 && path[2] == "files" && method == "GET")
            {
                Reply(c, 200, new JObject { ["data"] = new JArray(item.Children.Select(LiveObject)) });
                return;
            }
            // The overwrite query parameter is never read: an existing name always gets 400, while
            // Live replaces the file unless overwrite is false.
            if (path.Length == 4 && path[2] == "files" && method == "PUT")
            {
                // The library always asks for overwrite=false.
                if (Live.Find(item, path[3]) != null)
                {
                    Fail(c, "live", 400, "resource_already_exists", "The resource could not be created because it already exists.");
                    return;
                }
                Item file = Live.Add(item, path[3], ReadBody(c));
                Reply(c, 201, new JObject { ["id"] = file.Id, ["name"] = file.Name, ["source"] = LiveUrl("content", file) });
                return;
            }
            if (path.Length != 2)
            {
                Fail(c, "live", 404, "request_url_invalid", "There is no such address.");
                return;
            }

            JObject body = method == "GET" || method == "DELETE" ? null : JObject.Parse(Encoding.UTF8.GetString(ReadBody(c)));
            Item target = item;
            string name = body == null ? null : (string)body["name"] ?? item.Name;
            if (body != null && body["destination"] != null)
                target = Live.Get((string)body["destination"]);
            if ((method == "POST" || method == "MOVE" || method == "COPY") && (target == null || !target.IsFolder))
            {
                Fail(c, "live", 400, "resource_not_found", "The destination is not a folder.");
                return;
            }
            Item same = method == "GET" || method == "DELETE" ? null : Live.Find(method == "PUT" ? item.Parent : target, name);
            if (same != null && same != item)
            {
                Fail(c, "live", 400, "resource_already_exists", "The resource could not be created because it already exists.");
                return;
            }
            switch (method)
            {
                case "GET":
                    Reply(c, 200, LiveObject(item));
                    break;
                case "POST":
                    Reply(c, 201, LiveObject(Live.Add(item, name, null)));
                    break;
                case "PUT":
                    Live.Move(item, item.Parent, name);
                    Reply(c, 200, LiveObject(item));
                    break;
                // A folder can be moved into itself or into one of its own subfolders here; Live
                // refuses such a move.
                case "MOVE":
                    Live.Move(item, target, item.Name);
                    Reply(c, 201, LiveObject(item));
                    break;
                case "COPY":
                    Reply(c, 201, LiveObject(Live.Copy(item, target, item.Name)));
                    break;
                case "DELETE":
                    if (item == Live.Root)
                    {
                        Fail(c, "live", 400, "request_method_invalid", "The root can't be deleted.");
                        return;
                    }
                    Live.Remove(item);
                    Reply(c, 204, (JToken)null);
                    break;
                default:
                    Fail(c, "live", 405, "request_method_invalid", "The method is not supported.");
                    break;
            }
        }

        string LiveUrl(string kind, Item item)
        {
            return Url + "live/" + kind + "/" + item.Id;
        }

        JObject LiveObject(Item item)
        {
            // Only some of Live's object fields are written; others, such as from, link,
            // description and shared_with, are absent.
            JObject o = new JObject
            {
                ["id"] = item.Id,
                ["name"] = item.Name,
                ["parent_id"] = item.Parent == null ? null : item.Parent.Id,
                ["type"] = item.IsFolder ? "folder" : item.Thumbnail != null ? "photo" : "file",
                ["size"] = item.Size,
                ["created_time"] = item.Created.ToString("yyyy-MM-dd'T'HH:mm:ss+0000"),
                ["updated_time"] = item.Updated.ToString("yyyy-MM-dd'T'HH:mm:ss+0000"),
            };
            if (item.IsFolder)
                o["upload_location"] = Url + "live/v5.0/" + item.Id + "/files/";
            else
                o["source"] = LiveUrl("content", item);
            if (item.Thumbnail != null)
                o["images"] = new JArray(new JObject { ["type"] = "thumbnail", ["source"] = LiveUrl("thumbnail", item) });
            return o;
        }

        #endregion

        #region Requests and answers

        /// <summary>
        /// Live answers {"error": {"code", "message"}}; Box answers {"type": "error", "status",
        /// "code", "message"}.
        /// </summary>
        void Fail(HttpListenerContext c, string service, int status, string code, string message)
        {
            Reply(c, status, service == "live"
                ? new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }
                : new JObject { ["type"] = "error", ["status"] = status, ["code"] = code, ["message"] = message });
        }

        static void Reply(HttpListenerContext c, int status, JToken body)
        {
            Reply(c, status, body == null ? new byte[0] : Encoding.UTF8.GetBytes(body.ToString()), "application/json");
        }

        static void Reply(HttpListenerContext c, int status, byte[] data, string contentType, bool chunked = false)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = contentType;
            if (chunked)
                c.Response.SendChunked = true;
            else
                c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }

        static byte[] ReadBody(HttpListenerContext c)
        {
            MemoryStream body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            return body.ToArray();
        }

        static Dictionary<string, string> ReadForm(HttpListenerContext c)
        {
            return Encoding.UTF8.GetString(ReadBody(c)).Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
        }

        #endregion
    }
}
