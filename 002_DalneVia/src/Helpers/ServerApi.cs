/*
 * Wraps a single ServerExchange client in static methods the agent uses to talk to its server.
 * Each method fills a request object, usually stamping the DeviceId stored by RegisterDevice,
 * posts it as JSON to a fixed api path, and then copies fields from the reply into shared static
 * state or returns them to the caller. Authenticate sets the token, RegisterDevice sets DeviceId
 * and GetCurrentUserInfo fills Settings; until RegisterDevice runs, DeviceId is the int default 0.
 * The upload methods turn a server queue refusal into a number of seconds to wait instead of an
 * exception. The large lists are fetched in pages.
 */
using DalneVia.Common;
using AFAgentServiceCommon;
using AFAgentServiceCommon.Exchange;
using Entities;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Data.SQLite;

namespace DalneVia.Helpers 
{
    /// <summary>
    /// Class for server methods calls
    /// </summary>
    public class ServerApi
    {
        #region Messages

        /// <summary>
        /// The one HTTP client shared by every method; it holds the auth token, agent version,
        /// DeviceId and HTTP-logging flag set by the methods below.
        /// </summary>
        private static ServerExchange serverExchange;

        /// <summary>
        /// Replaced as a whole by each GetCurrentUserInfo call, which also makes sure Device and
        /// Tenant are not null.
        /// </summary>
        public static AgentSettings Settings { get; set; }

        public static int DeviceId { get; set; }

        /// <summary>
        /// Set by RaiseInvalidCredentials: true after an empty token or a rejected installation
        /// request, false after any check that passes.
        /// </summary>
        public static bool InvalidCredential { get; set; }

        public static string InstallKey { get; set; }

        public static string UninstallKey { get; set; }

        public static bool DeviceAdded { get; set; }

        public static bool ResyncKey { get; set; }
        /// <summary>
        /// When previous exchage with filestorage starts
        /// </summary>
        public static DateTime FilesLockTime { get; set; }

