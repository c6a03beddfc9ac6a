/*
 * Static client for an agent's server communication, plus local helpers for device identity,
 * folder ACLs, version strings and formatting. Nearly every server call goes through
 * SendJsonRequest. It posts JSON either to the v1 server URL with accessToken or to the v2 backend
 * URL with V2AuthToken, chosen by its v2 flag, and turns HTTP failures into WebException objects
 * that carry an AgentWebResponse. Authenticate must run first, because it fills the shared static
 * state (tokens, DeviceId, IsV2Backend, V2BackendUrl, install keys) that later calls read.
 * GetCurrentUserInfo then loads UserModel, whose TenantId and anonymization flag many uploads and
 * downloads depend on. When the tenant uses data anonymization, names are encrypted before upload
 * and decrypted after download through AgentGlobal.EncryptionKernel, and the v2 upload methods
 * report server throttling as a retry delay in seconds instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AFAgentServiceCommon.Exchange;
using DalneVia.Common;
using Entities;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;


namespace DalneVia.Helpers
{
    /// <summary>
    /// Every member is static, so the state held here is process-wide and is shared by every thread
    /// that calls in.
    /// </summary>
    public class UserHelper
    {
        #region Fields
        /// <summary>
        /// Backing field for UserModel. It stays null until GetCurrentUserInfo runs, and many
        /// methods below read UserModel.CurrentUser without a null check, so they depend on that
        /// call having succeeded first.
        /// </summary>
        private static AgentV2UserInfo userModel;
        /// <summary>
        /// v1 bearer token, set by DoAuthenticate and sent by SendJsonRequest only when its v2 flag
        /// is false; when null or empty, no Authorization header is added.
        /// </summary>
        private static string accessToken;

        public static int QueueTimerIntervalSec = 15;

        public static int TestCount;

        #endregion


        #region Constructor
        /// <summary>
        /// Runs before any static member is first used. It makes SharpZipLib decode zip entry names
        /// with code page 850, and it sets the v2 state to its idle values: not a v2 backend, no
        /// URL or token, and DateTime.MinValue for both lock times and the ping time, meaning
        /// nothing is locked and no ping has happened yet.
        /// </summary>
        static UserHelper()
        {
            ZipConstants.DefaultCodePage = 850;

            IsV2Backend = false;
            V2BackendUrl = "";
            V2AuthToken = "";
            V2FilesLockTime = DateTime.MinValue;
            V2StatisticLockTime = DateTime.MinValue;
            V2PingTime = DateTime.MinValue;
        }

        /// <summary>
        /// ServicePointManager settings are process-wide and affect connections opened after they
        /// change, so this belongs before the first request.
        /// </summary>
        public static void InitForHttps()
        {
            // Temp
            if (AgentGlobal.GetServerURL(true).ToLower().Contains("https://localhost:44300/"))
            {
                ServicePointManager.ServerCertificateValidationCallback =
                    (a, b, c, d) => d == SslPolicyErrors.None || (a is HttpWebRequest request && request.RequestUri.IsLoopback);
                return;
            }

            // Replaces the process-wide protocol choice with TLS 1.2 only; the loopback branch
            // above returns before this line, so in that case the default protocols stay in
            // effect.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        #endregion


        #region Properties
        public static AgentV2UserInfo UserModel
        {
            get { return userModel; }
            set { userModel = value; }
        }

        /// <summary>
        /// Server-assigned device number, set from the v1 token or from RegisterDeviceV2. While it
        /// is 0, SendJsonRequest omits the X-DeviceId header and GetCurrentDevice returns null.
        /// </summary>
        public static int DeviceId { get; set; }
        /// <summary>
        /// Local identifier from InitDeviceIdentifier. The same string instance is also the lock
        /// object for the file upload and delete calls, so it has to be non-null before they run,
        /// because lock on null throws ArgumentNullException.
        /// </summary>
        public static string DeviceIdentifier { get; set; }

        /// <summary>
        /// Looks the device up by DeviceId in the loaded user's device collection; returns null
        /// until authentication has set DeviceId and GetCurrentUserInfo has set UserModel.
        /// </summary>
        public static AgentV2UserDevice GetCurrentDevice()
        {
            if (DeviceId > 0 && UserModel != null)
                return UserModel.CurrentUser.Devices[DeviceId];

            return null;
        }
        #endregion

        #region Methods - users
        /// <summary>
        /// Loads UserModel from whichever backend authentication selected. The v2 endpoint returns
        /// the user info object itself, while v1 wraps it in a message whose Success and Info
        /// fields are checked, and either failure becomes a WebException. deviceName is sent only
        /// on the v1 path.
        /// </summary>
        public static void GetCurrentUserInfo(string deviceName)
        {
            if (IsV2Backend)
            {
                AgentV2DeviceRequest request = new AgentV2DeviceRequest
                {
                    DeviceId = DeviceId
                };
                userModel = SendJsonRequest<AgentV2UserInfo>("api/Agent/getCurrentUserInfo", request, true);
            }    
            else
            {
                AgentLoginEntity entity = new AgentLoginEntity
                {
                    DeviceIdentifier = DeviceIdentifier,
                    DeviceName = deviceName
                };

                AgentUserInfoResponseMessage result = SendJsonRequest<AgentUserInfoResponseMessage>("api/Agent/GetCurrentUserInfo", entity);
                if (!result.Success)
                    throw new WebException(result.Error);

                if (result.Info == null)
                    throw new WebException("UserModel couldn't init");

                userModel = result.Info;
            }
            
            // Runs on both paths so that ParsedSettings, read by LogHttpRequest among others,
            // matches the model just loaded.
            userModel.ParseDeviceSettings();
        }

        /// <summary>
        /// Always goes to the v2 backend with V2AuthToken, whatever IsV2Backend says, and returns
        /// the message without looking at its Success field.
        /// </summary>
        public static TenantInfoResponseMessage GetTenantInfo()
        {
            TenantInfoResponseMessage result = SendJsonRequest<TenantInfoResponseMessage>("api/WelsaTix/getData", null, true);


            return result;
        }

        #endregion


        #region Authenticate methods
        /// <summary>
        /// Turns a failed token request into an exception with readable server text. A body
        /// containing the stopped-app text becomes Exception("webappstopped"), which
        /// IsNoConnectionException recognizes. Otherwise the body is parsed as JSON, preferring
        /// error_description over error; for example
        /// {"error":"invalid_grant","error_description":"The credentials provided are incorrect"}
        /// yields a WebException with that description, which DoAuthenticate then matches. With no
        /// HTTP response, or with neither field set, the original exception comes back; a body that
        /// is not JSON makes JObject.Parse throw instead.
        /// </summary>
        private static Exception ProcessesAuthException(WebException ex)
        {
            HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
            if (httpResponse != null)
                using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string errorText = reader.ReadToEnd();
                    if (errorText.Contains("This web app is stopped"))
                        return new Exception("webappstopped");

                    JObject actError = JObject.Parse(errorText);
                    string str = (string)actError["error_description"];
                    if (String.IsNullOrEmpty(str))
                        str = (string)actError["error"];

                    if (!String.IsNullOrEmpty(str))
                        return new WebException(str);
                }


            return ex;
        }

        /// <summary>
        /// Password-grant token request posted as form data to the given URL (DoAuthenticate passes
        /// server + "/Token"). Free-text fields are URL-encoded, booleans go as lowercase
        /// "true"/"false", deviceType goes as the enum's ToString, and version is the executing
        /// assembly's four-part version. The response is handed out through the out parameter so
        /// that the caller can dispose it.
        /// </summary>
        private static AgentTokenResponse SendAuthRequest(string url, AgentTokenEntity entity, out HttpWebResponse response)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string strVersion = version.ToString();

            Byte[] bytes = null;
            HttpWebRequest request = CreateRequest(new Uri(url), false, "application/x-www-form-urlencoded; charset=utf-8");
            UTF8Encoding encoding = new UTF8Encoding();
            string postData = "grant_type=password" +
                              "&tempDecryptKey=" + WebUtility.UrlEncode(entity.tempDecryptKey) +
                              "&username=" + WebUtility.UrlEncode(entity.username) +
                              "&password=" + WebUtility.UrlEncode(entity.password) +
                              "&isPersistent=true" +
                              "&isAgent=true" +
                              "&isKeyLogin=" + entity.isKeyLogin.ToString().ToLower() +
                              "&isTempKeyLogin=" + entity.isTempKeyLogin.ToString().ToLower() +
                              "&deviceName=" + WebUtility.UrlEncode(entity.deviceName) +
                              "&deviceIdentifier=" + WebUtility.UrlEncode(entity.deviceIdentifier) +
                              "&macAddress=" + WebUtility.UrlEncode(entity.macAddress) +
                              "&systemUserName=" + WebUtility.UrlEncode(entity.systemUserName) +
                              "&deviceType=" + entity.deviceType +
                              "&version=" + strVersion;

            bytes = encoding.GetBytes(postData);
            // The body is written before the try block, so failures while opening the request
            // stream, such as a refused connection, escape unchanged and are not rewritten by
            // ProcessesAuthException.
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();

            string responseString;
            try
            {
                response = (HttpWebResponse)request.GetResponse();

                // HttpWebRequest already throws WebException for 4xx and 5xx statuses, so this
                // only rejects other non-200 results such as 204.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException("Response returned HttpStatusCode " + response.StatusCode);

                using (Stream stream = response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseString = reader.ReadToEnd();
                }


                return JsonConvert.DeserializeObject<AgentTokenResponse>(responseString);
            }
            catch (Exception ex)
            {
                responseString = ex.Message;
                // WebExceptions are rewritten into the server's error text. The one thrown by the
                // status check above has no Response, so ProcessesAuthException hands it back
                // unchanged; any other exception type is rethrown as is.
                if (ex is WebException)
                    throw ProcessesAuthException(ex as WebException);

                throw;
            }
        }

        /// <summary>
        /// Reads the whole body as text. A null response or a null stream both become a plain
        /// Exception("No web response"), a message IsNoConnectionException treats as a lost
        /// connection; in SendJsonRequest's catch, this is how failures that never got a response
        /// come out.
        /// </summary>
        private static string DecodeResponseStream(WebResponse response)
        {
            if (response == null)
                throw new Exception("No web response");

            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                    throw new Exception("No web response");

                StreamReader reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Caps error text at 150 characters so that messages and log lines stay short; for
        /// example, a 400-character HTML error page is reduced to its first 150 characters.
        /// </summary>
        private static string GetErrorFromResponse(string responseText, bool v2)
        {
            if (responseText.Length <= 150) return responseText;

            return responseText.Substring(0, 150);
        }

        /// <summary>
        /// Packs the HTTP status and the Retry-After seconds into an AgentWebResponse and attaches
        /// it as the exception's Response, which is where IsV2QueueDecline reads them back. Only
        /// the integer form of Retry-After is understood: "30" gives 30, while an HTTP-date value
        /// fails TryParse and leaves 0.
        /// </summary>
        private static WebException CreateWebException(HttpWebResponse response, string text, WebExceptionStatus exceptionStatus)
        {
            AgentWebResponse awr = new AgentWebResponse {StatusCode = response != null ? response.StatusCode : 0, RetryAfter = 0};
            if (response.Headers != null)
            {
                string retryAfter = response.Headers["Retry-After"];
                int iRetryAfter;

                if (!String.IsNullOrEmpty(retryAfter) && Int32.TryParse(retryAfter, out iRetryAfter))
                    awr.RetryAfter = iRetryAfter;
            }
                
            
            return new WebException($"WebException. Status: {awr.StatusCode}, Message: {text}", null, exceptionStatus,
                awr);
        }

        /// <summary>
        /// Writes a debug dump of one call to the "main" log, but only when the loaded user
        /// settings turn LogHttp on, so nothing is logged before GetCurrentUserInfo. Bodies for
        /// login-token and admin-credential URLs become "***", the Authorization header is masked
        /// whatever its casing, and the whole text is cut at 10000 characters.
        /// </summary>
        private static void LogHttpRequest(string url, WebHeaderCollection headers, string requestText,
            string responseText)
        {
            if (UserModel == null || UserModel.ParsedSettings == null || !UserModel.ParsedSettings.LogHttp) return;

            if (url.Contains("api/Login/") || url.Contains("CheckAdminCreds"))
            {
                requestText = "***";
                responseText = "***";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"DEBUG. Request to {url}");
            sb.AppendLine("Header:");
            for (int i = 0; i < headers.Count; i++)
            {
                string headerName = headers.GetKey(i);
                sb.AppendLine($"{headerName} = {(String.Equals(headerName, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : String.Join(",", headers.GetValues(i)))}");
            }
            sb.AppendLine("Body:");
            sb.AppendLine(requestText);
            sb.AppendLine("Response:");
            sb.AppendLine(responseText);


            string msg = sb.ToString();
            AgentGlobal.Log.AddLine(
                msg.Length > 10000 ? msg.Substring(0, 10000) : msg, "main");
        }
        /// <summary>
        /// Central JSON POST used by almost every server call. v2 chooses both the base URL and the
        /// token; the entity is serialized as the body and the reply is deserialized into TResult.
        /// Statuses 200 and 202 count as success, and every failure leaves as an exception built by
        /// CreateWebException, except when no response arrived at all (see the catch below).
        /// </summary>
        private static TResult SendJsonRequest<TResult>(string url, object entity, bool v2 = false)
        {
            if (File.Exists(@"D:\1.111"))
                throw new Exception(".welravex.com"); // with connection problems

            string agentURL = v2 ? V2BackendUrl : AgentGlobal.GetServerURL(true);

            if (!agentURL.EndsWith("/")) agentURL += "/";
            Byte[] bytes = null;

            Uri uri = new Uri(agentURL + url);

            // A null entity still produces a serialized object body instead of the JSON literal
            // null.
            if (entity == null)
                entity = new AgentEmptyEntity();

            HttpWebRequest request = CreateRequest(uri, false, "application/json; charset=utf-8");

            // Same v2 switch as the base URL: V2AuthToken for the v2 backend, accessToken
            // otherwise; an empty token sends no Authorization header.
            string token = v2 ? V2AuthToken : accessToken;
            if (!String.IsNullOrEmpty(token))
                request.Headers.Add("Authorization", "Bearer " + token);
            if (DeviceId > 0)
                request.Headers.Add("X-DeviceId", DeviceId.ToString());

            UTF8Encoding encoding = new UTF8Encoding();
            string postData = JsonConvert.SerializeObject(entity);
            bytes = encoding.GetBytes(postData);
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();

            string responseString;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    responseString = DecodeResponseStream(response);

                    // Error statuses already make GetResponse throw, so this catches other
                    // success-class codes such as 204. The WebException thrown here is raised
                    // inside the try, so it also passes through the catch below.
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Accepted)
                    {
                        string errorText = GetErrorFromResponse(responseString, v2);


                        throw CreateWebException(response, errorText,
                            WebExceptionStatus.UnknownError);
                    }

                    // Successful calls are logged only after the status check passes; failures are
                    // logged in the catch instead.
                    LogHttpRequest(agentURL + url, request.Headers, postData, responseString);

                    return JsonConvert.DeserializeObject<TResult>(responseString);
                }
            }
            catch (WebException exception)
            {
                // For HTTP error statuses the server's body becomes the message. When there is no
                // response at all, for example on a timeout or a DNS failure, DecodeResponseStream
                // throws Exception("No web response"), so the caller gets a plain Exception rather
                // than a WebException.
                responseString = DecodeResponseStream(exception.Response);
                if (String.IsNullOrEmpty(responseString))
                    responseString = (exception.Message ?? "");

                responseString = GetErrorFromResponse(responseString, v2);

                LogHttpRequest(agentURL + url, request.Headers, postData, responseString);
                // Keeps the original Status (Timeout, ProtocolError and so on) so that
                // IsNoConnectionException can classify it, while the status code and Retry-After
                // come from the server's response.
                throw CreateWebException(exception.Response as HttpWebResponse, responseString, exception.Status);
            }
        }




        /// <summary>
        /// v1 login. It builds the token request, posts it, and on success copies everything the
        /// token carries into the static state, including whether a v2 backend is in use.
        /// </summary>
        public static void DoAuthenticate(string server, string username, string password, string agentKey, bool useAgentkey,
            string deviceName, string macAddress, EDeviceType deviceType, bool isTempKey = false)
        {
            // Three modes follow from the flags. useAgentkey false sends username and password.
            // useAgentkey true sends the key as the username with isKeyLogin true. useAgentkey
            // true together with isTempKey sends an empty username and password, isKeyLogin false,
            // and the key in tempDecryptKey.
            AgentTokenEntity entity = new AgentTokenEntity
            {
                username = useAgentkey ? (isTempKey ? "" : agentKey) : username,
                password = useAgentkey ? "" : password,
                isKeyLogin = isTempKey ? false : useAgentkey,
                isTempKeyLogin = isTempKey,
                tempDecryptKey = isTempKey ? agentKey : "",
                deviceName = deviceName,
                deviceIdentifier = DeviceIdentifier,
                macAddress = macAddress,
                systemUserName = AgentGlobal.SystemUserName,
                deviceType = deviceType
            };

            AgentGlobal.Log.AddIterationOperLine(entity, false, "Authentication ...");
            HttpWebResponse response = null;
            try
            {
                AgentTokenResponse token = SendAuthRequest(server + "/Token", entity, out response);


                // String flags from the token are compared case-insensitively, so backendVersion
                // "V2" switches IsV2Backend on and takes V2BackendUrl from backendV2Url.
                // V2AuthToken is cleared here, so any v2 call needs AuthenticateV2 after this.
                accessToken = token.access_token;
                InvalidCredential = false;
                InstallKey = token.installKey;
                UninstallKey = token.uninstallKey;
                DeviceAdded = token.deviceAdded.ToLower() == "true";
                DeviceId = token.deviceId;
                ResyncKey = token.resyncKey.ToLower() == "true";
                IsV2Backend = token.backendVersion.ToLower() == "v2";
                V2BackendUrl = IsV2Backend ? token.backendV2Url : "";
                V2AuthToken = "";

                AgentGlobal.Log.AddIterationOperLine(entity, true, "Authentication Ok");
            }
            catch (Exception exception)
            {
                // Only these two exact server messages, in any casing, count as bad credentials; a
                // timeout or any other error leaves InvalidCredential false, which separates wrong
                // credentials from connection trouble. The exception is rethrown unchanged.
                InvalidCredential = exception.Message.ToLower() == "the credentials provided are incorrect"
                    || exception.Message.ToLower() == "your credentials don't belong to administrator";
                throw;
            }
            finally
            {
                // response stays null when the request failed before a response was assigned,
                // hence the null-conditional call.
                response?.Dispose();
            }
        }

        /// <summary>
        /// Rewinds seekable sources so that the whole stream is copied; a non-seekable stream is
        /// copied from its current position. Copying runs in 16 KB chunks until Read returns 0,
        /// which for a ZipInputStream marks the end of the current entry;
        /// UnpackBinaryResponseMessage relies on this to copy one entry per call.
        /// </summary>
        protected static void CopyStream(Stream source, Stream destination)
        {
            if (source.CanSeek)
                source.Seek(0, SeekOrigin.Begin);

            byte[] buffer = new byte[16384];
            int bytesCount;
            do
            {
                bytesCount = source.Read(buffer, 0, buffer.Length);
                if (bytesCount > 0)
                    destination.Write(buffer, 0, bytesCount);
            } while (bytesCount > 0);
        }

        #region V2
        /// <summary>
        /// Registers this machine's DeviceIdentifier with the v2 backend. The reply replaces
        /// InstallKey, UninstallKey, DeviceAdded, DeviceId and ResyncKey, overwriting what a v1
        /// login set. The call needs V2AuthToken, so it must follow AuthenticateV2.
        /// </summary>
        private static void RegisterDeviceV2(string deviceName, EDeviceType deviceType, string macAddress)
        {
            // The same new object is passed to the start and finish log calls so that both refer
            // to this one operation.
            object logIterItem = new object();
            AgentGlobal.Log.AddIterationOperLine(logIterItem, false, "Registering device V2 backend...");

            AgentV2RegisterDeviceRequest request = new AgentV2RegisterDeviceRequest
            {
                Identifier = DeviceIdentifier,
                Name = deviceName,
                DeviceType = deviceType,
                MacAddress = macAddress
            };

            AgentV2RegisterDeviceResponse answer =
                SendJsonRequest<AgentV2RegisterDeviceResponse>("api/Agent/registerDevice", request, true);

            InstallKey = answer.InstallKey;
            UninstallKey = answer.UninstallKey;
            DeviceAdded = answer.IsNewDeviceAdded;
            DeviceId = answer.DeviceId;
            ResyncKey = answer.ResyncKey;

            AgentGlobal.Log.AddIterationOperLine(logIterItem, true, "Registering device V2 backend Ok");
        }
        #endregion

        /// <summary>
        /// Login entry point. When a v2 URL is configured, password users first log in through v1
        /// only to get InstallKey, which then serves as the agent key for the v2 token, and the
        /// device is registered on v2. Otherwise it logs in through v1, and if the token announces
        /// a v2 backend, it gets a v2 token the same way but does not register the device, so
        /// DeviceId stays as the v1 token gave it.
        /// </summary>
        public static void Authenticate(string username, string password, string agentKey, bool useAgentkey,
            string deviceName, string macAddress, EDeviceType deviceType, bool isTempKey)
        {
            string backend2Url = AgentGlobal.GetServerURLV2();
            string server = AgentGlobal.GetServerURL(true);
            if (!String.IsNullOrEmpty(backend2Url))
            {
                IsV2Backend = true;
                V2BackendUrl = backend2Url;

                if (!useAgentkey)
                {
                    // Auth through v1, for registering device (we use installkey)
                    DoAuthenticate(server, username, password, agentKey, useAgentkey, deviceName,
                        macAddress, deviceType, isTempKey);
                    // Example: a password login sets InstallKey to "K", and AuthenticateV2 then
                    // runs with agentKey "K" through the agent-key endpoint. When the caller
                    // already uses an agent key, the v1 login is skipped entirely and accessToken
                    // keeps its earlier value.
                    useAgentkey = true;
                    agentKey = InstallKey;
                }

                // Auth through v2
                AuthenticateV2(username, password, agentKey, useAgentkey);

                // Register device
                RegisterDeviceV2(deviceName, deviceType, macAddress);
            }
            else
            {
                DoAuthenticate(server, username, password, agentKey, useAgentkey, deviceName,
                    macAddress, deviceType, isTempKey);
                // As a result, every call from Authenticate reaches AuthenticateV2 with
                // useAgentkey true.
                if (IsV2Backend)
                {
                    if (!useAgentkey)
                    {
                        useAgentkey = true;
                        agentKey = InstallKey;
                    }

                    AuthenticateV2(username, password, agentKey, useAgentkey);
                }
            }
        }

        /// <summary>
        /// Both calls in this class pass isGet false, so every request here is a POST. The 120000
        /// ms timeout applies to GetResponse and GetRequestStream.
        /// </summary>
        private static HttpWebRequest CreateRequest(Uri uri, bool isGet, string contentType)
        {
            HttpWebRequest r = WebRequest.Create(uri) as HttpWebRequest;
	        r.Timeout = 120000;
            r.Method = isGet ? "GET" : "POST";
            r.ContentType = contentType;
            return r;
        }

        /// <summary>
        /// A missing setting gives 10 seconds; a value that is not numeric makes Convert.ToInt32
        /// throw FormatException.
        /// </summary>
        public static int GetAutoRestartIntervalInSecond()
        {
            string value = AgentGlobal.AgentConfigurationManager.GetAppSetting("AutoRestartIntervalInSecond");

            if (value == null)
                return 10;

            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Fallback used while UserModel is not yet loaded.
        /// </summary>
        public static int GetAltitude()
        {
            if (UserModel != null)
                return UserModel.DriverAltitude;

            return 186200;
        }


        /// <summary>
        /// When set, TestStop throws; ExecInThread calls TestStop while it waits, so setting this
        /// aborts those waits.
        /// </summary>
        public static bool NeedStop { get; set; }

        /// <summary>
        /// Set by DoAuthenticate's message match or by AuthenticateV2 receiving an empty token, and
        /// cleared by each successful login.
        /// </summary>
        public static bool InvalidCredential { get; set; }

        /// <summary>
        /// Comes from the v1 token or from RegisterDeviceV2; Authenticate reuses it as the agent
        /// key for the v2 login.
        /// </summary>
        public static string InstallKey { get; set; }

        public static string UninstallKey { get; set; }

        /// <summary>
        /// When true, PublishCriticalError still logs locally but sends no report to the server.
        /// </summary>
        public static bool OfflineMode { get; set; }

        public static bool DeviceAdded { get; set; }
        public static bool ResyncKey { get;set; }

        public static bool IsV2Backend { get; set; }
        public static string V2BackendUrl { get; set; }
        public static string V2AuthToken { get; set; }
        /// <summary>
        /// DateTime.MinValue means no lock. SetV2FilesLockTime and SetV2StatisticLockTime move
        /// these forward, and AuthenticateV2 resets them.
        /// </summary>
        public static DateTime V2FilesLockTime { get; set; }
        public static DateTime V2StatisticLockTime { get; set; }
        /// <summary>
        /// Time of the last successful v2 store, delete, content upload or ping, updated by
        /// SetV2PingTime.
        /// </summary>
        public static DateTime V2PingTime { get; set; }

        /// <summary>
        /// Cooperative cancel flag. ExecInThread only sets BreakKey on timeout and never aborts the
        /// thread, so proc has to check it to stop early.
        /// </summary>
        public class ThreadBreaker
        {
            public ThreadBreaker()
            {
                BreakKey = false;
            }

            public bool BreakKey { get; set; }

        }

        /// <summary>
        /// Runs proc on a background thread and waits in 300 ms steps. It returns true when proc
        /// finishes in time and false on timeout, leaving the thread running with BreakKey set. An
        /// exception thrown by proc is captured and rethrown on the calling thread after the join.
        /// A timeout of 0 or less waits without limit.
        /// </summary>
        public static bool ExecInThread(string methodName, Action<ThreadBreaker> proc, int timeOutInSecond)
        {
            Exception threadExp  = null;
            ThreadBreaker breaker = new ThreadBreaker();
            Thread procThread = new Thread(() => {
                try
                {
                    proc(breaker);
                }
                catch (Exception ex)
                {
                    threadExp = ex;
                }
            });

            procThread.IsBackground = true;
            procThread.Start();

            int interval = 300;
            // Example: timeOutInSecond 1 gives 1000 ms; the counter drops to 700, 400, 100 and
            // then -200, so false comes back after about 1.2 s.
            int timeoutCounted = timeOutInSecond * 1000;

            while (!procThread.Join(interval))
            {
                if (timeoutCounted > 0)
                {
                    timeoutCounted -= interval;
                    if (timeoutCounted <= 0)
                    {
                        breaker.BreakKey = true;
                        return false;
                    }
                }

                // If NeedStop is set, the ApplicationException leaves the loop here while proc may
                // still be running.
                TestStop();
            }

            if (threadExp != null)
                throw threadExp;

            return true;
        }

        #endregion ni

        #region Methods - Files
        /// <summary>
        /// Encrypts each path segment separately, in place in the caller's list.
        /// </summary>
        private static void EncryptFileNameParts(List<string> parts)
        {
            for (int i = 0; i < parts.Count; i++)
                parts[i] = AgentGlobal.EncryptionKernel.EncryptString(parts[i]);

        }
        /// <summary>
        /// Under anonymization the caller's request is changed in place, so sending the same object
        /// again would encrypt already encrypted names.
        /// </summary>
        public static List<AgentStoreFileInfo> SendFileToServer(AgentFullFileInfoRequest request)
        {
            if (UserModel.CurrentUser.TenantDataAnonymization)
                foreach (var file in request.Files)
                {
                    EncryptFileNameParts(file.FileNameParts);
                    file.Authors = AgentGlobal.EncryptionKernel.EncryptString(file.Authors);
                }


            // v1 store and delete and v2 store and delete all lock this same string instance, so
            // at most one of those requests runs at a time, provided DeviceIdentifier is not
            // reassigned meanwhile.
            lock (DeviceIdentifier)
            {
                AgentStoreFileResponseMessage2 result =
                    SendJsonRequest<AgentStoreFileResponseMessage2>("api/Agent/StoreClientFile2", request);

                if (!result.Success)
                    throw new WebException(result.Error);

                return result.Info;
            }
        }

        public static List<AgentStoreFileInfo> DeleteFileFromServer(AgentFileIdRequest request)
        {
            lock (DeviceIdentifier)
            {
                AgentStoreFileResponseMessage2 result =
                    SendJsonRequest<AgentStoreFileResponseMessage2>("api/Agent/DeleteClientFile2", request);

                if (!result.Success)
                    throw new WebException(result.Error);

                return result.Info;
            }
        }


        /// <summary>
        /// message.Data holds a zip archive. The entries are copied one after another, in archive
        /// order, into a single byte array; an archive with no entries gives an empty array.
        /// </summary>
        private static byte[] UnpackBinaryResponseMessage(AgentBinaryResponseMessage message)
        {
            using (MemoryStream compressedStream = new MemoryStream(message.Data))
            using (ZipInputStream zipStream = new ZipInputStream(compressedStream))
            using (MemoryStream uncompressedStream = new MemoryStream())
            {
                ZipEntry zipEntry;
                do
                {
                    zipEntry = zipStream.GetNextEntry();
                    if (zipEntry != null)
                        CopyStream(zipStream, uncompressedStream);
                } while (zipEntry != null);

                return uncompressedStream.ToArray();
            }
        }

        /// <summary>
        /// Decrypts folder and file names in place, in the dictionary and the list the caller
        /// passed.
        /// </summary>
        private static void DecryptServerFiles(Dictionary<int, AgentFolderInfo> folders, List<AgentFileInfo> files)
        {
            foreach (var folder in folders)
                folder.Value.Name = AgentGlobal.EncryptionKernel.DecryptString(folder.Value.Name);
            
            
            foreach (var file in files)
                file.Name = AgentGlobal.EncryptionKernel.DecryptString(file.Name);
        }

        /// <summary>
        /// v1 file list. The reply is a zipped binary blob that AgentFileListResponseMessage
        /// decodes into folders keyed by id plus files, and names are decrypted when the tenant
        /// anonymizes data. UserModel must already be loaded.
        /// </summary>
        public static void GetServerFiles(out Dictionary<int, AgentFolderInfo> folders, out List<AgentFileInfo> files)
        {
            AgentDeviceInfo request = new AgentDeviceInfo();
            request.DeviceId = DeviceId;
            AgentBinaryResponseMessage result = 
                SendJsonRequest<AgentBinaryResponseMessage>("api/Agent/GetFileList3", request);

            if (!result.Success)
                throw new WebException(result.Error);

            byte[] uncompressedBytes = UnpackBinaryResponseMessage(result);

            AgentFileListResponseMessage response = new AgentFileListResponseMessage();
            response.FromByteArray(uncompressedBytes);
            folders = response.Folders;
            files = response.Files;


            if (UserModel.CurrentUser.TenantDataAnonymization)
                DecryptServerFiles(folders, files);
        }

        public static void PullActivity(AgentActivityInfo activity)
        {
            AgentResponseMessage result = 
                SendJsonRequest<AgentResponseMessage>("api/Agent/PullActivity", activity);

            if (!result.Success)
                throw new WebException(result.Error);
        }

        /// <summary>
        /// v2 call whose reply is ignored; failures show up only as exceptions.
        /// </summary>
        public static void SetSecuriryInfo(AgentSecurityInfo info)
        {
            SendJsonRequest<AgentResponseMessage>("api/Agent/updateAgentSecurityInfo", info, true);
        }

        /// <summary>
        /// Checkpoint for long operations: throws the disconnect message once NeedStop is set.
        /// </summary>
        public static void TestStop()
        {
            if (NeedStop)
                throw new ApplicationException(Resources.errDisconnectWas);
        }


        /// <summary>
        /// Tells the embedded browser control which IE emulation mode to use for this executable.
        /// The value is chosen from the installed control's major version, with 11001 for any
        /// version not listed, and is written under HKCU only when it differs. Every failure is
        /// swallowed, including a missing FeatureControl key, where OpenSubKey returns null.
        /// </summary>
        public static void SetWebBrowserIEVersion()
        {
            try
            {
                string appName = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";

                WebBrowser wb = new WebBrowser();
                int newVersion;
                switch (wb.Version.Major)
                {
                    case 7:
                        newVersion = 7000;
                        break;
                    case 8:
                        newVersion = 8888;
                        break;
                    case 9:
                        newVersion = 9999;
                        break;
                    case 10:
                        newVersion = 10001;
                        break;
                    default:
                        newVersion = 11001;
                        break;
                }

                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true);
                try
                {
                    object value = registryKey.GetValue(appName);
                    if (value == null || (int)value != newVersion)
                        registryKey.SetValue(appName, newVersion, RegistryValueKind.DWord);
                }
                finally
                {
                    registryKey.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends an exception report for this device to the current backend. Send failures are
        /// swallowed so that reporting an error never raises a second exception.
        /// </summary>
        public static void RegisterDeviceException(string email, string agentKey, string deviceName, Exception exception)
        {
            AgentDeviceException device = new AgentDeviceException();
            device.Email = email;
            device.AgentKey = agentKey;
            device.Device = deviceName;
            device.DeviceIdentifier = DeviceIdentifier;
            device.DateTime = DateTime.Now;
            device.Type = exception.GetType().FullName;
            device.Message = exception.Message;
            device.Details = exception.ToString();
            // For SQLite busy errors, the stack trace is also appended to Details.
            if (exception is SQLiteException 
                && (exception as SQLiteException).ResultCode == SQLiteErrorCode.Busy)
            {
                device.Details += "\r\n" + exception.StackTrace;
            }
            device.DeviceId = DeviceId;

            try
            {
                if (IsV2Backend)
                    SendJsonRequest<AgentResponseMessage>("api/Agent/registerDeviceException", device, true);
                else
                    SendJsonRequest<AgentResponseMessage>("api/Agent/RegisterDeviceException", device);
            }
            catch
            {}
        }

        /// <summary>
        /// Decides whether an error is worth reporting to the server: empty messages and the two
        /// listed server messages, matched in any casing, are not.
        /// </summary>
        private static bool IsRegisterException(Exception exception)
        {
            return !String.IsNullOrEmpty(exception.Message) 
                && !exception.Message.ToLower().Contains("settings have been changed")
                && !exception.Message.ToLower().Contains("agent connections are forbidden to this server");
        }

        /// <summary>
        /// Logs locally first; does nothing at all when no log exists, and reports to the server
        /// only for qualifying errors outside offline mode.
        /// </summary>
        public static void PublishCriticalError(string email, string agentKey, string deviceName, Exception exception, string process = "main")
        {
            if (AgentGlobal.Log == null) return;

            AgentGlobal.Log.PublishError(exception, false, process);

            if (IsRegisterException(exception) && !OfflineMode)
                RegisterDeviceException(email, agentKey, deviceName, exception);
        }

        /// <summary>
        /// Uses strict greater-than and base-1024 units, so 1024 gives "1024 b" and 1536 gives
        /// "1.50 Kb", with separators from the current culture's "n2" format.
        /// </summary>
        public static string FileSizeToString(long size)
        {
            const Int64 b = 1024 * 1024 * 1024;
            const Int64 mb = 1024 * 1024;
            const Int64 kb = 1024;
            if (size > b)
                return (size / (double)b).ToString("n2") + " Gb";
            if (size > mb)
                return (size / (double)mb).ToString("n2") + " Mb";
            if (size > kb)
                return (size / (double)kb).ToString("n2") + " Kb";
            return size + " b";
        }
        #endregion

        #region Methods - device info
        /// <summary>
        /// v1 call. LogHttpRequest masks both bodies because the URL contains CheckAdminCreds.
        /// </summary>
        public static bool CheckAdminCreds(string email, string password)
        {
            AgentLoginEntity entity = new AgentLoginEntity();
            entity.UserName = email;
            entity.Password = password;
            AgentBoolResponseMessage result =
                SendJsonRequest<AgentBoolResponseMessage>("api/Agent/CheckAdminCreds", entity);

            if (!result.Success)
                throw new WebException(result.Error);

            return result.Result;
        }

        /// <summary>
        /// v1 call for the tenant's content filters. It needs UserModel loaded and throws
        /// WebException when Success is false.
        /// </summary>
        public static List<AgentContentFilter> GetContentFilters()
        {
            AgentContentFiltersRequest request = new AgentContentFiltersRequest
            {
                TenantId = UserModel.CurrentUser.TenantId,
                WithoutAlwaysDecrypt = true
            };

            AgentContentFiltersResponseMessage result =
                SendJsonRequest<AgentContentFiltersResponseMessage>("api/Agent/GetContentFiltersNew", request);

            if (!result.Success)
                throw new WebException(result.Error);

            return result.Filters;
        }

        #endregion


        #region database methods
        /// <summary>
        /// Older upload format: Version 1 on the original endpoint. UploadFileContentEntries below
        /// sends Version 2 to the newer endpoint with the same request type.
        /// </summary>
        public static void UploadFilterContentEntries(AgentSendContentEntryRequest request)
        {
            request.Version = 1;
            AgentResponseMessage result =
                SendJsonRequest<AgentResponseMessage>("api/Agent/UploadFileContentEntries", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }

        /// <summary>
        /// Reports which content filters this device has finished processing; Success false becomes
        /// a WebException.
        /// </summary>
        public static void SendFiltersProcessed(List<int> filterIds)
        {
            AgentSendFiltersProcessedRequest request = new AgentSendFiltersProcessedRequest
            {
                DeviceId = DeviceId,
                FilterIds = filterIds
            };

            AgentResponseMessage result = 
                SendJsonRequest<AgentResponseMessage>("api/Agent/UpdateContentFiltersProcessed", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }





        public static void UploadFileContentEntries(AgentSendContentEntryRequest request)
        {
            request.Version = 2;
            AgentResponseMessage result =
                SendJsonRequest<AgentResponseMessage>("api/Agent/UploadFileContentEntriesNew", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }
        #endregion


        #region others
        /// <summary>
        /// v1 statistic upload, always sent as Version 1; UploadFileStatisticV2 sends the same
        /// request type to the v2 backend.
        /// </summary>
        public static void UploadFileStatistic(AgentSendStatisticRequest request)
        {
            request.Version = 1;
            AgentResponseMessage result =
                SendJsonRequest<AgentResponseMessage>("api/Agent/UploadFileStatistic", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }

        public static List<AgentStatisticChannel> GetStatisticChannels()
        {
            AgentStatisticChannelsRequest request = new AgentStatisticChannelsRequest
            {
                TenantId = UserModel.CurrentUser.TenantId
            };

            AgentStatisticChannelsResponseMessage result =
                SendJsonRequest<AgentStatisticChannelsResponseMessage>("api/Agent/GetStatisticChannels", request);

            if (!result.Success)
                throw new WebException(result.Error);

            return result.Channels;
        }

        /// <summary>
        /// Statistic rules for this tenant and device; like the other v1 getters, it throws
        /// WebException when Success is false.
        /// </summary>
        public static List<AgentStatisticRule> GetStatisticRules()
        {
            AgentStatisticRulesRequest request = new AgentStatisticRulesRequest()
            {
                TenantId = UserModel.CurrentUser.TenantId,
                DeviceId = DeviceId
            };

            AgentStatisticRulesResponseMessage result =
                SendJsonRequest<AgentStatisticRulesResponseMessage>("api/Agent/GetStatisticRules", request);

            if (!result.Success)
                throw new WebException(result.Error);

            return result.Rules;
        }

        #endregion


       
        /// <summary>
        /// v1 permission snapshot. The reply is a zipped binary blob decoded by
        /// AgentAllFolderPermissionsResponseMessage. Under anonymization, folder names and the user
        /// names in both Permissions and Securities are decrypted in place before returning.
        /// </summary>
        public static Dictionary<int, AgentFolderPermissionSet> GetAllFolderPermissions()
        {
            AgentAllFolderPermissionsRequest request = new AgentAllFolderPermissionsRequest
            {
                TenantId = UserModel.CurrentUser.TenantId,
                DeviceId = DeviceId
            };


            AgentBinaryResponseMessage result = SendJsonRequest<AgentBinaryResponseMessage>("api/Agent/GetAllFolderPermissions", request);

            if (!result.Success)
                throw new WebException(result.Error);

            byte[] uncompressedBytes = UnpackBinaryResponseMessage(result);
            AgentAllFolderPermissionsResponseMessage response = new AgentAllFolderPermissionsResponseMessage();
            response.FromByteArray(uncompressedBytes);

            if (UserModel.CurrentUser.TenantDataAnonymization)
                foreach (var folder in response.Folders)
                {
                    folder.Value.FolderName = AgentGlobal.EncryptionKernel.DecryptString(folder.Value.FolderName);
                    foreach (var permission in folder.Value.Permissions)
                        permission.UserName = AgentGlobal.EncryptionKernel.DecryptString(permission.UserName);
                    foreach (var security in folder.Value.Securities)
                        security.UserName = AgentGlobal.EncryptionKernel.DecryptString(security.UserName);
                }


            return response.Folders;
        }

        public static void UploadFolderPermissions(List<AgentFolderPermissionSet> folders)
        {
            foreach (var folder in folders)
            {
                // Splits on backslashes and drops empty pieces, so "\\\\srv\\share\\dir" becomes
                // ["srv","share","dir"] and "C:\\Data\\" becomes ["C:","Data"]. FolderName itself
                // stays plain text; only the parts and the user names are encrypted.
                folder.FolderNameParts = folder.FolderName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (UserModel.CurrentUser.TenantDataAnonymization)
                {
                    EncryptFileNameParts(folder.FolderNameParts);
                    foreach (var permission in folder.Permissions)
                        permission.UserName = AgentGlobal.EncryptionKernel.EncryptString(permission.UserName);
                    foreach (var security in folder.Securities)
                        security.UserName = AgentGlobal.EncryptionKernel.EncryptString(security.UserName);
                }
            }


            var request = new AgentSendFolderPermissionsRequest
            {
                TenantId = UserModel.CurrentUser.TenantId,
                DeviceId = DeviceId,
                Folders = folders
            };

            AgentResponseMessage result =
                SendJsonRequest<AgentResponseMessage>("api/Agent/UploadFolderPermissions", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }

        /// <summary>
        /// Reads the value from a named subkey under HKLM\Software. A missing subkey or value gives
        /// "". A 32-bit process on 64-bit Windows reads the redirected WOW6432Node view.
        /// </summary>
        private static string ReadDeviceIdentifierRegistry()
        {
            var key = Registry.LocalMachine.OpenSubKey("Software", false);
            key = key.OpenSubKey("Welravex");
            if (key != null)
                return key.GetValue("DeviceIdentifier", "") as string;
            return "";

        }

        /// <summary>
        /// Reads the copy kept in CommonApplicationData; a missing file gives "".
        /// FileShare.ReadWrite allows the read while another handle has the file open for writing,
        /// and the content is returned untrimmed.
        /// </summary>
        private static string ReadDeviceIdentifierFile()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!folder.EndsWith("\\")) folder += "\\";

            if (File.Exists(folder + "Identifier.Welravex"))
            {
                using (FileStream file = new FileStream(folder + "Identifier.Welravex", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(file))
                    return sr.ReadToEnd();
            }
            return "";
            
        }

        /// <summary>
        /// Needs write access to HKLM; CreateSubKey opens the subkey or creates it.
        /// </summary>
        private static void WriteDeviceIdentifierRegistry(string id)
        {
            var key = Registry.LocalMachine.OpenSubKey("Software", true);
            key.CreateSubKey("Welravex").SetValue("DeviceIdentifier", id);
        }

        private static void WriteDeviceIdentifierFile(string id)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!folder.EndsWith("\\")) folder += "\\";
            // FileMode.Create truncates any earlier content, so the file holds exactly id.
            using (FileStream file = new FileStream(folder + "Identifier.Welravex", FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(file))
                sw.Write(id);
        }

        /// <summary>
        /// Keeps the registry value and the file copy in step. If they differ, or the registry is
        /// empty, it prefers the registry value, then the file value, and otherwise a new GUID,
        /// then writes the winner to both places. Example: registry "" and file "abc" give "abc",
        /// which is written back to the registry; both empty gives a fresh GUID.
        /// </summary>
        public static void InitDeviceIdentifier()
        {
            string regKeyValue = ReadDeviceIdentifierRegistry();
            string fileKeyValue = ReadDeviceIdentifierFile();

            if (regKeyValue != fileKeyValue || String.IsNullOrEmpty(regKeyValue))
            {
                if (!String.IsNullOrEmpty(regKeyValue))
                    DeviceIdentifier = regKeyValue;
                else if (!String.IsNullOrEmpty(fileKeyValue))
                    DeviceIdentifier = fileKeyValue;
                else
                    DeviceIdentifier = Guid.NewGuid().ToString();
                WriteDeviceIdentifierRegistry(DeviceIdentifier);
                WriteDeviceIdentifierFile(DeviceIdentifier);
            }
            else
                DeviceIdentifier = regKeyValue;

        }

        /// <summary>
        /// Treats two times as equal when they match directly or differ by exactly the current
        /// local UTC offset in either direction. With an offset of +2 h, 10:00 and 12:00 compare
        /// equal.
        /// </summary>
        public static bool DateTimeIsEqual(DateTime date1, DateTime date2)
        {
            var diff = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            return date1 == date2 ||
                   ((date1 + diff == date2) || (date1 == date2 + diff));
        }

        public static void UploadDrives(List<AgentDriveInfo> drives)
        {
            AgentSendDrivesRequest request = new AgentSendDrivesRequest
            {
                TenantId = UserModel.CurrentUser.TenantId,
                DeviceId = DeviceId,
                Drives = drives
            };

            AgentResponseMessage result =
                SendJsonRequest<AgentResponseMessage>("api/Agent/UploadDrives", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }

        public static void SendAccessControlCalculated()
        {
            AgentAccessControlCalculated request = new AgentAccessControlCalculated
            {
                DeviceId = DeviceId
            };

            AgentResponseMessage result =
                SendJsonRequest<AgentResponseMessage>("api/Agent/SetAccessControlCalculated", request);

            if (!result.Success)
                throw new WebException(result.Error);
        }


        /// <summary>
        /// Win32 call that resolves a binary SID to an account name on the given system, where null
        /// means the local machine.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LookupAccountSid", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountSid(string lpSystemName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid, StringBuilder lpName, ref uint cchName,
            StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        /// <summary>
        /// Returns only the account name, without the domain. The StringBuilders start small; when
        /// the first call fails with error 122 (insufficient buffer), they are grown to the sizes
        /// the call reported and the call is repeated. Any other failure, or a second failure,
        /// returns the SID string itself.
        /// </summary>
        private static string SidToUserName(string sid, string deviceName)
        {
            StringBuilder name = new StringBuilder();
            uint cchName = (uint)name.Capacity;
            StringBuilder referencedDomainName = new StringBuilder();
            uint cchReferencedDomainName = (uint)referencedDomainName.Capacity;

            var identity = new System.Security.Principal.SecurityIdentifier(sid);
            byte[] sidData = new byte[identity.BinaryLength];
            identity.GetBinaryForm(sidData, 0);

            const int ERROR_INSUFFICIENT_BUFFER = 122;
            SID_NAME_USE sidUse;
            if (!LookupAccountSid(deviceName,sidData, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out sidUse))
            {
                if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    name.EnsureCapacity((int)cchName);
                    referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
                    if (!LookupAccountSid(deviceName, sidData, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out sidUse))
                        return sid;
                }
                else
                    return sid;
            }

            return name.ToString();
        }

        /// <summary>
        /// Lists the explicit (non-inherited) access rules of a folder, merged per account name and
        /// allow/deny pair. The drive root picks the machine used for SID lookup: "C:\\Data\\x"
        /// gives key "c:", and an unknown drive means the local machine. Rights bits are mapped as
        /// ChangePermissions to full access, Delete to change, ExecuteFile to both read-and-execute
        /// and folder content, ReadData to read and WriteData to write, and later rules for the
        /// same pair OR into the earlier entry.
        /// </summary>
        public static List<AgentFolderSecurity> GetFolderSecurities(string folderName, Dictionary<string, string> devicesDictionary)
        {
            var result = new List<AgentFolderSecurity>();
            try
            {
                var drive = Path.GetPathRoot(folderName).ToLower().TrimEnd('\\');
                var targetDevice = devicesDictionary.ContainsKey(drive) ? devicesDictionary[drive] : null;
                var security = Directory.GetAccessControl(folderName + "\\", AccessControlSections.Access);
                var rules = security.GetAccessRules(true, false, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule item in rules)
                {
                    var userName = SidToUserName(item.IdentityReference.Value, targetDevice);
                    var allow = item.AccessControlType == AccessControlType.Allow;
                    var securityInfo = result.Where(s => s.UserName == userName && s.Allow == allow).FirstOrDefault();
                    if (securityInfo != null)
                    {
                        securityInfo.FullAccessEnabled |= (item.FileSystemRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions;
                        securityInfo.ChangeEnabled |= (item.FileSystemRights & FileSystemRights.Delete) == FileSystemRights.Delete;
                        securityInfo.ReadAndExecuteEnabled |= (item.FileSystemRights & FileSystemRights.ExecuteFile) == FileSystemRights.ExecuteFile;
                        securityInfo.FolderContentEnabled |= (item.FileSystemRights & FileSystemRights.ExecuteFile) == FileSystemRights.ExecuteFile;
                        securityInfo.ReadEnabled |= (item.FileSystemRights & FileSystemRights.ReadData) == FileSystemRights.ReadData;
                        securityInfo.WriteEnabled |= (item.FileSystemRights & FileSystemRights.WriteData) == FileSystemRights.WriteData;
                    }
                    else
                    {
                        securityInfo = new AgentFolderSecurity();
                        securityInfo.UserName = userName;
                        securityInfo.Allow = allow;
                        securityInfo.FullAccessEnabled = (item.FileSystemRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions;
                        securityInfo.ChangeEnabled = (item.FileSystemRights & FileSystemRights.Delete) == FileSystemRights.Delete;
                        securityInfo.ReadAndExecuteEnabled = (item.FileSystemRights & FileSystemRights.ExecuteFile) == FileSystemRights.ExecuteFile;
                        securityInfo.FolderContentEnabled = (item.FileSystemRights & FileSystemRights.ExecuteFile) == FileSystemRights.ExecuteFile;
                        securityInfo.ReadEnabled = (item.FileSystemRights & FileSystemRights.ReadData) == FileSystemRights.ReadData;
                        securityInfo.WriteEnabled = (item.FileSystemRights & FileSystemRights.WriteData) == FileSystemRights.WriteData;
                        securityInfo.SpecialEnabled = false;

                        result.Add(securityInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Over-long paths and invalid path arguments are swallowed, returning what was
                // collected so far, which may be nothing; other errors are logged with the folder
                // name and rethrown.
                if (!(ex is PathTooLongException) && !(ex is ArgumentException))
                {
                    AgentGlobal.Log.AddLine("Exception for folder: " + folderName, "main");
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether an error means the server could not be reached. For WebException it
        /// checks timeout, connect and name-resolution statuses, then "timeout" in the message; for
        /// any other exception it searches the lowercase message for a fixed list of fragments,
        /// including "webappstopped" and "no web response" produced by this class.
        /// </summary>
        public static bool IsNoConnectionException(Exception ex)
        {
            if (ex is WebException)
            {
                var status = ((WebException)ex).Status;
                var result = status == WebExceptionStatus.Timeout ||
                    status == WebExceptionStatus.ConnectFailure ||
                    status == WebExceptionStatus.NameResolutionFailure;

                if (!result)
                    result = ex.Message.ToLower().Contains("timeout");

                return result;
            }

            var msg = ex.Message.ToLower();

            return msg.Contains(".welravex.com") ||
                   msg.Contains("nameresolutionfailure") ||
                   msg.Contains("socketexception") ||
                   msg.Contains("unable to connect") ||
                   msg.Contains("webappstopped") ||
                   msg.Contains("ssl/tls") ||
                   msg.Contains("agent is locked") ||
                   msg.Contains("no web response") ||
                   msg.Contains("one usage of each socket address") ||
                   msg.Contains("operation on a socket could not be performed");
        }

        public static string GetUrlDomain(string url)
        {
            url = url.ToLower()
                .Replace("https://", "")
                .Replace("http://", "")
                .Replace("www.", "")
                .Replace("%", "")
                .TrimStart('/');
            var slashPos = url.IndexOf("/");
            if (slashPos >= 0)
                url = url.Remove(slashPos);
            return url;
        }

        private static int[] PrepareVersion(string value)
        {
            var splitted = value.Split(new[]{"."}, StringSplitOptions.RemoveEmptyEntries);
            if (splitted.Length > 4)
                Array.Resize(ref splitted, 4);
            for (int i = 0; i < splitted.Length; i++)
            {
                int j = 0;
                for (; j < splitted[i].Length && char.IsDigit(splitted[i][j]); j++)
                {
                }
                if (j < splitted[i].Length)
                { 
                    // mask like 4.4.0.0 beta
                    splitted[i] = splitted[i].Remove(j);
                }
            }

            return splitted.Select(p => int.Parse(p)).ToArray();
        }

        public static int CompareVersions(string version1, string version2, bool withoutLast = false)
        {
            if (String.IsNullOrEmpty(version1) || String.IsNullOrEmpty(version2))
                throw new Exception($"Invalid Invalid versions: {version1}, {version2}");

            int[] version1Parts = PrepareVersion(version1);
            int[] version2Parts = PrepareVersion(version2);
            if (version1Parts.Length != 4 || version2Parts.Length != 4)
                throw new Exception($"Invalid Invalid versions: {version1}, {version2}");

            int maxParts = withoutLast ? 3 : 4;
            for (int i = 0; i < maxParts; i++)
            {
                int partDiff = version1Parts[i] - version2Parts[i];
                if (partDiff != 0)
                    return partDiff;
            }
            return 0;
        }

        /// <summary>
        /// Fills in tenant and device from the current state before sending, so UserModel must be
        /// loaded.
        /// </summary>
        public static void SendCpuUsageRequest(AgentSendCpuUsageRequest request)
        {
            request.TenantId = userModel.CurrentUser.TenantId;
            request.DeviceId = DeviceId;

            AgentResponseMessage result = SendJsonRequest<AgentResponseMessage>("api/Agent/SendCpuUsage", request);
            if (!result.Success)
                throw new WebException(result.Error);
            
        }

        /// <summary>
        /// Logs free disk space on the application's drive and the database file size in whole MB
        /// (integer division); any error, such as a missing database file, is swallowed.
        /// </summary>
        public static void PrintFreeSpace()
        {
            try
            {
                DriveInfo info = new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
                long freeBytes = info.AvailableFreeSpace;
                FileInfo databaseFile = new FileInfo(SQLLiteHelper.GetDatabaseFileName());
                AgentGlobal.Log.AddLine(
                    $"Free space (Mb): {freeBytes/1024/1024}, Database size (Mb): {databaseFile.Length/1024/1024}", "main");
            }
            catch
            {                
            }
        }

        /// <summary>
        /// Splits on every backslash without dropping empty pieces, so each segment, including the
        /// empty ones a UNC prefix creates, goes through the cipher separately and the separators
        /// are kept.
        /// </summary>
        public static string DecryptFullFileName(string fileName)
        {
            var splitted = fileName.Split(new[] {'\\'});
            for (int i = 0; i < splitted.Length; i++)
                splitted[i] = AgentGlobal.EncryptionKernel.DecryptString(splitted[i]);
            return string.Join("\\", splitted);
        }
        public static string EncryptFullFileName(string fileName)
        {
            var splitted = fileName.Split(new[] {'\\'});
            for (int i = 0; i < splitted.Length; i++)
                splitted[i] = AgentGlobal.EncryptionKernel.EncryptString(splitted[i]);
            return string.Join("\\", splitted);
        }

        /// <summary>
        /// v1 on-the-fly entries. The unzipped payload is an Int32 count followed, for each file,
        /// by a length-prefixed BinaryReader string, an Int32 filter count and that many Int32
        /// filter ids. A repeated file name makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, List<int>> GetAllFileOnFlyEntries()
        {
            AgentDeviceInfo request = new AgentDeviceInfo();
            request.DeviceId = DeviceId;

            AgentBinaryResponseMessage result =
                SendJsonRequest<AgentBinaryResponseMessage>("api/Agent/GetAllFileOnFlyEntriesNew", request);
            if (!result.Success)
                throw new WebException(result.Error);

            byte[] uncompressedBytes = UnpackBinaryResponseMessage(result);

            var dict = new Dictionary<string, List<int>>();
            using (MemoryStream ms = new MemoryStream(uncompressedBytes))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string fileName = reader.ReadString();

                    var filters = new List<int>();
                    var filterCount = reader.ReadInt32();
                    for (int k=0; k<filterCount; k++)
                    {
                        filters.Add(reader.ReadInt32());
                    }

                    dict.Add(fileName, filters);
                }
            }

            return dict;
        }

    

        /// <summary>
        /// True only for UNC paths starting with two backslashes; mapped network drives are not
        /// detected.
        /// </summary>
        public static bool IsNetworkFile(string fileName)
        {
            return fileName.StartsWith(@"\\");
        }

        /// <summary>
        /// v1 progress report stamped with the current DeviceId; Success false becomes a
        /// WebException.
        /// </summary>
        public static void SendProgressRequest(AgentProgressRequest request)
        {
            request.DeviceId = DeviceId;
            AgentResponseMessage result = SendJsonRequest<AgentResponseMessage>("api/Agent/SendProgressRequest", request);
            if (!result.Success)
                throw new WebException(result.Error);                    

        }









        /// <summary>
        /// Fetches pending server-side data requests for this device from the v2 backend.
        /// </summary>
        public static List<AgentServerRequest> GetServerRequests()
        {
            AgentV2DeviceRequest request = new AgentV2DeviceRequest {DeviceId = DeviceId};

            return SendJsonRequest<List<AgentServerRequest>>("api/Agent/getDataRequests", request, true);
        }

        public static void SendServerRequestsResult(AgentV2ServerRequestResultRequest request)
        {
            request.DeviceId = DeviceId; // Should always be set to DeviceId value stored in UserHelper
            SendJsonRequest<AgentV2EmptyResponse>("api/Agent/sendDataRequestsResult", request, true);
        }



        #region V2

        /// <summary>
        /// Gets V2AuthToken, using the agent-key endpoint or the email/password endpoint. On
        /// success it clears InvalidCredential and resets the lock and ping times so the v2 queues
        /// can send at once; the two login URLs contain "api/Login/", so their bodies are masked in
        /// the HTTP log.
        /// </summary>
        public static void AuthenticateV2(string userName, string password,
            string agentKey, bool useAgentkey)
        {
            object logIterItem = new object();
            AgentGlobal.Log.AddIterationOperLine(logIterItem, false, "Authentication V2 backend...");
            AgentV2TokenResponse answer;

            if (useAgentkey)
            {
                AgentV2TokenByKeyRequest request = new AgentV2TokenByKeyRequest
                {
                    AgentKey = agentKey
                };
                answer = SendJsonRequest<AgentV2TokenResponse>("api/Login/token/byAgentKey", request, true);
            }
            else
            {
                AgentV2TokenByEmailRequest request = new AgentV2TokenByEmailRequest
                {
                    Email = userName,
                    Password = password
                };
                answer = SendJsonRequest<AgentV2TokenResponse>("api/Login/token", request, true);
            }

            // The backend may fill either Token or AccessToken; Token wins when both are set, and
            // an empty result counts as bad credentials.
            V2AuthToken = !String.IsNullOrEmpty(answer.Token) ? answer.Token : answer.AccessToken;
            if (string.IsNullOrEmpty(V2AuthToken))
            {
                InvalidCredential = true;
                throw new Exception("The credentials provided are incorrect");
            }

            InvalidCredential = false;
            V2FilesLockTime = DateTime.MinValue;
            V2StatisticLockTime = DateTime.MinValue;
            V2PingTime = DateTime.MinValue;

            AgentGlobal.Log.AddIterationOperLine(logIterItem, true, "Authentication V2 backend Ok");
        }

        /// <summary>
        /// Temporary-key login for decryption. It forces v2 mode with the configured v2 URL, but
        /// unlike AuthenticateV2 it leaves InvalidCredential and the lock times untouched.
        /// </summary>
        public static void AuthenticateDecryptorV2(string tempKey)
        {
            IsV2Backend = true;
            V2BackendUrl = AgentGlobal.GetServerURLV2();

            AgentV2TokenResponse answer;

            AgentV2TokenByTempKeyRequest request = new AgentV2TokenByTempKeyRequest
            {
                TempKey = tempKey
            };
            answer = SendJsonRequest<AgentV2TokenResponse>("api/Login/token/byTempKey", request, true);

            V2AuthToken = !String.IsNullOrEmpty(answer.Token) ? answer.Token : answer.AccessToken;
            if (string.IsNullOrEmpty(V2AuthToken))
            {
                throw new Exception("The temporary key provided is incorrect");
            }
        }

        /// <summary>
        /// Recognizes a throttling reply, HTTP 425 or 429, from the AgentWebResponse that
        /// SendJsonRequest attaches. lockDuration is the server's Retry-After seconds, or 120 when
        /// none was given, so a 429 without the header returns true with 120.
        /// </summary>
        public static bool IsV2QueueDecline(WebException exception, out int lockDuration)
        {
            lockDuration = 0;
            if (exception.Response is AgentWebResponse)
            {
                AgentWebResponse resp = exception.Response as AgentWebResponse;
                lockDuration = resp.RetryAfter > 0 ? resp.RetryAfter : 120;
                return resp.StatusCode == (HttpStatusCode)425 ||    // TooEarly
                       resp.StatusCode == (HttpStatusCode)429;      // TooManyRequests
            }

            return false;
        }

        /// <summary>
        /// Records the last successful v2 contact.
        /// </summary>
        private static void SetV2PingTime()
        {
            V2PingTime = DateTime.Now;
        }
        /// <summary>
        /// Returns 0 and the server's upload time on success. On a throttling reply it returns the
        /// lock duration in seconds, with sendTime null; other errors are rethrown.
        /// </summary>
        public static int SendFileToServerV2(AgentFullFileInfoRequest request, out DateTime? sendTime)
        {
            lock (DeviceIdentifier)
            {
                try
                {
                    AgentV2StoreFileResponse result =
                        SendJsonRequest<AgentV2StoreFileResponse>("api/Agent/storeFiles", request, true);

                    sendTime = result.UploadedTime;
                    SetV2PingTime();

                    return 0;
                }
                catch (WebException exception)
                {
                    if (IsV2QueueDecline(exception, out int lockDuration))
                    {
                        sendTime = null;
                        return lockDuration;
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Same contract as SendFileToServerV2. Here the lock sits inside the try, so it is
        /// released before throttling is inspected.
        /// </summary>
        public static int DeleteFileFromServerV2(AgentV2DeleteFilesRequest request, out DateTime? sendTime)
        {
            try
            {
                lock (DeviceIdentifier)
                {
                    AgentV2StoreFileResponse result =
                        SendJsonRequest<AgentV2StoreFileResponse>("api/Agent/deleteFiles", request, true);

                    sendTime = result.UploadedTime;
                    SetV2PingTime();

                    return 0;
                }
            }
            catch (WebException exception)
            {
                if (IsV2QueueDecline(exception, out int lockDuration))
                {
                    sendTime = null;
                    return lockDuration;
                }

                throw;
            }
        }

        /// <summary>
        /// Same 0-or-lock-seconds contract as the store and delete calls, but without taking the
        /// DeviceIdentifier lock.
        /// </summary>
        public static int UploadFileContentEntriesV2(AgentV2SendContentEntryRequest request, out DateTime? sendTime)
        {
            try
            {
                AgentV2StoreFileResponse result =
                    SendJsonRequest<AgentV2StoreFileResponse>("api/Agent/storeFilesMonitorEntries", request, true);

                sendTime = result.UploadedTime;
                SetV2PingTime();

                return 0;
            }
            catch (WebException exception)
            {
                if (IsV2QueueDecline(exception, out int lockDuration))
                {
                    sendTime = null;
                    return lockDuration;
                }

                throw;
            }
        }

        /// <summary>
        /// Returns only the Items of the reply; the v2 getters here read the body directly because
        /// there is no Success field to check.
        /// </summary>
        public static List<AgentV2GetFilesItem> SendGetFilesInfoV2(AgentV2GetFilesInfoRequest request)
        {
            return SendJsonRequest<AgentV2GetFilesInfoResponse>("api/Agent/getFilesInfo", request, true).Items;
        }

        public static void SendDeviceInfoV2(AgentV2SendDeviceInfoRequest request)
        {
            SendJsonRequest<AgentV2EmptyResponse>("api/Agent/storeDeviceInfo", request, true);
        }

        public static void UpdateSourceTypesFoldersV2(AgentV2UpdateSourceTypesFoldersRequest request)
        {
            SendJsonRequest<AgentV2EmptyResponse>("api/Agent/updateSourceTypesFolders", request, true);
        }

        /// <summary>
        /// A successful ping updates V2PingTime; a failure throws before that update.
        /// </summary>
        public static void PingV2()
        {
            var request = new AgentV2DeviceRequest {DeviceId = DeviceId};
            SendJsonRequest<AgentV2EmptyResponse>("api/Agent/ping", request, true);

            SetV2PingTime();
        }

        /// <summary>
        /// Locks file uploads until now plus sec seconds: passing the 120 from IsV2QueueDecline
        /// locks them for two minutes.
        /// </summary>
        public static void SetV2FilesLockTime(int sec)
        {
            V2FilesLockTime = DateTime.Now.AddSeconds(sec);
        }
        
        public static void SetV2StatisticLockTime(int sec)
        {
            V2StatisticLockTime = DateTime.Now.AddSeconds(sec);
        }

        /// <summary>
        /// Same statistic request type as v1, always Version 1, sent to the v2 endpoint.
        /// </summary>
        public static void UploadFileStatisticV2(AgentSendStatisticRequest request)
        {
            request.Version = 1;
            SendJsonRequest<AgentV2EmptyResponse>("api/Agent/uploadFileStatistic", request, true);
        }

        public static void SendProgressRequestV2(AgentProgressRequest request)
        {
            request.DeviceId = DeviceId;
            SendJsonRequest<AgentResponseMessage>("api/Agent/updateDeviceCurrentState", request, true);
        }

        /// <summary>
        /// Reports to the v2 backend that sending attempts were exceeded, stamped with the current
        /// DeviceId.
        /// </summary>
        public static void SendFailedCommitV2(AgentV2SendFailedCommitRequest request)
        {
            request.DeviceId = DeviceId;
            SendJsonRequest<AgentResponseMessage>("api/Agent/numberOfSendingAttemptsExceeded", request, true);
        }


        /// <summary>
        /// Reads all folders and then all files in pages of 10000, passing the last received Id as
        /// StartId for the next page. Paging stops at the first page shorter than 10000, so an
        /// exact multiple costs one extra empty request. A repeated folder Id makes Dictionary.Add
        /// throw.
        /// </summary>
        public static void GetServerFilesV2(out Dictionary<int, AgentFolderInfo> folders, out List<AgentFileInfo> files)
        {
            const int pageSize = 10000;
            AgentV2GetAllFoldersRequest requestFolders = new AgentV2GetAllFoldersRequest
            {
                DeviceId = DeviceId,
                PortionSize = pageSize
            };

            AgentV2GetAllFilesRequest requestFiles = new AgentV2GetAllFilesRequest
            {
                DeviceId = DeviceId,
                PortionSize = pageSize
            };

            folders = new Dictionary<int, AgentFolderInfo>();
            AgentV2GetAllFoldersResponse responseFolders;
            do
            {
                responseFolders =
                SendJsonRequest<AgentV2GetAllFoldersResponse>("api/Agent/getFolders", requestFolders, true);
                foreach (var folder in responseFolders.Items)
                {
                    folders.Add(folder.Id, folder);
                }

                if (responseFolders.Items.Count > 0)
                    requestFolders.StartId = responseFolders.Items[responseFolders.Items.Count - 1].Id;
            } while (responseFolders.Items.Count >= pageSize);

            files = new List<AgentFileInfo>();
            AgentV2GetAllFilesResponse responseFiles;
            do
            {
                responseFiles =
                SendJsonRequest<AgentV2GetAllFilesResponse>("api/Agent/getFiles", requestFiles, true);
                files.AddRange(responseFiles.Items);

                if (responseFiles.Items.Count > 0)
                    requestFiles.StartId = responseFiles.Items[responseFiles.Items.Count - 1].Id;
            } while (responseFiles.Items.Count >= pageSize);
        }

        /// <summary>
        /// Fetches one rule file per request and insists that the answer holds exactly that file
        /// id; anything else throws. The Data it returns is base64 text.
        /// </summary>
        private static string GetClassifierRulesBinary(string fileId)
        {

            AgentV2ClassifierRulesFilesRequest request = new AgentV2ClassifierRulesFilesRequest { DeviceId = DeviceId };
            request.FileIds.Add(fileId);
            AgentV2ClassifierRulesFilesAnswer answer = SendJsonRequest<AgentV2ClassifierRulesFilesAnswer>("api/Agent/getClassifierRulesFiles", request, true);

            if (answer.Items.Count == 1 && answer.Items[0].FileId == fileId)
                return answer.Items[0].Data;
            else
                throw new Exception("Rule ids are not same");
        }

        /// <summary>
        /// Decodes only the first zip entry as text, with StreamReader's default UTF-8 and BOM
        /// detection; an archive with no entries throws.
        /// </summary>
        private static string UnpackSingleEntryZippedStream(Stream source)
        {
            source.Seek(0L, SeekOrigin.Begin);
            using (MemoryStream ms = new MemoryStream())
            using (ZipInputStream zipStream = new ZipInputStream(source))
            using (StreamReader sr = new StreamReader(ms))
            {
                // Need just for 1 entry, so do not cycle
                if (zipStream.GetNextEntry() != null)
                {
                    zipStream.CopyTo(ms);
                    ms.Seek(0L, SeekOrigin.Begin);
                    return sr.ReadToEnd();
                }
                else
                    throw new Exception("Zip is empty");              
                
            }
        }

        /// <summary>
        /// Sends one server request per rule that has a FileId; rules without one keep their Text.
        /// filter.Rules must be non-null, which GetClassifiersV2 ensures before calling.
        /// </summary>
        private static void DecodeClassifierZippedStream(List<AgentV2Classifier> filters)
        {
            // Decodes zipped rule texts from base64
            foreach (var filter in filters)
            {
                foreach (var rule in filter.Rules.Where(r => r.FileId != null))
                {
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(GetClassifierRulesBinary(rule.FileId)), false))
                        rule.Text = UnpackSingleEntryZippedStream(ms);                        
                }
            }
        }

        /// <summary>
        /// Loads the v2 classifiers and normalizes them. Missing collections become empty lists,
        /// and missing enums get AnyRule and OriginalExternal defaults. Folder classifiers get a
        /// FolderName, and finally each rule's zipped text is downloaded and unpacked.
        /// </summary>
        public static List<AgentV2Classifier> GetClassifiersV2()
        {
            AgentV2DeviceRequest request = new AgentV2DeviceRequest
            {
                DeviceId = DeviceId
            };

            var list = 
                SendJsonRequest<List<AgentV2Classifier>>("api/Agent/getClassifiers", request, true);
            foreach (var filter in list)
            {
                // FolderPath arrives innermost first: ["sub","root","C:"] becomes
                // "C:\\root\\sub\\", with a trailing backslash. A null path gives a null
                // FolderName.
                if (filter.Type == EMonitorFilterType.Folder)
                    filter.FolderName = filter.FolderPath != null 
                        ? String.Join("\\", filter.FolderPath.Reverse()) + "\\" 
                        : null;

                if (filter.FileSourceType == null)
                    filter.FileSourceType = EFileSourceType.OriginalExternal;
                
                if (filter.RulesMatch == null)
                    filter.RulesMatch = EMonitorFilterMatch.AnyRule;

                if (filter.Rules == null)
                    filter.Rules = new List<AgentV2ClassifierRule>();

                if (filter.Extensions == null)
                    filter.Extensions = new List<string>();

                if (filter.CompoundGroups == null)
                    filter.CompoundGroups = new List<AgentV2ClassifierCompoundGroup>();

                foreach (var rule in filter.Rules)
                {
                    if (rule.ContentFilterRuleScopeTypes == null)
                        rule.ContentFilterRuleScopeTypes = new List<EContentFilterRuleScopeType>();
                }
            }

            DecodeClassifierZippedStream(list);

            return list;
        }

        public static List<AgentStatisticChannel> GetStatisticChannelsV2()
        {
            AgentV2DeviceRequest request = new AgentV2DeviceRequest {DeviceId = DeviceId};

            return SendJsonRequest<List<AgentStatisticChannel>>("api/Agent/getStatisticChannels", request, true);
        }


        /// <summary>
        /// Same paging scheme as GetServerFilesV2, keyed by the last file id string. A file id
        /// repeated across pages makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, List<int>> GetAllFileOnFlyEntriesV2()
        {
            const int pageSize = 10000;
            AgentV2GetAllOnFlyEntriesRequest request = new AgentV2GetAllOnFlyEntriesRequest
            {
                DeviceId = DeviceId,
                PortionSize = pageSize
            };

            var dict = new Dictionary<string, List<int>>();
            List<AgentV2OnFlyEntries> list;
            do
            {
                list = SendJsonRequest<List<AgentV2OnFlyEntries>>("api/Agent/getFilesByContentFilterType", request, true);
                foreach (var item in list)
                {
                    dict.Add(item.AmazonFileId, item.FilterIds);
                }

                if (list.Count > 0)
                    request.StartAmazonId = list[list.Count - 1].AmazonFileId;
            } while (list.Count >= pageSize);

            return dict;
        }

        /// <summary>
        /// Loads the v2 rules and works out for each trigger whether it applies to this device.
        /// </summary>
        public static List<AgentV2Rule> GetRulesV2()
        {
            AgentV2DeviceRequest request = new AgentV2DeviceRequest
            {
                DeviceId = DeviceId
            };

            var list =
                SendJsonRequest<List<AgentV2Rule>>("api/Agent/getRules", request, true);
            foreach (var rule in list)
            {
                foreach (var trigger in rule.Triggers)
                {
                    // Process lists only matter when specific processes are selected, so they are
                    // emptied otherwise.
                    if (trigger.UploadFileProcessesSelection == EIncludeType.NotSpecific)
                        trigger.UploadFileProcesses.Clear();

                    if (trigger.Devices == null && trigger.DevicesSelection != EIncludeType.NotSpecific)
                        trigger.Devices = new List<int>();

                    // NotSpecific applies everywhere, Selected applies only when this DeviceId is
                    // listed, and ExceptSelected applies only when it is not. With DeviceId 7,
                    // Selected and Devices [3,7], the trigger is active.
                    trigger.Active =
                        trigger.DevicesSelection == EIncludeType.NotSpecific ||
                        (trigger.DevicesSelection == EIncludeType.Selected && trigger.Devices.Contains(DeviceId)) ||
                        (trigger.DevicesSelection == EIncludeType.ExceptSelected && !trigger.Devices.Contains(DeviceId));
                }
            }

            return list;
        }

        #endregion

        /// <summary>
        /// Account-type values returned through LookupAccountSid's out parameter; SidToUserName
        /// receives the value but does not use it.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup = 2,
            SidTypeDomain = 3,
            SidTypeAlias = 4,
            SidTypeWellKnownGroup = 5,
            SidTypeDeletedAccount = 6,
            SidTypeInvalid = 7,
            SidTypeUnknown = 8,
            SidTypeComputer = 9
        }
    }
}
