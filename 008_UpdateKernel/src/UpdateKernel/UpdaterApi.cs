/*
 * Defines the JSON request and answer types exchanged with the update server, plus
 * UpdateServerApi, a static client for it. Every call uses a fresh HttpClient, blocks on the task
 * result and passes through SetRequestHeaders, which adds the shared static AuthToken,
 * AgentVersion and UpdaterVersion when they are set. InitForHttps sets process-wide TLS settings
 * and Authentificate stores the bearer token that later calls attach. JSON calls go through
 * SendJsonRequest and ProcessResponse, which turns a failure status into an exception.
 * DownloadPacket instead streams a file with ranged retries, per-read timeouts and a global time
 * limit.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace UpdateKernel
{
    /// <summary>
    /// Authentificate request
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("AgentKey={AgentKey}")]
    public class AuthentificateRequest
    {
        /// <summary>
        /// Agent key
        /// </summary>
        public string AgentKey { get; set; }
    }

    /// <summary>
    /// Authentificate answer
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("AccessToken={AccessToken}")]
    public class AuthentificateAnswer
    {
        /// <summary>
        /// Access token
        /// </summary>
        public string Token { get; set; }
    }

    /// <summary>
    /// GetDeviceData request
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("DeviceIdentifier={DeviceIdentifier}")]
    public class DeviceIdentifierRequest
    {
        /// <summary>
        /// Device identifier
        /// </summary>
        public string DeviceIdentifier { get; set; }
    }

    /// <summary>
    /// GetDeviceData request
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("DeviceIdentifier={DeviceIdentifier}, AgentType={AgentType}, AgentVersion={AgentVersion}, UpdaterVersion={UpdaterVersion}")]
    public class GetDeviceDataRequest : DeviceIdentifierRequest
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public GetDeviceDataRequest()
        {
            // These defaults make an unset request serialize the Windows agent type and empty
            // version strings rather than null; GetUpdatesInfo relies on this, since it sets only
            // the device identifier.
            AgentType = EAgentType.Windows;
            AgentVersion = "";
            UpdaterVersion = "";
        }

        /// <summary>
        /// Agent type
        /// </summary>
        public EAgentType AgentType { get; set; }

        /// <summary>
        /// Agent version
        /// </summary>
        public string AgentVersion { get; set; }

        /// <summary>
        /// Updater version
        /// </summary>
        public string UpdaterVersion { get; set; }
    }

    /// <summary>
    /// GetUpdatesInfo request
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("DeviceIdentifier={DeviceIdentifier}, AgentType={AgentType}")]
    public class GetUpdatesInfoRequest : DeviceIdentifierRequest
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public GetUpdatesInfoRequest()
        {
            // Windows is the default agent type for this request as well.
            AgentType = EAgentType.Windows;
        }

        /// <summary>
        /// Agent type
        /// </summary>
        public EAgentType AgentType { get; set; }
    }

    /// <summary>
    /// GetDeviceData answer
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("AgentVersion={AgentVersion}, UpdaterVersion={UpdaterVersion}")]
    public class GetDeviceDataUpdates
    {
        /// <summary>
        /// Current version
        /// </summary>
        public string AgentVersion { get; set; }

        /// <summary>
        /// Url
        /// </summary>
        public string AgentUrl { get; set; }

        /// <summary>
        /// Available urls
        /// </summary>
        public List<string> AgentUrls { get; set; }

        /// <summary>
        /// Updater version
        /// </summary>
        public string UpdaterVersion { get; set; }

        /// <summary>
        /// Updater url for update
        /// </summary>
        public string UpdaterUrl { get; set; }

        /// <summary>
        /// Available urls
        /// </summary>
        public List<string> UpdaterUrls { get; set; }
    }

    /// <summary>
    /// GetDeviceData answer device info
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("Active={Active}, IsDeleted={IsDeleted}, IsArchived={IsArchived}, IconExtensionEnabled={IconExtensionEnabled}, MenuExtensionEnabled={MenuExtensionEnabled}")]
    public class GetDeviceDataDevice
    {
        /// <summary>
        /// Active
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// IsDeleted
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// IsArchived
        /// </summary>
        public bool IsArchived { get; set; }
        /// <summary>
        /// IconExtensionEnabled
        /// </summary>
        public bool IconExtensionEnabled { get; set; }
        /// <summary>
        /// MenuExtensionEnabled
        /// </summary>
        public bool MenuExtensionEnabled { get; set; }
    }

    /// <summary>
    /// GetDeviceData answer tenant info
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("IsDeleted={IsDeleted}, SubscriptionStatus={SubscriptionStatus}")]
    public class GetDeviceDataTenant
    {
        /// <summary>
        /// IsDeleted=true when tenant is deleted
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// SubscriptionStatus is Active when tenant has valid subscription
        /// </summary>
        public ESubscriptionStatus SubscriptionStatus { get; set; }
    }

    /// <summary>
    /// GetDeviceData answer updater info
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("UninstallKey={UninstallKey}, CollectLogs={CollectLogs}")]
    public class GetDeviceDataUpdater 
    {
        /// <summary>
        /// UninstallKey=true when uninstall expected
        /// </summary>
        public bool UninstallKey { get; set; }

        /// <summary>
        /// CollectLogs=true when collect logs expected
        /// </summary>
        public bool CollectLogs { get; set; }

        /// <summary>
        /// UseAsynchronousHttpCalls=true dedicates if use asynchronous http calls
        /// </summary>
        public bool UseAsynchronousHttpCalls { get; set; }
    }

    /// <summary>
    /// GetDeviceData answer
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class GetDeviceDataAnswer
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public GetDeviceDataAnswer()
        {
        }

        /// <summary>
        /// Is device active
        /// </summary>
        public bool IsDeviceActive()
        { 
            // Missing tenant data counts as active, whatever the device data says.
            if(Tenant == null) return true;

            // The tenant must not be deleted and must have an Active subscription, so a Trial or
            // PendingCancel status alone makes the device inactive.
            bool ok = !Tenant.IsDeleted && (Tenant.SubscriptionStatus == ESubscriptionStatus.Active);
            if (Device != null)
            {
                // Device data, when present, must also be active, not deleted and not archived;
                // when it is absent, only the tenant decides.
                ok = ok && Device.Active && !Device.IsDeleted && !Device.IsArchived;
            }
            return ok;
        }

        /// <summary>
        /// Agent update info
        /// </summary>
        public GetDeviceDataUpdates Updates { get; set; }

        /// <summary>
        /// Device info 
        /// </summary>
        public GetDeviceDataDevice Device { get; set; }

        /// <summary>
        /// Tenant info
        /// </summary>
        public GetDeviceDataTenant Tenant { get; set; }

        /// <summary>
        /// Updater info
        /// </summary>
        public GetDeviceDataUpdater Updater { get; set; }
    }

    /// <summary>
    /// GetUpdatesInfo answer
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class GetUpdatesInfoAnswer : GetDeviceDataUpdates
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public GetUpdatesInfoAnswer() 
        {
        }
    }

    /// <summary>
    /// Request with device name
    /// </summary>
    [ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerDisplay("DeviceIdentifier={DeviceIdentifier}, DeviceName={DeviceName}")]
    public class WithDeviceNameRequest : DeviceIdentifierRequest
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public WithDeviceNameRequest() 
        { 
            // Empty rather than null when the caller gives no name.
            DeviceName = "";
        }

        /// <summary>
        /// Device name
        /// </summary>
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Download result request
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DownloadResultRequest : DeviceIdentifierRequest
    {
        /// <summary>
        /// Duration of download in seconds
        /// </summary>
        public int DurationSeconds { get; set; }

        /// <summary>
        /// Url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Downloaded size
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Downloaded file sha hash 
        /// </summary>
        public string Hash { get; set; }
    }

    /// <summary>
    /// Static client for the update server. All its state is shared process-wide through static
    /// properties, so every caller sees one token and one pair of version values.
    /// </summary>
    public class UpdateServerApi
    {
        /// <summary>
        /// Time out for download with progress in seconds
        /// </summary>
        public const int DownloadTimeoutSec = 120;

        /// <summary>
        /// Max download time in seconds
        /// </summary>
        public const int GlobalTimeoutSec = 300;

        static UpdateServerApi() 
        {
            // All header values start null, so no Authorization or version header is sent until
            // they are set.
            AuthToken = null;
            AgentVersion = null;
            UpdaterVersion = null;
        }

        /// <summary>
        /// Is test agent
        /// </summary>
        public static bool IsTestAgent()
        {
            // Always false, so GetServerURL reads the production setting key and the production
            // default.
            return false;
        }

        /// <summary>
        /// Get server url
        /// </summary>
        public static string GetServerURL()
        {
            string url = IsTestAgent() ? "V2UpdateTestURL" : "V2UpdateURL";
            // An app setting overrides the built-in default URL; only a missing key falls back,
            // while a value that is present is used as it is.
            var testUrlFromConfig = ConfigurationManager.AppSettings[url];
            string result = testUrlFromConfig != null ? testUrlFromConfig : (IsTestAgent() ? "https://apitest.updates.example/" : "https://api.updates.example/updater/");

            var len = result.Length;
            // A trailing slash is added so that relative paths such as api/Updater/get-token
            // append cleanly: a setting ending in "/api" becomes "/api/".
            if (len > 0 && result[len - 1] != '/') result += "/";
            // One exact bare-host form of the address is rewritten to its www form.
            if (result == "https://updates.example/") result = "https://www.updates.example/";
            return result;
        }

        /// <summary>
        /// Changes process-wide ServicePointManager settings, so it only affects connections made
        /// after it runs. Against a non-localhost server it forces TLS 1.2, and on OS major
        /// versions below 6 it also installs a callback that accepts only certificates without
        /// policy errors. Against the fixed localhost address it leaves the protocol unchanged and
        /// accepts certificate errors for loopback requests.
        /// </summary>
        static public void InitForHttps()
        {
            bool test = GetServerURL().ToLower().Contains("https://localhost:44300/");
            if (!test)
            {
                if (Environment.OSVersion.Version.Major < 6)
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                }
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            else
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                    || (sender as System.Net.HttpWebRequest)?.RequestUri.IsLoopback == true;
            }
        }

        /// <summary>
        /// Turns a response into a result or an exception; the body is read as text before the
        /// status check so that both paths can use it.
        /// </summary>
        private static TResult ProcessResponse<TResult>(HttpResponseMessage response)
        {
            if (response == null)
            {
                throw new Exception("Empty response");
            }

            string body = response.Content?.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                string errors = body ?? "";
                // A JSON body with an Errors list is condensed: a 400 with {"Errors":["a","b"]}
                // throws "Error. Status: 400, Messages: a, b". Any parse problem, including a body
                // without an Errors list, is swallowed and the raw body becomes the message.
                if (!string.IsNullOrEmpty(body))
                {
                    try
                    {
                        ErrorAnswer answer = JsonConvert.DeserializeObject<ErrorAnswer>(body);
                        if (answer?.Errors.Count > 0)
                        {
                            errors = string.Join(", ", answer.Errors);
                        }
                    }
                    catch
                    {
                    }
                }
                throw new Exception($"Error. Status: {(int)response.StatusCode}, Messages: {errors}");
            }

            // On success the body is deserialized into TResult; callers that ask for Object ignore
            // the value.
            return JsonConvert.DeserializeObject<TResult>(body);
        }

        /// <summary>
        /// Access token
        /// </summary>
        public static string AuthToken { get; set; }

        /// <summary>
        /// Agent version
        /// </summary>
        public static string AgentVersion { get; set; }

        /// <summary>
        /// Updater version
        /// </summary>
        public static string UpdaterVersion { get; set; }

        /// <summary>
        /// Each header is added only when its value is non-empty, so a cleared static simply omits
        /// its header; the two version values go out under custom header names.
        /// </summary>
        private static void SetRequestHeaders(HttpRequestMessage requestMessage)
        {
            if (!string.IsNullOrEmpty(AuthToken))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
            }
            if (!string.IsNullOrEmpty(AgentVersion))
            {
                requestMessage.Headers.Add("Welravex-Agent-Version", AgentVersion);
            }
            if (!string.IsNullOrEmpty(UpdaterVersion))
            {
                requestMessage.Headers.Add("Welravex-Updater-Version", UpdaterVersion);
            }
        }

        private static TResult SendJsonRequest<TResult>(string url, Object request)
        {
            // Each call creates a new HttpClient with its default timeout; SendAsync(...).Result
            // blocks the caller, and transport failures surface wrapped in AggregateException.
            using (HttpClient client = new HttpClient())
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, GetServerURL() + url))
                {
                    using (var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"))
                    {
                        requestMessage.Content = content;
                        SetRequestHeaders(requestMessage);
                        using (var response = client.SendAsync(requestMessage).Result)
                        {
                            return ProcessResponse<TResult>(response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Authentificate
        /// </summary>
        /// <param name="agentKey">Agent key</param>
        public static void Authentificate(string agentKey)
        {
            // The old token is cleared first, so the get-token request carries no stale bearer
            // header and a failed call leaves no token behind.
            AuthToken = null;

            var request = new AuthentificateRequest
            {
                AgentKey = agentKey
            };

            var answer = SendJsonRequest<AuthentificateAnswer>("api/Updater/get-token", request);
            if (!string.IsNullOrEmpty(answer.Token))
            {
                AuthToken = answer.Token;
                return;
            }
            // An answer with an empty token is treated as an error rather than a silent success.
            throw new Exception("Null token");
        }

        /// <summary>
        /// Get device data
        /// </summary>
        public static GetDeviceDataAnswer GetDeviceData(string deviceIdentifier, string agentVersion, string updaterVersion)
        {
            var request = new GetDeviceDataRequest
            {
                DeviceIdentifier = deviceIdentifier,
                AgentVersion = agentVersion,
                UpdaterVersion = updaterVersion
            };
            
            // The versions travel in the request body here, separately from the static version
            // headers.
            var answer = SendJsonRequest<GetDeviceDataAnswer>("api/Updater/get-device-data", request);
            return answer;
        }

        /// <summary>
        /// Sends only the device identifier; the request's version fields go out as the empty
        /// defaults set by its constructor.
        /// </summary>
        public static GetUpdatesInfoAnswer GetUpdatesInfo(string deviceIdentifier)
        {
            GetDeviceDataRequest request = new GetDeviceDataRequest
            {
                DeviceIdentifier = deviceIdentifier
            };

            var answer = SendJsonRequest<GetUpdatesInfoAnswer>("api/Updater/get-updates-info", request);
            return answer;
        }

        private static async Task<Stream> GetContentAsStreamWithTimeout(HttpContent content, TimeSpan timeout)
        {
            // Races the stream fetch against a delay; if the delay finishes first, a
            // TimeoutException is thrown instead of waiting longer.
            Task<Stream> readStreamTask = content.ReadAsStreamAsync();
            if (await Task.WhenAny(readStreamTask, Task.Delay(timeout)) == readStreamTask)
            {
                return await readStreamTask;
            }
            throw new TimeoutException("Get content as stream timed out");
        }

        private static Stream GetContentStream(HttpContent content, TimeSpan? timeout)
        {
            if (timeout.HasValue)
            {
                // A null timeout waits without limit; with a timeout, a TimeoutException reaches
                // the caller wrapped in AggregateException by Result.
                return GetContentAsStreamWithTimeout(content, timeout.Value).Result;
            }

            return content.ReadAsStreamAsync().Result;
        }

        private async static Task<int> ReadStreamWithTimeout(Stream stream, Byte[] buffer, int offset, int count, TimeSpan timeout)
        {
            // Same race as GetContentAsStreamWithTimeout, applied to each single read.
            Task<int> readTask = stream.ReadAsync(buffer, offset, count);
            if (await Task.WhenAny(readTask, Task.Delay(timeout)) == readTask)
            {
                return await readTask;
            }
            throw new TimeoutException("Read stream timed out");
        }

        private static int ReadStream(Stream stream, byte[] buffer, int offset, int count, TimeSpan? timeout)
        {
            if (timeout.HasValue)
            {
                // A null timeout means a plain blocking read.
                return ReadStreamWithTimeout(stream, buffer, offset, count, timeout.Value).Result;
            }
            return stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Call when uninstall by user request
        /// </summary>
        public static void ResetUninstallKey(string deviceIdentifier, string deviceName)
        {
            WithDeviceNameRequest request = new WithDeviceNameRequest
            {
                DeviceIdentifier = deviceIdentifier,
                DeviceName = deviceName
            };
            // The answer body is ignored; only a failure status matters, through the exception
            // thrown by ProcessResponse.
            SendJsonRequest<Object>("api/Updater/reset-uninstall-key", request);
        }

        public static void SendUninstalled(string deviceIdentifier, string deviceName)
        {
            WithDeviceNameRequest request = new WithDeviceNameRequest
            {
                DeviceIdentifier = deviceIdentifier,
                DeviceName = deviceName
            };
            SendJsonRequest<Object>("api/Updater/uninstall-device", request);
        }

        /// <summary>
        /// Copies one response body into stream and reports through count how many bytes it wrote,
        /// even on failure, so that DownloadPacket can resume from that offset.
        /// </summary>
        private static bool DownloadStream(Stream stream, HttpResponseMessage response, Action<string> onProgress, out int count, TimeSpan? timeout)
        {
            byte[] buf = new byte[1000000];
            count = 0;
            // For a ranged response this is the length of the remaining part, not of the whole
            // file.
            var contentLength = response.Content.Headers.ContentLength;
            onProgress?.Invoke($"Reading stream. Content length: {contentLength}");
            // The DownloadTimeoutSec limit of 120 seconds is measured from the start of this call
            // and checked before every read.
            DateTime globalTimeout = DateTime.Now;
            int len;
            bool ok;

            using (var remote = GetContentStream(response.Content, timeout))
            {
                // With a known length the loop ends once count reaches it; without one, it ends at
                // the first zero-length read. If the body ends before a known length is reached,
                // reads keep returning zero until the 120-second check throws, which gives false
                // with the partial count.
                do
                {
                    try
                    {
                        if (globalTimeout.AddSeconds(DownloadTimeoutSec) < DateTime.Now)
                        {
                            throw new Exception($"Download stream timeout {DownloadTimeoutSec} seconds");
                        }

                        len = ReadStream(remote, buf, 0, buf.Length, timeout);
                        if (len > 0)
                        {
                            stream.Write(buf, 0, len);
                            count += len;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure, whether a timeout or a read or write error, flushes what
                        // was written and returns false instead of throwing; count keeps the bytes
                        // already written.
                        stream.Flush();
                        onProgress?.Invoke(e.ToString());
                        return false;
                    }
                }
                while (contentLength.HasValue ? count < contentLength : len > 0);
                ok = true;
            }

            return ok;
        }

        private static HttpResponseMessage SendRequest(HttpClient client, HttpRequestMessage requestMessage, TimeSpan? timeout)
        {
            // ResponseHeadersRead lets SendAsync return once the headers arrive, leaving the body
            // to DownloadStream; the token source is disposed on return, so its timer bounds only
            // the wait for headers.
            if (timeout.HasValue)
            {
                using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout.Value))
                {
                    var cancellationToken = cancellationTokenSource.Token;
                    return client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken).Result;
                }
            }
            return client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).Result;
        }

        /// <summary>
        /// Download packet into stream
        /// </summary>
        /// <param name="stream">Destination stream</param>
        /// <param name="fullUrl">Packet url</param>
        /// <param name="onProgress">Progress callback</param>
        /// <param name="retryAfter">Delay before retry when server is busy</param>
        /// <param name="withTimeout">Use read timeouts</param>
        public static bool DownloadPacket(Stream stream, string fullUrl, Action<string> onProgress, out TimeSpan retryAfter, bool withTimeout)
        {
            // Downloads fullUrl into stream by appending, resuming with ranges: each attempt asks
            // for bytes from offset onward, and a partial attempt advances offset by what it
            // wrote. For example, 400000 bytes followed by a failure makes the next request ask
            // for bytes=400000-.
            using (HttpClient client = new HttpClient())
            {
                // Each call on the client is also limited to 120 seconds.
                client.Timeout = TimeSpan.FromSeconds(DownloadTimeoutSec);
                DateTime globalTimeout = DateTime.Now;
                
                bool ok = false;
                int offset = 0;
                while (!ok)
                {
                    // The 300-second limit is checked only before each attempt, so the last
                    // attempt can run past it.
                    if (globalTimeout.AddSeconds(GlobalTimeoutSec) < DateTime.Now)
                    {
                        throw new Exception($"Global timeout {GlobalTimeoutSec} seconds");
                    }

                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, fullUrl))
                    {
                        // With withTimeout false, the per-read and header timeouts are dropped,
                        // but the client and global limits still apply.
                        TimeSpan? packetTimeout = withTimeout ? TimeSpan.FromSeconds(DownloadTimeoutSec) : (TimeSpan?)null;
                        SetRequestHeaders(requestMessage);
                        requestMessage.Headers.Range = new RangeHeaderValue(offset, null);
                        onProgress?.Invoke($"Send download request. Offset: {offset}");

                        using (var response = SendRequest(client, requestMessage, packetTimeout))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // A 429 ends the call with false and a wait taken from the
                                // Retry-After delta, or one minute if that is absent; any other
                                // failure status throws from EnsureSuccessStatusCode.
                                if ((int)response.StatusCode == 429)
                                {
                                    retryAfter = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1);
                                    return false;
                                }
                                response.EnsureSuccessStatusCode();
                            }
                            else
                            {
                                int count;
                                ok = DownloadStream(stream, response, onProgress, out count, packetTimeout);
                                offset += count;
                                onProgress?.Invoke($"Finished: {ok}, bytes downloaded: {offset}");
                            }
                        }
                    }
                }

                // retryAfter is zero on success; it carries a real wait only when false is
                // returned.
                retryAfter = TimeSpan.FromSeconds(0);
                return true;
            }
        }

        public static void StoreAgentLogFile(string deviceIdentifier, string fileName, Stream stream)
        {
            // Rewinds so the whole stream is uploaded regardless of where the caller left it,
            // which requires a seekable stream.
            stream.Seek(0, SeekOrigin.Begin);
            using (HttpClient client = new HttpClient())
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, GetServerURL() + "api/Updater/store-agent-log-file"))
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        // The multipart fields are File with the stream, plus DeviceIdentifier and
                        // FileName as text.
                        content.Add(new StreamContent(stream), "File", fileName);
                        content.Add(new StringContent(deviceIdentifier, Encoding.UTF8), "DeviceIdentifier");
                        content.Add(new StringContent(fileName, Encoding.UTF8), "FileName");
                        requestMessage.Content = content;
                        SetRequestHeaders(requestMessage);

                        using (var response = client.SendAsync(requestMessage).Result)
                        {
                            ProcessResponse<Object>(response);
                        }
                    }
                }
            }
        }

        public static void ReportDownloadResult(string deviceIdentifier, int durationSeconds, string url, string errorMessage, int size, string hash)
        {
            DownloadResultRequest request = new DownloadResultRequest
            {
                DeviceIdentifier = deviceIdentifier,
                DurationSeconds = durationSeconds,
                Url = url,
                ErrorMessage = errorMessage,
                Size = size,
                Hash = hash
            };

            SendJsonRequest<Object>("api/Updater/report-download-result", request);
        }

        /// <summary>
        /// Calculate sha256 hash
        /// </summary>
        /// <param name="stream">Stream to hash</param>
        public static string CalculateSHA256Hash(Stream stream)
        {
            // The position is saved here and restored in finally, so hashing from the start leaves
            // the caller's position unchanged even if hashing throws; the stream must be seekable.
            long pos = stream.Position;
            stream.Position = 0;
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    Byte[] hashBuf = sha256.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder(hashBuf.Length * 2);
                    foreach (Byte val in hashBuf)
                    {
                        // Each byte becomes two lower-case hex digits, giving 64 characters for
                        // the 32-byte digest.
                        builder.Append(val.ToString("x2"));
                    }
                    return builder.ToString();
                }
            }
            finally
            {
                stream.Position = pos;
            }
        }
    }
}