        public static DateTime StatisticLockTime { get; set; }
        /// <summary>
        /// When previous ping send from agent
        /// </summary>
        public static DateTime PingTime { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        static ServerApi()
        {
            // Sets the library-wide default code page for zip entry names before any archive is
            // opened by UnpackSingleEntryZippedStream.
            ZipConstants.DefaultCodePage = 850;
            // All three times start at MinValue, so no lock or ping time exists yet; Authenticate
            // resets them to the same values.
            FilesLockTime = DateTime.MinValue;
            StatisticLockTime = DateTime.MinValue;
            PingTime = DateTime.MinValue;
            // The server URL is read once, when the class is first used, so a change to the
            // configured URL only affects a new process.
            serverExchange = new ServerExchange(AgentGlobal.AgentConfigurationManager.GetServerURL());
            // Routes the exchange's own log lines into the agent log under the "main" process.
            serverExchange.OnAddLogLine = (s) => { AgentGlobal.Log.AddLine(s, "main"); };
        }

        #endregion

        #region Registration         
        
        /// <summary>
        /// Reports a local exception to the server. Delivery is best effort: any failure while
        /// sending is swallowed, so reporting can never throw back into the code that is already
        /// handling an error.
        /// </summary>
        public static void RegisterDeviceException(string agentKey, string deviceName, Exception exception)
        {
            AgentDeviceException deviceException = new AgentDeviceException();
            deviceException.AgentKey = agentKey;
            deviceException.Device = deviceName;
            deviceException.DeviceIdentifier = AgentGlobal.DeviceIdentifier;
            deviceException.DateTime = DateTime.Now;
            deviceException.Type = exception.GetType().FullName;
            deviceException.Message = exception.Message;
            deviceException.Details = exception.ToString();
            // For SQLite Busy errors the stack trace is appended to Details as well.
            if ((exception is SQLiteException) && ((exception as SQLiteException).ResultCode == SQLiteErrorCode.Busy))
                deviceException.Details += "\r\n" + exception.StackTrace;
            // The cap is applied after the append, so the total is at most 1024 characters; for
            // example, 1500 characters of details are cut to the first 1024.
            if (!string.IsNullOrEmpty(deviceException.Details) && deviceException.Details.Length > 1024)
                deviceException.Details = deviceException.Details.Substring(0, 1024);
            deviceException.DeviceId = DeviceId;
            try
            {
                serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/registerDeviceException", deviceException);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides whether an exception is worth reporting to the server. An empty message returns
        /// false, and so do the two phrases meaning changed settings or forbidden agent
        /// connections. The check ignores case.
        /// </summary>
        private static bool IsRegisterException(Exception exception)
        {
            return !string.IsNullOrEmpty(exception.Message) &&
                   !exception.Message.ToLower().Contains("settings have been changed") &&
                   !exception.Message.ToLower().Contains("agent connections are forbidden to this server");
        }


        /// <summary>
        /// Always logs the error locally, then also sends it to the server unless
        /// IsRegisterException rejects it or the agent is in offline mode.
        /// </summary>
        public static void PublishCriticalError(string agentKey, string deviceName, Exception exception, string process = "main")
        {
            // With no log, the method returns before anything, so the error is neither logged nor
            // sent.
            if (AgentGlobal.Log == null)
                return;
            AgentGlobal.Log.PublishError(exception, false, process);
            if (IsRegisterException(exception) && !AgentGlobal.OfflineMode)
                RegisterDeviceException(agentKey, deviceName, exception);
        }

        /// <summary>
        /// Sorts an exception as a connectivity failure. A null exception returns false.
        /// </summary>
        public static bool IsNoConnectionException(Exception ex)
        {
            if (ex == null) return false;
            string exMsg = ex.Message.ToLower();
            // Any WebException counts as no connection unless its message mentions changed
            // settings or an inactive device. For example, a WebException saying "Device isn't
            // active" returns false.
            if ((ex is WebException))
                return !exMsg.Contains("settings have been changed") && !exMsg.Contains("device isn't active");

            // Other exception types are matched only by lower-cased substrings of their message,
            // such as name resolution, socket, SSL/TLS or "agent is locked".
            return exMsg.Contains(".welravex.com") || exMsg.Contains("nameresolutionfailure") || exMsg.Contains("socketexception") || exMsg.Contains("unable to connect") || exMsg.Contains("webappstopped")
                || exMsg.Contains("ssl/tls") || exMsg.Contains("agent is locked") || exMsg.Contains("no web response") || exMsg.Contains("one usage of each socket address") || exMsg.Contains("operation on a socket could not be performed");
        }


        /// <summary>
        /// Stored on the shared client, so every later request uses this version.
        /// </summary>
        public static void SetAgentVersion(string agentVersion)
        {
            serverExchange.AgentVersion = agentVersion;
        }


        /// <summary>
        /// Authenticate by agent key
        /// </summary>
        public static void DoAuthenticate(string agentKey)
        {
            // Swaps the agent key for an auth token. An empty token throws through
            // RaiseInvalidCredentials, and InvalidCredential is set to match.
            AgentTokenByKeyRequest agentTokenByKeyRequest = new AgentTokenByKeyRequest();
            agentTokenByKeyRequest.AgentKey = agentKey;
            AgentTokenResponse response = serverExchange.SendJsonRequest<AgentTokenResponse>("api/Login/token/byAgentKey", agentTokenByKeyRequest);
            // Prefers Token and falls back to AccessToken; if both are empty, the empty value is
            // stored before the check below throws.
            serverExchange.AuthToken = !string.IsNullOrEmpty(response.Token) ? response.Token : response.AccessToken;
            RaiseInvalidCredentials(string.IsNullOrEmpty(serverExchange.AuthToken));
        }

        /// <summary>
        /// Logs before and after DoAuthenticate. If authentication throws, the time resets and the
        /// "Ok" line are skipped.
        /// </summary>
        public static void Authenticate(string agentKey)
        {
            object logObject = new Object();
            AgentGlobal.Log.AddIterationOperLine(logObject, false, "Authentication...", "main");
            DoAuthenticate(agentKey);
            // Clears lock and ping times from any earlier session so none of them carries over
            // after a new login.
            FilesLockTime = DateTime.MinValue;
            StatisticLockTime = DateTime.MinValue;
            PingTime = DateTime.MinValue;
            AgentGlobal.Log.AddIterationOperLine(logObject, true, "Authentication Ok", "main");
        }

        /// <summary>
        /// Registers this device and stores the keys, the new-device flag and the resync flag from
        /// the reply.
        /// </summary>
        public static void RegisterDevice(AgentRegisterDeviceRequest request)
        {
            object logObject = new Object();
            AgentGlobal.Log.AddIterationOperLine(logObject, false, "Registering device...", "main");

            var response = serverExchange.SendJsonRequest<AgentRegisterDeviceResponse>("api/Agent/registerDevice2", request);
            InstallKey = response.InstallKey;
            UninstallKey = response.UninstallKey;
            DeviceAdded = response.IsNewDeviceAdded;
            DeviceId = response.DeviceId;
            // DeviceId is kept both here and on the client, so later requests built by this class
            // and by the exchange agree on the device.
            serverExchange.DeviceId = response.DeviceId;
            ResyncKey = response.ResyncKey;
            AgentGlobal.Log.AddIterationOperLine(logObject, true, "Registering device Ok", "main");
        }

        /// <summary>
        /// Loads the settings for the current device into Settings, then parses them and applies
        /// the HTTP-logging option to the client.
        /// </summary>
        public static void GetCurrentUserInfo()
        {
            AgentDeviceRequest request = new AgentDeviceRequest();
            request.DeviceId = DeviceId;
            Settings = serverExchange.SendJsonRequest<AgentSettings>("api/Agent/getCurrentUserInfo2", request);

            // Missing sections are replaced with empty objects so parsing and later readers never
            // meet a null Device or Tenant.
            if (Settings.Device == null)
            {
                Settings.Device = new AgentDeviceSettings();
            }

            if (Settings.Tenant == null)
            {
                Settings.Tenant = new AgentTenantSettings();
            }

            if (Settings.Tenant == null)
            {
                Settings.Tenant = new AgentTenantSettings();
            }

            // Process device parameters
            Settings.ParseDeviceSettings();
            // Takes effect right away for every later request made through the shared client.
            serverExchange.LogHttp = Settings.ParsedSettings.LogHttp;
        }

        public static void SetSecuriryInfo(AgentSecurityInfo info)
        {
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/updateAgentSecurityInfo", info);
        }

        /// <summary>
        /// Returns pending server data requests for this device; SendServerRequestsResult reports
        /// back on them.
        /// </summary>
        public static List<AgentServerRequest> GetServerRequests()
        {
            AgentDeviceRequest request = new AgentDeviceRequest();
            request.DeviceId = DeviceId;
            return serverExchange.SendJsonRequest<List<AgentServerRequest>>("api/Agent/getDataRequests", request);
        }

        /// <summary>
        /// Overwrites any DeviceId the caller set with the one stored at registration.
        /// </summary>
        public static void SendServerRequestsResult(AgentServerRequestResultRequest request)
        {
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/sendDataRequestsResult", request);
        }
                
        

        /// <summary>
        /// Raises exception if token is empty
        /// </summary>
        /// <param name="raiseKey"></param>
        private static void RaiseInvalidCredentials(bool raiseKey)
        {
            // On true, sets the flag and throws a general exception carrying a fixed message;
            // otherwise clears the flag and returns normally.
            if (raiseKey)
            {
                InvalidCredential = true;
                throw new Exception("The credentials provided are incorrect");
            }
            InvalidCredential = false;
        }

        /// <summary>
        /// Checks whether the server declined the request because of its queue
        /// </summary>
        /// <param name="exception">Exception which may signal about queue decline</param>
        /// <param name="lockDuration">Wait interval in seconds</param>
        /// <returns>True if the request was declined by the queue</returns>
        public static bool IsQueueDecline(WebException exception, out int lockDuration) 
        {
            // lockDuration is reset first, so it reads 0 whenever the response is not an
            // AgentWebResponse.
            lockDuration = 0;
            
            if (exception.Response is AgentWebResponse) 
            {
                AgentWebResponse response = exception.Response as AgentWebResponse;
                // A missing or non-positive RetryAfter defaults to 120 seconds. The duration is
                // filled even when the status is not a queue status, but the false result tells
                // callers to ignore it.
                lockDuration = response.RetryAfter > 0 ? response.RetryAfter : 120;
                // Only status 425 or 429 counts as a queue refusal.
                return response.StatusCode == (HttpStatusCode)425 ||
                       response.StatusCode == (HttpStatusCode)429;
            }
            return false;
        }

        private static void SetPingTime() 
        {
            PingTime = DateTime.Now;
        }


        /// <summary>
        /// Returns 0 on success, with sendTime taken from the server reply. On a queue refusal it
        /// returns the seconds to wait and sets sendTime to null. Any other error is thrown to the
        /// caller.
        /// </summary>
        public static int SendFileToServer(AgentFullFileInfoRequest request, out DateTime? sendTime)
        {
            // Holding the lock on the device identifier serializes this call with
            // DeleteFileFromServer, which locks the same object.
            lock (AgentGlobal.DeviceIdentifier)
            {
                try
                {                
                    var response = serverExchange.SendJsonRequest<AgentStoreFileResponse>("api/Agent/storeFiles", request);
                    sendTime = response.UploadedTime;
                    SetPingTime();
                    return 0;
                }
                catch (WebException ex)
                {
                    int queueDecline;
                    // Only queue refusals are turned into a return value; the out parameter is
                    // assigned on this path too, as the compiler requires.
                    if (IsQueueDecline(ex, out queueDecline))
                    {
                        sendTime = null;
                        return queueDecline;
                    }
                    // Rethrows with the original stack, so connection errors still reach callers
                    // such as IsNoConnectionException checks.
                    throw;
                }
            }
        }

        /// <summary>
        /// Same result contract as SendFileToServer: 0 and the server time on success, or the wait
        /// in seconds and null on a queue refusal.
        /// </summary>
        public static int DeleteFileFromServer(AgentDeleteFilesRequest request, out DateTime? sendTime)
        {
            try
            {
                lock (AgentGlobal.DeviceIdentifier)
                {
                    var response = serverExchange.SendJsonRequest<AgentStoreFileResponse>("api/Agent/deleteFiles", request);
                    sendTime = response.UploadedTime;
                    SetPingTime();
                    return 0;
                }
            }
            catch (WebException ex)
            {
                int queueDecline;
                if (IsQueueDecline(ex, out queueDecline))
                {
                    sendTime = null;
                    return queueDecline;
                }
                throw;
            }
        }

        /// <summary>
        /// Same return contract as the two methods above, but no lock is taken here.
        /// </summary>
        public static int UploadFileContentEntries(AgentSendContentEntryRequest request, out DateTime? sendTime)
        {
            try
            {
                var response = serverExchange.SendJsonRequest<AgentStoreFileResponse>("api/Agent/storeFilesMonitorEntries", request);
                sendTime = response.UploadedTime;
                SetPingTime();
                return 0;
            }
            catch (WebException ex)
            {
                int queueDecline;
                if (IsQueueDecline(ex, out queueDecline))
                {
                    sendTime = null;
                    return queueDecline;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns only the Items list of the reply.
        /// </summary>
        public static List<AgentGetFilesItem> SendGetFilesInfo(AgentGetFilesInfoRequest request)
        {
            return serverExchange.SendJsonRequest<AgentGetFilesInfoResponse>("api/Agent/getFilesInfo", request).Items;
        }

        public static void UpdateSourceTypesFolders(AgentUpdateSourceTypesFoldersRequest request)
        {
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/updateSourceTypesFolders", request);
        }

        public static void SendDeviceInfo(AgentSendDeviceInfoRequest request)
        {
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/storeDeviceInfo", request);
        }


        /// <summary>
        /// PingTime is updated only after the request succeeds; a failed ping leaves the previous
        /// time.
        /// </summary>
        public static void Ping()
        {
            AgentDeviceRequest request = new AgentDeviceRequest();
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/ping", request);
            SetPingTime();
        }

        /// <summary>
        /// Stores now plus sec; for example, sec = 120 sets the lock two minutes ahead.
        /// Authenticate resets the value to MinValue.
        /// </summary>
        public static void SetFilesLockTime(int sec)
        {
            FilesLockTime = DateTime.Now.AddSeconds(sec);
        }

        public static void SetStatisticLockTime(int sec)
        {
            StatisticLockTime = DateTime.Now.AddSeconds(sec);
        }

        /// <summary>
        /// The caller's Version is always overwritten with 1.
        /// </summary>
        public static void UploadFileStatistic(AgentSendStatisticRequest request) 
        {
            request.Version = 1;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/uploadFileStatistic", request);
        }

        public static void SendProgressRequest(AgentProgressRequest request)
        {
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/updateDeviceCurrentState", request);
        }

        public static void SendCpuUsageRequest(AgentSendCpuUsageRequest request)
        {
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/sendCpuUsage", request);
        }

        public static void SendFailedCommit(AgentSendFailedCommitRequest request)
        {
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/numberOfSendingAttemptsExceeded", request);
        }

        #endregion

        #region Scan

        /// <summary>
        /// Downloads every folder and then every file for this device, one page at a time, logging
        /// the running count after each page.
        /// </summary>
        public static void GetServerFiles(Object logObject, out Dictionary<int, AgentFolderInfo> folders, out List<AgentFileInfo> files)
        {
            // The page size is also the stop test: a full page triggers another request.
            int itemsOnPage = 10000;
            AgentGetAllFoldersRequest getAllFoldersRequest = new AgentGetAllFoldersRequest();
            AgentGetAllFilesRequest getAllFilesRequest = new AgentGetAllFilesRequest();
            getAllFoldersRequest.DeviceId = DeviceId;
            getAllFilesRequest.DeviceId = DeviceId;
            getAllFoldersRequest.PortionSize = itemsOnPage;
            getAllFilesRequest.PortionSize = itemsOnPage;

            // Get folders
            folders = new Dictionary<int, AgentFolderInfo>();
            AgentGetAllFoldersResponse responseFolders;
            do 
            {
                // Each request resumes from StartId, which is set to the last id of the previous
                // page.
                responseFolders = serverExchange.SendJsonRequest<AgentGetAllFoldersResponse>("api/Agent/getFolders", getAllFoldersRequest);

                // Dictionary.Add throws if the server returns the same folder id twice, including
                // on the boundary between two pages.
                foreach (var folder in responseFolders.Items)
                    folders.Add(folder.Id, folder);

                // An empty page leaves StartId as it was; the loop then ends because zero is below
                // the page size.
                if (responseFolders.Items.Count > 0)
                    getAllFoldersRequest.StartId = responseFolders.Items[responseFolders.Items.Count - 1].Id;
                AgentGlobal.Log.AddIterationOperLine(logObject, false, string.Format("Load server files. {0} folders loaded...", folders.Count), "bckp");
                
            } while (responseFolders.Items.Count >= itemsOnPage);

            // Get files
            files = new List<AgentFileInfo>();
            AgentGetAllFilesResponse responseFiles;
            do
            {
                // Paged like the folder loop. If exactly 10000 files exist, a second request is
                // made and returns an empty page that ends the loop.
                responseFiles = serverExchange.SendJsonRequest<AgentGetAllFilesResponse>("api/Agent/getFiles", getAllFilesRequest);

                // Files go into a list, so duplicate ids are kept rather than rejected.
                files.AddRange(responseFiles.Items);

                if (responseFiles.Items.Count > 0)
                    getAllFilesRequest.StartId = responseFiles.Items[responseFiles.Items.Count - 1].Id;
                AgentGlobal.Log.AddIterationOperLine(logObject, false, string.Format("Load server files. {0} files loaded...", files.Count), "bckp");

            } while (responseFiles.Items.Count >= itemsOnPage);
        }

        /// <summary>
        /// Get binary zipped classifier rules from server by id
        /// </summary>
        /// <param name="fileId">Id of rule file</param>
        /// <returns>Binary string</returns>
        private static string GetClassifierRulesBinary(string fileId) 
        {
            // Requests a single rule file; the reply must hold exactly that one item, or an
            // exception is thrown.
            AgentClassifierRulesFilesRequest request = new AgentClassifierRulesFilesRequest();
            request.DeviceId = DeviceId;
            request.FileIds.Add(fileId);
            AgentClassifierRulesFilesAnswer response = serverExchange.SendJsonRequest<AgentClassifierRulesFilesAnswer>("api/Agent/getClassifierRulesFiles", request);

            // The data returned is a base64 text, which DecodeClassifierZippedStream decodes
            // before unzipping.
            if (response.Items.Count == 1 && response.Items[0].FileId == fileId)
                return response.Items[0].Data;
            throw new Exception("Rule ids are not same");
        }

        /// <summary>
        /// Unpack single entry zipped stream
        /// </summary>
        /// <param name="source">Zip file stream</param>
        /// <returns>Unpacked zip file content</returns>
        private static string UnpackSingleEntryZippedStream(Stream source) 
        {
            // Rewinds first, so the stream is read from its start whatever position the caller
            // left it at.
            source.Seek(0, SeekOrigin.Begin);
            using (MemoryStream ms = new MemoryStream())
            using (ZipInputStream zipInputStream = new ZipInputStream(source))
            using (StreamReader sr = new StreamReader(ms))
            {
                // Only the first entry is read; any later entries are ignored. An archive with no
                // entry throws.
                ZipEntry entry = zipInputStream.GetNextEntry();
                if (entry != null)
                {
                    // The entry is copied into memory and rewound before the reader decodes it as
                    // text.
                    zipInputStream.CopyTo(ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    return sr.ReadToEnd();
                }
                throw new Exception("Zip is empty");
            }
        }

        /// <summary>
        /// Replaces the Text of every rule that has a FileId with the unzipped rule file. This
        /// takes one server request per such rule; rules without a FileId keep their Text.
        /// </summary>
        private static void DecodeClassifierZippedStream(List<AgentClassifier> filters) 
        {
            foreach (AgentClassifier filter in filters) 
            {
                foreach (AgentClassifierRule rule in filter.Rules.Where(r => r.FileId != null))
                {
                    // Any failure, such as bad base64, a mismatched id or an empty zip, propagates
                    // out of GetClassifiers.
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(GetClassifierRulesBinary(rule.FileId)), false))
                        rule.Text = UnpackSingleEntryZippedStream(ms);
                }
            }
        }

        /// <summary>
        /// Loads the classifiers and fills in defaults for every missing field, so callers get no
        /// null lists or enums, then loads the zipped rule texts.
        /// </summary>
        public static List<AgentClassifier> GetClassifiers()
        {
            AgentDeviceRequest agentDeviceRequest = new AgentDeviceRequest();
            agentDeviceRequest.DeviceId = DeviceId;
            var response = serverExchange.SendJsonRequest<List<AgentClassifier>>("api/Agent/getClassifiers", agentDeviceRequest);
            foreach (AgentClassifier classifier in response)
            {
                // FolderPath is joined in reverse order with a trailing backslash; for example,
                // {"Docs", "C:"} becomes "C:\Docs\". A null path gives a null FolderName.
                if (classifier.Type == EMonitorFilterType.Folder)
                    classifier.FolderName = classifier.FolderPath != null ? string.Join("\\", classifier.FolderPath.Reverse()) + "\\" : null;

                // Missing enum values default to Automation, AllRules and Any.
                if (classifier.FileSourceType == null)
                    classifier.FileSourceType = EFileSourceType.Automation;

                if (classifier.RulesMatch == null)
                    classifier.RulesMatch = EMonitorFilterMatch.AllRules;

                if (classifier.Rules == null)
                    classifier.Rules = new List<AgentClassifierRule>();

                if (classifier.Extensions == null)
                    classifier.Extensions = new List<string>();

                if (classifier.CompoundGroups == null)
                    classifier.CompoundGroups = new List<AgentClassifierCompoundGroup>();

                if (classifier.ParseResultSelection == null)
                    classifier.ParseResultSelection = EIncludeType.Any;

                if (classifier.ParseResults == null)
                    classifier.ParseResults = new List<EFileParseResult>();

                foreach (var rule in classifier.Rules) 
                {
                    if (rule.ContentFilterRuleScopeTypes == null)
                        rule.ContentFilterRuleScopeTypes = new List<EContentFilterRuleScopeType>();
                }
            }
            // Runs after the defaults above, because it walks Rules, which must not be null by
            // this point.
            DecodeClassifierZippedStream(response);
            return response;
        }

        


        public static List<AgentStatisticChannel> GetStatisticChannels()
        {
            AgentDeviceRequest request = new AgentDeviceRequest();
            request.DeviceId = DeviceId;
            return serverExchange.SendJsonRequest<List<AgentStatisticChannel>>("api/Agent/getStatisticChannels", request);
        }

        public static void SendScanIsCompleted()
        {
            AgentDeviceRequest request = new AgentDeviceRequest();
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/scanIsCompleted", request);
        }

        public static void SendResetResyncKey()
        {
            AgentDeviceRequest request = new AgentDeviceRequest();
            request.DeviceId = DeviceId;
            serverExchange.SendJsonRequest<AgentEmptyResponse>("api/Agent/resetResyncKey", request);
        }

        /// <summary>
        /// Builds a map from each entry's file id to its filter ids, fetched in pages of 10000 that
        /// resume after the last file id seen.
        /// </summary>
        public static Dictionary<string, List<int>> GetAllFileOnFlyEntries()
        {
            int itemsOnPage = 10000;
            AgentGetAllOnFlyEntriesRequest request = new AgentGetAllOnFlyEntriesRequest();
            request.DeviceId = DeviceId;
            request.PortionSize = itemsOnPage;
            Dictionary<string, List<int>> result = new Dictionary<string, List<int>>();

            List<AgentOnFlyEntries> portionOfResult;
            do
            {
                portionOfResult = serverExchange.SendJsonRequest<List<AgentOnFlyEntries>>("api/Agent/getFilesByContentFilterType", request);

                // Add throws on a file id that repeats in the results.
                portionOfResult.ForEach(r => result.Add(r.AmazonFileId, r.FilterIds));

                // StartAmazonId is the cursor for the next page; an empty page leaves it unchanged
                // and ends the loop.
                if (portionOfResult.Count > 0)
                    request.StartAmazonId = portionOfResult[portionOfResult.Count - 1].AmazonFileId;

            } while (portionOfResult.Count >= itemsOnPage);
            return result;
        }

        #endregion

        #region Taint

        /// <summary>
        /// Loads rules and sets Active on each trigger according to whether this device is
        /// included.
        /// </summary>
        public static List<AgentRule> GetRules()
        {
            AgentDeviceRequest agentDeviceRequest = new AgentDeviceRequest();
            agentDeviceRequest.DeviceId = DeviceId;
            var response = serverExchange.SendJsonRequest<List<AgentRule>>("api/Agent/getRules", agentDeviceRequest);

            foreach (var rule in response)
            {
                foreach (var trigger in rule.Triggers)
                {
                    // With process selection Any, the process list is cleared, so a stale list
                    // cannot narrow the match.
                    if (trigger.UploadFileProcessesSelection == EIncludeType.Any)
                        trigger.UploadFileProcessObjects.Clear();

                    // A non-Any selection always gets a list, so the Contains calls below never
                    // run on null; with Any, the list is not touched.
                    if (trigger.Devices == null && trigger.DevicesSelection != EIncludeType.Any)
                        trigger.Devices = new List<int>();

                    // For example, with DevicesSelection Selected, Devices {5, 7} and DeviceId 7,
                    // Active is true; ExceptSelected with the same values gives false.
                    trigger.Active = trigger.DevicesSelection == EIncludeType.Any
                                     || trigger.DevicesSelection == EIncludeType.Selected && trigger.Devices.Contains(DeviceId)
                                     || trigger.DevicesSelection == EIncludeType.ExceptSelected && !trigger.Devices.Contains(DeviceId);
                }
            }
            return response;
        }

        #endregion


        #region Installation

        
        /// <summary>
        /// Sets up the customer during installation and returns the agent key from the reply.
        /// </summary>
        public static string GetTenantAgentKey(string partnerKey, string customerName, ESubscriptionType subscriptionType)
        {
            AgentAgentKeyByTenantNameRequest request = new AgentAgentKeyByTenantNameRequest();
            request.PartnerKey = partnerKey;
            request.Name = customerName;
            request.SubscriptionType = (int)subscriptionType;
            try
            {
                AgentAgentKeyByTenantNameAnswer response = serverExchange.SendJsonRequest<AgentAgentKeyByTenantNameAnswer>("api/Agent/setupCustomerWhileAgentInstallation", request);
                return response.AgentKey;
            }
            catch (Exception ex)
            {
                // A message containing "validationerrors" sets InvalidCredential and throws the
                // credentials exception in place of the original. Otherwise the flag is cleared
                // and the original exception is rethrown.
                RaiseInvalidCredentials(ex.Message.ToLower().Contains("validationerrors"));
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Identifies the device by AgentGlobal.DeviceIdentifier rather than DeviceId, so it can be
        /// asked before RegisterDevice has run.
        /// </summary>
        public static bool IsReconnectNeed()
        {
            AgentIsReconnectNeedRequest request = new AgentIsReconnectNeedRequest();
            request.DeviceIdentifier = AgentGlobal.DeviceIdentifier;
            var response = serverExchange.SendJsonRequest<AgentIsReconnectNeedAnswer>("api/Agent//isReconnectNeeded", request);
            return response.ReconnectNeed;
        }
    }
}
