/*
 * Implements a cloud storage client for Box's REST service on top of an id-based base class. Every
 * request goes through createRequest, which first renews the OAuth2 token if it has expired, so
 * the token set by Authenticate or RestoreAuthString is shared state that all calls depend on.
 * JSON calls go through jsonRequest and readResponse, which map HTTP failures to exceptions.
 * Uploads and downloads stream in small chunks, reporting progress to the TransactionInfo and
 * checking its Aborted flag between chunks.
 */
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services.Box.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ZenraRex.CloudAPINet.Services.Box
{
    /// <summary>
    /// Client for the Box REST API 2.0. The root is folder 0. Like SkyDriveAPI, each request first
    /// calls RefreshAuthentication, so the bearer token is renewed on demand.
    /// </summary>
    public class BoxAPI : AbstractIdBasedCloudAPI
    {
        /// <summary>
        /// Each address comes from the application config when that key is present and falls back
        /// to the built-in default otherwise. Being static readonly, they are read once when the
        /// type is first used, so config changes after that are not seen.
        /// </summary>
        private static readonly string base_url = ConfigurationManager.AppSettings["BoxApiUrl"] ?? "https://api.box.com/2.0";
        private static readonly string upload_url = ConfigurationManager.AppSettings["BoxUploadUrl"] ?? "https://upload.box.com/api/2.0/files/content";
        private static readonly string authorize_url = ConfigurationManager.AppSettings["BoxAuthorizeUrl"] ?? "https://account.box.com/api/oauth2/authorize";
        private static readonly string token_url = ConfigurationManager.AppSettings["BoxTokenUrl"] ?? "https://api.box.com/oauth2/token";
        // Listings carry only type, id and name unless more fields are asked for.
        private const string fields = "fields=type,id,name,size,created_at,modified_at";

        /// <summary>
        /// Null until Authenticate or RestoreAuthString runs, and every request reads it through
        /// RefreshAuthentication, so one of those two must come first.
        /// </summary>
        private OAuth2Token authenticationToken;

        protected string ClientID { get; private set; }
        protected string ClientSecret { get; private set; }
        protected string RedirectUrl { get; private set; }

        public BoxAPI(string clientID, string clientSecret, string redirectUrl)
        {
            ClientID = clientID;
            ClientSecret = clientSecret;
            RedirectUrl = redirectUrl;
        }

        private OAuth2Form CreateForm()
        {
            return new OAuth2Form(authorize_url, token_url, ClientID, ClientSecret, RedirectUrl);
        }

        /// <summary>
        /// Shows the modal browser dialog; any result other than OK throws AuthenticationException
        /// with the form's error code and description.
        /// </summary>
        public override void Authenticate(TransactionInfo info)
        {
            OAuth2Form form = CreateForm();
            // Blocks until the user closes the dialog. The token is taken only on an OK result, so
            // a cancelled login leaves any earlier token in place.
            DialogResult res = form.ShowDialog();
            if (res != DialogResult.OK)
            {
                throw new AuthenticationException(form.ErrorCode + " - " + form.ErrorDescription);
            }
            authenticationToken = form.getToken<OAuth2Token>();
            this.Authenticated = true;
            this.OnAuthenticationUpdated(new AuthenticationEventArgs());
        }

        /// <summary>
        /// Does nothing while the token has not expired. Box answers a refresh with a new refresh
        /// token and the old one stops working, so the new login is announced to be saved.
        /// </summary>
        public override void RefreshAuthentication(TransactionInfo info)
        {
            // Checked on every request, so in the common case this returns at once and costs no
            // network call.
            if (!authenticationToken.Expired)
            {
                return;
            }
            using (OAuth2Form form = CreateForm())
            {
                // Passes info so the refresh can log and report through the current operation.
                form.RefreshToken(authenticationToken, info);
                authenticationToken = form.getToken<OAuth2Token>();
            }
            this.Authenticated = true;
            this.OnAuthenticationUpdated(new AuthenticationEventArgs());
        }

        protected override void RestoreAuthString(String authString)
        {
            // Reads back the string that RetrieveAuthString wrote with ToCode. It also raises
            // AuthenticationUpdated, just as an interactive login does.
            authenticationToken = OAuth2Token.FromCode(authString);
            this.Authenticated = true;
            this.OnAuthenticationUpdated(new AuthenticationEventArgs());
        }

        protected override String RetrieveAuthString()
        {
            return authenticationToken.ToCode();
        }

        private HttpWebRequest createRequest(TransactionInfo info, String method, String url)
        {
            // The refresh must run before the header is built, because the Authorization value
            // below reads the token that the refresh may have just replaced.
            this.RefreshAuthentication(info);
            info.Log(LogLevel.Trace, "Starting request: ", url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers["Authorization"] = "Bearer " + this.authenticationToken.AccessToken;
            return request;
        }

        /// <summary>
        /// Sends content, if any, as JSON and parses the JSON answer; an empty answer gives null.
        /// </summary>
        private JToken jsonRequest(TransactionInfo info, String method, String url, Object content = null)
        {
            HttpWebRequest request = createRequest(info, method, url);
            if (content != null)
            {
                // ContentLength is set from the encoded byte count rather than the string length,
                // because UTF-8 uses more than one byte for non-ASCII names.
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content));
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            return readResponse(request);
        }

        /// <summary>
        /// A name in use (409) becomes RemoteObjectExistsException; any other error status an
        /// exception whose message carries the response body.
        /// </summary>
        private static JToken readResponse(HttpWebRequest request)
        {
            String body;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // A WebException with no response means the request never got an HTTP answer, for
                // example a timeout or a name lookup failure, so only the status can be reported.
                if (ex.Response == null)
                {
                    throw new Exception("Request status: " + ex.Status);
                }
                String error = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                // Checked after the body is read so that the conflict exception still carries
                // Box's error text.
                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Conflict)
                {
                    throw new RemoteObjectExistsException(error);
                }
                throw new Exception("Error de red: " + error);
            }
            // DeleteObject ignores the result, so an empty body there does no harm. Callers that
            // call ToObject on the result expect a body.
            return body.Length == 0 ? null : JToken.Parse(body);
        }

        private static Object parent(RemoteObject folder)
        {
            // Serializes as {"id": ...}, the parent form Box expects. Passing a RemoteObject that
            // is not a BoxRemoteObject throws InvalidCastException.
            return new { id = ((BoxRemoteObject)folder).BoxId };
        }

        public override RemoteObject GetRootObject(TransactionInfo info)
        {
            // The id is given in the "folders/{id}" form, so it goes straight into the URL path.
            return GetObjectById(info, "folders/0");
        }

        /// <summary>
        /// id is an object's Id, "folders/{id}" or "files/{id}".
        /// </summary>
        public override RemoteObject GetObjectById(TransactionInfo info, String id)
        {
            return jsonRequest(info, "GET", base_url + "/" + id + "?" + fields).ToObject<BoxRemoteObject>();
        }

        public override RemoteObject CreateFolder(TransactionInfo info, RemoteObject parentFolder, String name)
        {
            return jsonRequest(info, "POST", base_url + "/folders?" + fields, new { name = name, parent = parent(parentFolder) }).ToObject<BoxRemoteObject>();
        }

        /// <summary>
        /// Reads the listing a page at a time until every entry has come.
        /// </summary>
        public override RemoteObject[] GetFolderContents(TransactionInfo info, RemoteObject remoteFolder)
        {
            List<RemoteObject> contents = new List<RemoteObject>();
            JToken page;
            do
            {
                // The offset is the number of entries read so far, so each page starts after the
                // last. With a total_count of 2500, the offsets are 0, 1000 and 2000, and the loop
                // stops when the count reaches 2500. An empty page also stops it, so a total that
                // never comes cannot loop forever.
                page = jsonRequest(info, "GET", base_url + "/" + remoteFolder.Id + "/items?limit=1000&offset=" + contents.Count + "&" + fields);
                foreach (JToken entry in page["entries"])
                {
                    contents.Add(entry.ToObject<BoxRemoteObject>());
                }
            } while (page["entries"].HasValues && contents.Count < (int)page["total_count"]);
            return contents.ToArray();
        }

        /// <summary>
        /// One multipart POST to the upload address: the attributes (name and folder), then the
        /// file, streamed with progress. Abort is checked before each chunk.
        /// </summary>
        public override RemoteObject UploadFile(TransactionInfo info, String localFile, RemoteObject remoteFolder, String name)
        {
            // A random 32-hex-digit boundary makes it very unlikely that the marker occurs inside
            // the file bytes.
            String boundary = "----" + Guid.NewGuid().ToString("N");
            String attributes = JsonConvert.SerializeObject(new { name = name, parent = parent(remoteFolder) });
            // The attributes part must come before the file part. The head is encoded to bytes in
            // advance so its exact length is known for ContentLength.
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"attributes\"\r\n\r\n" + attributes +
                "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            HttpWebRequest request = createRequest(info, "POST", upload_url + "?" + fields);
            FileStream file = File.OpenRead(localFile);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // The declared length must equal head plus file plus tail exactly. Any other byte
            // count written to the stream makes the request fail.
            request.ContentLength = head.Length + file.Length + tail.Length;
            // Allows 10 seconds plus 1 millisecond per 10 bytes. A 1,000,000-byte file gets 10000
            // + 100000 = 110000 ms.
            request.Timeout = (int)(10000 + file.Length / 10);

            Stream stream = request.GetRequestStream();
            stream.Write(head, 0, head.Length);
            byte[] buffer = new byte[1448];
            long read = 0;
            int pending;
            // An empty file never enters the loop, so the percentage below never divides by a zero
            // length.
            while (!info.Aborted && (pending = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, pending);
                read += pending;
                // Example: after 724 of 1448 bytes, 100.0 * 724 / 1448 = 50.
                info.Progress((int)Math.Round(100.0 * read / file.Length));
            }
            // The file is closed before the abort check, so its handle is released on both the
            // aborted path and the finished path.
            file.Close();
            if (info.Aborted)
            {
                info.Log(LogLevel.Info, "Upload aborted");
                // Aborting the request drops the partly written body, so the unfinished multipart
                // message is never completed.
                request.Abort();
                throw new UserAbortException(info);
            }
            stream.Write(tail, 0, tail.Length);
            stream.Close();
            info.Progress(100);

            // The upload answer wraps the new file in an entries array, and the first entry is
            // that file.
            return readResponse(request)["entries"][0].ToObject<BoxRemoteObject>();
        }

        /// <summary>
        /// localFile is created or truncated first; an aborted download leaves the partial file.
        /// </summary>
        public override void DownloadFile(TransactionInfo info, RemoteObject remoteObject, String localFile)
        {
            HttpWebRequest request = createRequest(info, "GET", base_url + "/" + remoteObject.Id + "/content");
            // -1 means no time limit, so a long download is not cut off by the default timeout.
            request.Timeout = -1;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream fileStream = File.Open(localFile, FileMode.Create))
            {
                byte[] buffer = new byte[1448];
                long totalWrote = 0;
                int wrote;
                while (!info.Aborted && (wrote = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, wrote);
                    totalWrote += wrote;
                    // ContentLength is -1 when the server sends no length. Progress is then
                    // skipped rather than computed from a negative total.
                    if (response.ContentLength > 0)
                    {
                        info.Progress((int)Math.Round(100.0 * totalWrote / response.ContentLength));
                    }
                }
            }
            // Checked after the using blocks, so the local file is closed before the exception
            // leaves.
            if (info.Aborted)
            {
                throw new UserAbortException(info);
            }
        }

        /// <summary>
        /// Only a 200 answer carries the image; Box answers 202 while it is still making it, 302 to a
        /// placeholder and 404 for a type that has none. A folder has no thumbnail.
        /// </summary>
        public override bool DownloadThumbnail(TransactionInfo info, RemotePath remoteFile, string localFile)
        {
            RemoteObject remote = GetObject(info, remoteFile);
            if (remote.IsFolder)
            {
                return false;
            }
            HttpWebRequest request = createRequest(info, "GET", base_url + "/" + remote.Id + "/thumbnail.png?min_width=160&min_height=160");
            // Redirects are not followed, so a 302 to a placeholder comes back as its own status
            // and is rejected below instead of saving the placeholder image.
            request.AllowAutoRedirect = false;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // A 202 has no image yet, so nothing is written and localFile is left
                    // untouched.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }
                    using (Stream stream = response.GetResponseStream())
                    using (FileStream fileStream = File.Open(localFile, FileMode.Create))
                    {
                        stream.CopyTo(fileStream);
                    }
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                ex.Response.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// One update sets both the name and the folder, so a move may also rename.
        /// </summary>
        public override RemoteObject MoveObject(TransactionInfo info, RemoteObject remoteFile, RemoteObject destination, String newName)
        {
            return jsonRequest(info, "PUT", base_url + "/" + remoteFile.Id + "?" + fields, new { name = newName, parent = parent(destination) }).ToObject<BoxRemoteObject>();
        }

        public override RemoteObject CopyObject(TransactionInfo info, RemoteObject remoteFile, RemoteObject destination, String newName)
        {
            // The name and parent go in the body, so the copy can land in another folder under a
            // new name in one call.
            return jsonRequest(info, "POST", base_url + "/" + remoteFile.Id + "/copy?" + fields, new { name = newName, parent = parent(destination) }).ToObject<BoxRemoteObject>();
        }

        /// <summary>
        /// Folders are deleted with everything in them.
        /// </summary>
        public override void DeleteObject(TransactionInfo info, RemoteObject remoteObject)
        {
            // Files take no query string. The recursive flag is added only for folders, so a
            // folder that still has contents is removed along with them.
            jsonRequest(info, "DELETE", base_url + "/" + remoteObject.Id + (remoteObject.IsFolder ? "?recursive=true" : ""));
        }
    }
}
