/*
 * Talks to the SkyDrive REST service as an id-based cloud API. Objects are read, created, renamed,
 * moved, copied and deleted by sending JSON to paths built from object ids, and the replies are
 * deserialized into SkyDriveRemoteObject. One OAuth2Token field supplies the bearer header for
 * every request. It is set interactively by Authenticate or from a saved string by
 * RestoreAuthString, and it must be set before any other call, because RefreshAuthentication reads
 * it first. Every operation except RenameObject refreshes an expired token before its request,
 * either through simpleJsonRequest or by calling RefreshAuthentication directly. The
 * TransactionInfo argument carries logging, progress reports and the abort flag.
 */
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services.SkyDrive.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace ZenraRex.CloudAPINet.Services.SkyDrive
{
    public class SkyDriveAPI : AbstractIdBasedCloudAPI
    {

        /// <summary>
        /// Each endpoint is read from app settings, and the default after ?? is used when the key
        /// is absent.
        /// </summary>
        private static readonly string base_url = ConfigurationManager.AppSettings["SkyDriveApiUrl"] ?? "https://apis.live.net/v5.0";
        private static readonly string authorize_url = ConfigurationManager.AppSettings["SkyDriveAuthorizeUrl"] ?? "https://login.live.com/oauth20_authorize.srf";
        private static readonly string token_url = ConfigurationManager.AppSettings["SkyDriveTokenUrl"] ?? "https://login.live.com/oauth20_token.srf";

        /// <summary>
        /// Holds null until Authenticate or RestoreAuthString runs. A successful refresh replaces
        /// it with a newly deserialized token.
        /// </summary>
        private OAuth2Token authenticationToken;

        protected string ClientID { get; private set; }        
        protected string ClientSecret { get; private set; }        
        protected string RedirectUrl { get; private set; }

        public SkyDriveAPI(string clientID, string clientSecret, string redirectUrl)
        {
            ClientID = clientID;            
            ClientSecret = clientSecret;
            RedirectUrl = redirectUrl;
        }

        public override RemoteObject GetRootObject(TransactionInfo info)
        {

            // "me/skydrive" is passed as an id, so the request path becomes "/me/skydrive". The
            // cast holds because GetObjectById always returns a SkyDriveRemoteObject.
            RemoteObject root = GetObjectById(info, "me/skydrive");
            ((SkyDriveRemoteObject)root).IsRoot = true;
            return root;
        }

        
        public override RemoteObject GetObjectById(TransactionInfo info, String id)
        {
            // The id is used as a raw path segment after a leading slash, so ids containing "/"
            // address nested resources.
            HttpWebResponse response = getRequest(info, "/" + id);

            SkyDriveRemoteObject resultObject;

            StreamReader reader = new StreamReader(response.GetResponseStream());
            String content = reader.ReadToEnd();
            reader.Close();
            
            // The whole response body is read into one string before it is deserialized.
            resultObject = JsonConvert.DeserializeObject<SkyDriveRemoteObject>(content);
           
            return resultObject;

        }

        /// <summary>
        /// Restores the token without contacting the service. If it has expired, the next request
        /// refreshes it through RefreshAuthentication.
        /// </summary>
        protected override void RestoreAuthString(String authString)
        {
            authenticationToken = OAuth2Token.FromCode(authString);
            this.Authenticated = true;
            this.OnAuthenticationUpdated(new AuthenticationEventArgs());
        }

        /// <summary>
        /// The output must round-trip through OAuth2Token.FromCode in
        /// RestoreAuthString.
        /// </summary>
        protected override String RetrieveAuthString()
        {
            return authenticationToken.ToCode();
        }

        public override void Authenticate(TransactionInfo info)
        {
            // The dialog performs the OAuth2 exchange itself and is given both endpoints, the
            // client credentials, the redirect URL and the requested scope.
            OAuth2Form form = new OAuth2Form(authorize_url, token_url, ClientID, ClientSecret, RedirectUrl,
                new KeyValuePair<String, String>("scope", "wl.offline_access wl.skydrive_update"));
            DialogResult res = form.ShowDialog();
            // Any dialog result other than OK, including the user closing the dialog, becomes an
            // AuthenticationException built from the form's error code and description.
            if (res != DialogResult.OK)
            {
                throw new AuthenticationException(form.ErrorCode + " - " + form.ErrorDescription);
            }

            // The token is taken from the form only after an OK result, and then listeners are
            // notified so the new auth string can be saved.
            authenticationToken = form.getToken<OAuth2Token>();
            this.Authenticated = true;
            this.OnAuthenticationUpdated(new AuthenticationEventArgs());            
        }

        /// <summary>
        /// Returns as soon as the token is not expired, so calling this before every request costs
        /// no network traffic while the token is valid. When it has expired, it posts a refresh
        /// grant to token_url and replaces the token. Unlike Authenticate and RestoreAuthString, it
        /// does not raise OnAuthenticationUpdated.
        /// </summary>
        public override void RefreshAuthentication(TransactionInfo info)
        {
            info.Log(LogLevel.Log, "Refreshing Auth Token");

            if (!authenticationToken.Expired)
            {
                info.Log(LogLevel.Log, "Token still valid");
                return;
            }
            info.Log(LogLevel.Log, "Refreshing...");

            UriBuilder builder = new UriBuilder(token_url);


            // Fields are "key=value" pairs joined with "&"; the refresh token is form-encoded.
            // redirect_uri here is the fixed desktop endpoint, not RedirectUrl.
            String[] post = { "client_id=" + this.ClientID,
                                "client_secret=" + this.ClientSecret,
                                "redirect_uri=" + "https://login.live.com/oauth20_desktop.srf",
                                "grant_type=refresh_token",
                                "refresh_token=" + Uri.EscapeDataString(this.authenticationToken.RefreshToken),
            };

            UTF8Encoding encoding = new UTF8Encoding();
            // The pairs are joined with "&" into a single UTF-8 form body.
            byte[] byteData = encoding.GetBytes(string.Join("&", post));

            WebRequest request = WebRequest.Create(builder.Uri);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            // ContentLength must equal the byte count written to the request stream below.
            request.ContentLength = byteData.Length;


            WebResponse webResponse;
            try
            {
                Stream stream = request.GetRequestStream();
                stream.Write(byteData, 0, byteData.Length);
                stream.Close();

                webResponse = request.GetResponse();
            }
            catch (WebException ex)
            {
                // On an error status the response body becomes the exception message; without a
                // response, the request status does.
                if (ex.Response == null)
                    throw new Exception("Request status: " + ex.Status, ex);
                throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
            }

            // The body is read before the response is closed, because closing releases the stream.
            String content = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
            webResponse.Close();

            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Ignoring nulls means a JSON null leaves the matching token property at its default
            // instead of assigning null.
            settings.NullValueHandling = NullValueHandling.Ignore;
            authenticationToken = JsonConvert.DeserializeObject<OAuth2Token>(content, settings);
            this.Authenticated = true;
            info.Log(LogLevel.Log, "Refreshed!");
        }

        
        /// <summary>
        /// This is the common path for JSON API calls. It refreshes the token, builds the URL from
        /// base_url, the path and an optional query, and sets the bearer header. For methods other
        /// than GET and DELETE it writes a JSON body, then returns the response, and the caller
        /// reads the body from it.
        /// </summary>
        private HttpWebResponse simpleJsonRequest(TransactionInfo info, String method, String path, String[] query = null, String content = null, bool forceLogin = false)
        {
            this.RefreshAuthentication(info);


            // The path must start with "/" because it is appended directly to base_url. Without
            // the slash the two would run together, so such a path throws
            // InvalidOperationException instead.
            if (!path.StartsWith("/"))
                throw new InvalidOperationException();
            UriBuilder builder = new UriBuilder(base_url + path);
            // Query items are already "key=value" strings, so { "a=1", "b=2" } becomes "a=1&b=2".
            if (query != null)
                builder.Query = String.Join("&", query);

            info.Log(LogLevel.Trace, "Starting request: ", builder.Uri.ToString());

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(builder.Uri);

            request.Method = method;
            // The header reads the token after the refresh above, so a token renewed during this
            // call is the one that gets sent.
            request.Headers["Authorization"] = "Bearer " + this.authenticationToken.AccessToken;            

            // PUT, POST, MOVE and COPY always send a body. A null content is sent as an empty body
            // with ContentLength 0.
            if (method != "GET" && method != "DELETE")
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] byteData = encoding.GetBytes(content != null ? content : "");

                request.ContentType = "application/json";
                request.ContentLength = byteData.Length;

                Stream newStream = request.GetRequestStream();
                newStream.Write(byteData, 0, byteData.Length);
                newStream.Close();
            }
            
            HttpWebResponse response;

            
            // An error status surfaces as a WebException whose response body is appended to the
            // message; one without a response keeps it as the inner exception. Any other failure
            // becomes a generic message without the inner exception.
            try
            {                
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw new Exception("Error de red", ex);
                String body = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                throw new Exception("Error de red: " + body);
            }
            catch (Exception )
            {
                throw new Exception("Error de red");
            }

            return response;
        }

        private HttpWebResponse getRequest(TransactionInfo info, String path, String[] query = null)
        {
            return simpleJsonRequest(info, "GET", path, query );
        }


        /// <summary>
        /// putRequest and postRequest are public, while the other verb wrappers are private. All of
        /// them go through simpleJsonRequest with only the method name changed.
        /// </summary>
        public HttpWebResponse putRequest(TransactionInfo info, String path, String[] query = null, String content = null)
        {
            return simpleJsonRequest(info, "PUT", path, query, content);
        }

        public HttpWebResponse postRequest(TransactionInfo info, String path, String[] query = null, String content = null)
        {
            return simpleJsonRequest(info, "POST", path, query, content);
        }

        /// <summary>
        /// MOVE and COPY are not standard HTTP verbs. HttpWebRequest sends the method string as
        /// given, along with the JSON body.
        /// </summary>
        private HttpWebResponse moveRequest(TransactionInfo info, String path, String[] query = null, String content = null)
        {
            return simpleJsonRequest(info, "MOVE", path, query, content);
        }

        private HttpWebResponse copyRequest(TransactionInfo info, String path, String[] query = null, String content = null)
        {
            return simpleJsonRequest(info, "COPY", path, query, content);
        }

        private HttpWebResponse deleteRequest(TransactionInfo info, String path, String[] query = null)
        {
            return simpleJsonRequest(info, "DELETE", path, query);
        }
  

    
        /// <summary>
        /// Serializes NewFolderParams without null properties and posts it to the parent's id path.
        /// The reply is deserialized as the created folder.
        /// </summary>
        public override RemoteObject CreateFolder(TransactionInfo info, RemoteObject parent, String name)
        {            
            NewFolderParams folderParams = new NewFolderParams(name);
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
            String content = JsonConvert.SerializeObject(folderParams, Newtonsoft.Json.Formatting.None, settings);
            WebResponse response = postRequest(info, "/" +parent.Id, content: content );

            StreamReader reader = new StreamReader(response.GetResponseStream());
            String resultJson = reader.ReadToEnd();

            return JsonConvert.DeserializeObject<SkyDriveRemoteObject>(resultJson);            
        }
        
        /// <summary>
        /// Lists a folder by sending GET to "/{id}/files" and returns the Data array of the wrapper
        /// object.
        /// </summary>
        public override RemoteObject[] GetFolderContents(TransactionInfo info, RemoteObject remoteFolder)
        {
            HttpWebResponse response = getRequest(info, "/" + remoteFolder.Id + "/files");
            RemoteObjectListContainer listContainer;

            StreamReader reader = new StreamReader(response.GetResponseStream());
            
            try
            {
                listContainer = JsonConvert.DeserializeObject<RemoteObjectListContainer>(reader.ReadToEnd());
            }
            catch (JsonSerializationException)
            {
                throw new FormatException();
            }
            finally
            {
                reader.Close();
            }
            


            return listContainer.Data;
        }

        /// <summary>
        /// Uploads the file with a raw PUT to the folder's UploadLocation. It streams the bytes in
        /// chunks while reporting progress and checking the abort flag. The id from the reply is
        /// then used to fetch the new object's full record.
        /// </summary>
        public override RemoteObject UploadFile(TransactionInfo info, String localFile, RemoteObject remoteFolder, String name)
        {
            this.RefreshAuthentication(info);
            // Names containing #, % or + are rejected before the local file is opened or any
            // request is made.
            if (name.Contains('#') || name.Contains('%') || name.Contains('+'))
            {
                throw new SkyDriveInternalException("Due to a bug in the SkyDrive service, it's not possible to upload files containing the symbols #, %, or + on its name");
            }

            FileStream file = File.OpenRead(localFile);
            SkyDriveRemoteObject remoteObject = (SkyDriveRemoteObject)remoteFolder;

            UriBuilder builder = new UriBuilder(remoteObject.UploadLocation);
            // The name is appended directly to the upload location's path, and no separator is
            // added.
            builder.Path += name;
            builder.Query = "overwrite=false&downsize_photo_uploads=false";

            WebRequest req = WebRequest.Create(builder.Uri);
            req.Method = "PUT";
            req.ContentType = "";                        
            req.ContentLength = file.Length;
            // The timeout is 10 seconds plus 1 ms per 10 bytes. For a 1,000,000-byte file that is
            // 10000 + 100000 = 110000 ms, logged as 110 seconds.
            req.Timeout = (int)(10000 + file.Length / 10);
                       
            req.Headers["Authorization"] = "Bearer " + this.authenticationToken.AccessToken;            

            
           
            info.Log(LogLevel.Trace, "Stream Copy, timeout at ", (req.Timeout/1000.0).ToString("###,###.##"), " seconds");                
              
            Stream stream = req.GetRequestStream();

                byte[] buffer = new byte[1448]; //1500 is the MTU, 52 bytes needed for IP/TCP
                long read = 0;
                int pending = 0;

                do
                {
                    // The abort flag is checked before each chunk. Breaking out still reports 100
                    // and then reaches the abort handling below.
                    if (info.Aborted)
                    {                     
                      info.Log(LogLevel.Info, "Upload aborted");
                        break;
                    }

                    pending = file.Read(buffer, 0, buffer.Length);
                    stream.WriteTimeout = req.Timeout;
                    
                    if (pending > 0)
                    {
                        stream.Write(buffer, 0, pending);                        
                        read += pending;
                        // After 1448 of 2896 bytes this gives 50. An empty file reads 0 on the
                        // first pass, so this division is never reached.
                        int percentage = (int) Math.Round(100.0 * read / file.Length);
                        info.Progress(percentage);                        
                    }

                } while (pending > 0);

                
                // 100 is reported even after an abort, before the abort check runs.
                info.Progress(100);
                

                // The request is aborted and both streams are closed. Because the
                // UserAbortException is thrown from finally, it replaces any exception raised
                // while closing.
                if (info.Aborted)
                {
                    req.Abort();
                    try
                    {
                        stream.Close();
                        file.Close();
                    }
                    finally
                    {
                        throw new UserAbortException(info);
                    }
                }
                

                
                // Closing the request stream completes the body, and only after that can
                // GetResponse return the service's answer.
                stream.Close();
                file.Close();

                //Steam upload is done, lets get response
                info.Log(LogLevel.Info, "Beggining upload");
                HttpWebResponse response;
                
                try
                {
                    response = (HttpWebResponse)req.GetResponse();                    
                }
                catch (WebException ex)
                {                                                            
                    // Without a response only the status is known. With a response, the error body
                    // is parsed as SkyDriveError, tagged with the status and thrown as
                    // SkyDriveErrorException.
                    if (ex.Response == null)
                    {
                        throw new Exception("Request status: " + ex.Status);
                    }

                    response = (HttpWebResponse)ex.Response;

                    StreamReader errorReader = new StreamReader(response.GetResponseStream());
                    String resultJson = errorReader.ReadToEnd();
                    
                    SkyDriveError skyDriveError = JsonConvert.DeserializeObject<SkyDriveError>(resultJson);
                    skyDriveError.Status = ex.Status;

                    throw new SkyDriveErrorException(skyDriveError);

                }
                catch (Exception ex)
                {
                    throw new Exception("Error realizando la operacion", ex);
                }

                StreamReader reader = new StreamReader(response.GetResponseStream());
                String result = reader.ReadToEnd();

                SkyDriveRemoteObject resultObject = JsonConvert.DeserializeObject<SkyDriveRemoteObject>(result);
                               
                // The upload reply is used only for its id. The returned object comes from a
                // separate GET by that id.
                return this.GetObjectById(info, resultObject.Id);
            
        }


        /// <summary>
        /// Downloads the object's Source URL into localFile in chunks. FileMode.Create truncates an
        /// existing file first. If aborted, the partial file stays on disk after the streams are
        /// closed, and UserAbortException is thrown.
        /// </summary>
        public override void DownloadFile(TransactionInfo info, RemoteObject remoteObject, String localFile)
        {
            this.RefreshAuthentication(info);

            SkyDriveRemoteObject remote = (SkyDriveRemoteObject)remoteObject;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(remote.Source);
            // A timeout of -1 means the request waits without limit.
            req.Timeout = -1;
            req.Method = "GET";

            HttpWebResponse res = (HttpWebResponse)req.GetResponse();

            byte[] buffer = new byte[1448];
            long totalWrote = 0;
            int wrote = 0;

            Stream stream = res.GetResponseStream();
            FileStream fileStream = File.Open(localFile, FileMode.Create);

            long length = res.ContentLength;
            // When ContentLength is 0 nothing is copied; when it is unknown (-1) the body is
            // copied to its end without progress.
            if (length != 0)
            {
                do
                {
                    if (info.Aborted)
                    {
                        break;
                    }

                    // A read of 0 writes nothing and ends the loop.
                    wrote = stream.Read(buffer, 0, buffer.Length);
                    fileStream.Write(buffer, 0, wrote);

                    totalWrote += wrote;

                    if (length > 0)
                    {
                        // After 2896 of 5792 bytes this reports 50. Progress is skipped when the
                        // length is unknown (-1).
                        int percentage = (int)Math.Round((double)100 * totalWrote / length);
                        info.Progress(percentage);
                    }

                } while (wrote > 0);
            }
            fileStream.Close();
            stream.Close();
            res.Close();

            if (info.Aborted)
            {
                throw new UserAbortException(info);
            }

        }

        /// <summary>
        /// Looks the object up by path and downloads the first image whose type is Thumbnail.
        /// Returns false when the object has no image list or no thumbnail entry.
        /// </summary>
        public override bool DownloadThumbnail(TransactionInfo info, RemotePath remoteFile, string localFile)
        {
            this.RefreshAuthentication(info);

            SkyDriveRemoteObject remote = (SkyDriveRemoteObject)GetObject(info, remoteFile);
            if (remote.Images == null)
            {
                return false;
            }
            ImageInfo iInfo = null;

            for (uint i = 0; i < remote.Images.Length; i++)
            {
                if (remote.Images[i].Type == ImageType.Thumbnail)
                {
                    iInfo = remote.Images[i];
                    break;
                }
            }

            if (iInfo != null)
            {
                WebClient client = new WebClient();
                client.DownloadFile(iInfo.Source, localFile);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends PUT with a FileParams whose only set value is Name. Because nulls are ignored,
        /// only the properties that are set appear in the JSON. Returns the object as described in
        /// the reply.
        /// </summary>
        public RemoteObject RenameObject(TransactionInfo info, RemoteObject remoteFile, String name)
        {

            FileParams fileParams = new FileParams();
            fileParams.Name = name;
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
            String content = JsonConvert.SerializeObject(fileParams, Newtonsoft.Json.Formatting.None, settings);

            WebResponse response = putRequest(info, "/" + remoteFile.Id, content: content);
            StreamReader reader = new StreamReader(response.GetResponseStream());

            String resultJson = reader.ReadToEnd();

            info.Log(LogLevel.Trace, "Rename Response: ", resultJson);

            SkyDriveRemoteObject result = JsonConvert.DeserializeObject<SkyDriveRemoteObject>(resultJson);
            return result;
        }

        /// <summary>
        /// When the destination is the current parent, the move is done as a rename to newName.
        /// Otherwise the name must stay the same and a MOVE is sent with the destination id, so
        /// moving and renaming in one call throws InvalidOperationException.
        /// </summary>
        public override RemoteObject MoveObject(TransactionInfo info, RemoteObject remoteFile, RemoteObject destination, String newName)
        {
            SkyDriveRemoteObject remote = (SkyDriveRemoteObject)remoteFile;
            SkyDriveRemoteObject dest = (SkyDriveRemoteObject)destination;

            if (remote.ParentId == dest.Id)
            {
                return RenameObject(info, remoteFile, newName);                
            }
            else
            {
                if (remoteFile.Name != newName)
                {
                    throw new InvalidOperationException("SkyDrive can't move a file with a different name");
                }
                MoveCopyParams moveParams = new MoveCopyParams(destination.Id);
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                String content = JsonConvert.SerializeObject(moveParams, Newtonsoft.Json.Formatting.None, settings);
            
                
                HttpWebResponse httpResponse = moveRequest(info, "/" + remoteFile.Id, content: content);
                String responseString = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                info.Log(LogLevel.Trace, "Response: ", responseString);

                SkyDriveRemoteObject resultObject = JsonConvert.DeserializeObject<SkyDriveRemoteObject>(responseString);
            
                return resultObject;

            }
        }

        /// <summary>
        /// Copies with COPY to a different folder only. Copying into the same parent, or copying
        /// under a new name, throws InvalidOperationException before any request is sent.
        /// </summary>
        public override RemoteObject CopyObject(TransactionInfo info, RemoteObject remoteFile, RemoteObject destination, String newName)
        {
            SkyDriveRemoteObject remote = (SkyDriveRemoteObject)remoteFile;
            SkyDriveRemoteObject dest = (SkyDriveRemoteObject)destination;

            if (remote.ParentId == dest.Id)
            {                
                throw new InvalidOperationException("SkyDrive can't copy a file to the same folder it was");
            }
            else
            {                
                if (remoteFile.Name != newName)
                {
                    throw new InvalidOperationException("SkyDrive can't copy a file with a different name");
                }
                MoveCopyParams copyParams = new MoveCopyParams(destination.Id);
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                String content = JsonConvert.SerializeObject(copyParams, Newtonsoft.Json.Formatting.None, settings);
            
                HttpWebResponse httpResponse = copyRequest(info, "/" + remoteFile.Id, content: content);
                String responseString = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                info.Log(LogLevel.Trace, "Response: ", responseString);

                SkyDriveRemoteObject resultObject = JsonConvert.DeserializeObject<SkyDriveRemoteObject>(responseString);
            
                return resultObject;

            }
        }

        public override void DeleteObject(TransactionInfo info, RemoteObject remoteObject)
        {
            // The response body is read to its end and then discarded. Errors surface as
            // exceptions from simpleJsonRequest.
            HttpWebResponse httpResponse = deleteRequest(info, "/" + remoteObject.Id);
            new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();            
        }
    }
}
