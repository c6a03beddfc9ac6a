/*
 * Runs a file-monitoring agent: it logs in to a server, loads the user's rules, starts a
 * file-system watcher and a queue timer, and reschedules the whole start sequence after any error.
 * Start stores the credentials and runs InternalStart on a background thread. InternalStart
 * creates the ServiceLib session, reads its state as JSON, loads channels and rules, and starts
 * the online EaseFilterWatcher. Timer services and the watcher report failures to
 * AvtoRestartAfterError. That method stops everything, switches to the offline watcher and encrypt
 * timer when UserHelper.OfflineMode is set, and arms a one-shot timer that calls
 * InternalStart(false) again. The started flag and UserHelper.NeedStop decide whether an error or
 * an outside Stop still acts.
 */
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using DalneVia.Models;
using DalneVia.Queues;
using DalneVia.Timers;
using Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DalneVia
{
    public class ServiceEngine
    {
        /// <summary>
        /// Win32 call that adds one folder to the search path that native DLL loading uses;
        /// SetWinDllFolder passes the architecture subfolder to it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(string path);

        /// <summary>
        /// Session with the server, created by every InternalStart that gets past login. The
        /// watchers' hash and native-message callbacks read this field when they run, so they
        /// always use the newest session.
        /// </summary>
        private ServiceLib m_service;
        private int i;

        /// <summary>
        /// Built once by the constructor, then passed as an array both to ServiceLib.TryConnect and
        /// to the ServiceLib constructor.
        /// </summary>
        List<string> disabledFolders = new List<string>();
        /// <summary>
        /// These three hold the JSON results of GetState, in that order: user info, statistic
        /// channels and statistic rules.
        /// </summary>
        private AgentUserInfoResponseMessage m_info;
        private AgentStatisticChannelsResponseMessage m_channels;
        private AgentStatisticRulesResponseMessage m_rules;
        /// <summary>
        /// Set true by Start and false by Stop under stopObject. AvtoRestartAfterError and
        /// AutoRestartCallback read it so that no error handling or restart runs after an outside
        /// Stop.
        /// </summary>
        private bool started = false;

        /// <summary>
        /// All six timer services, and the offline one below, report errors through
        /// ServiceErrorHandle and ask OnTimersStop when they stop.
        /// </summary>
        private QueueTimerService queueTimerService;
        private ActivityTimerService activityTimerService;
        private StatisticTimerService statisticTimerService;
        private ContentTimerService contentTimerService;
        private ContentUploadTimerService contentUploadTimerService;
        private EncryptTimerService encryptTimerService;

        /// <summary>
        /// Separate encrypt timer used only by offline mode. StartOfflineMode runs it with 5000 and
        /// StopOfflineMode stops it; InternalStop does not touch it.
        /// </summary>
        private EncryptTimerService offlineEncryptTimerService;
        /// <summary>
        /// One-shot restart timer. It is created and disposed only under lock(this), and while it
        /// exists InAutoRestart reports true.
        /// </summary>
        private System.Threading.Timer autoStartTimer;

        /// <summary>
        /// Empty after a successful InternalStart. After an error it holds "Offline" or the
        /// exception message, which keeps InAutoRestart true.
        /// </summary>
        public string LastErrorMessage = "";

        /// <summary>
        /// Credentials and device data saved by Start, so that later InternalStart(false) calls
        /// from the restart timer log in again with the same values.
        /// </summary>
        private string userName;
        private string password;
        private string agentKey;
        private bool useAgentkey;
        private Action afterLoadUserModel;
        private string deviceName;
        private string macAddress;

        IAgentEngineQwner owner;

        /// <summary>
        /// Online watcher; it is non-null only between StartEaseWatcher and StopEaseWatcher, and
        /// InternalStop uses that to decide whether to stop it.
        /// </summary>
        EaseFilterWatcher easeWatcher = null;
        EaseFilterWatcher offlineWatcher = null;
        EaseFilterWatcher bankWatcher = null;

        /// <summary>
        /// Folder names reported by the online watcher's OnScanFolder. It is cleared just before
        /// each watcher start, so it holds only the latest run's folders.
        /// </summary>
        List<string> scannedFolders;

        /// <summary>
        /// Lock used only around reads and writes of started.
        /// </summary>
        object stopObject;

        private List<string> classificationFolders;

        /// <summary>
        /// These five handlers are copied onto AgentGlobal.EncryptionQueue in PreFillWatcher. They
        /// must be set before a watcher is prepared, because a later change reaches the queue only
        /// at the next PreFillWatcher.
        /// </summary>
        public EncryptionQueue.OnIsFileEncryptedDelegate OnIsFileEncrypted;
        public EncryptionQueue.OnLoadFooterDelegate OnLoadFooter;
        public EncryptionQueue.OnIsFileExistDelegate OnIsFileExist;
        public EncryptionQueue.OnDecryptFileDelegate OnDecryptFile;
        public EncryptionQueue.OnEncryptFileDelegate OnEncryptFile;

        /// <summary>
        /// Picks the native library folder next to the entry assembly. IntPtr.Size is 8 in a 64-bit
        /// process and 4 in a 32-bit one, so an app in "&lt;app&gt;" gets "&lt;app&gt;\x64" or
        /// "&lt;app&gt;\x32".
        /// </summary>
        void SetWinDllFolder()
        {
            var codebase = Assembly.GetEntryAssembly();

            var assemblyPath = Path.GetDirectoryName(codebase.Location);
            var win7Folder = Path.Combine(assemblyPath, IntPtr.Size == 8 ? "x64" : "x32");
            SetDllDirectory(win7Folder);
        }

        /// <summary>
        /// Only wires things up and starts nothing. SetWinDllFolder runs here, before any watcher
        /// is created, so that later native loads look in the architecture folder. The
        /// disabled-folder list is also built here, ready for the first Start.
        /// </summary>
        public ServiceEngine(IAgentEngineQwner owner)
        {
            this.owner = owner;
            stopObject = new object();
            FillDisabledFolders();
            myInfoUserName = "";
            myInfoRequestSended = false;
			myInfoRequestRecived = false;

            queueTimerService = new QueueTimerService();
            queueTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            queueTimerService.WaitHandle = OnTimersStop;

            activityTimerService = new ActivityTimerService();
            activityTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            activityTimerService.WaitHandle = OnTimersStop;

            statisticTimerService = new StatisticTimerService(AppDomain.CurrentDomain.BaseDirectory + @"Log\");
            statisticTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            statisticTimerService.WaitHandle = OnTimersStop;

            contentTimerService = new ContentTimerService();
            contentTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            contentTimerService.WaitHandle = OnTimersStop;

            contentUploadTimerService = new ContentUploadTimerService();
            contentUploadTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            contentUploadTimerService.WaitHandle = OnTimersStop;

            encryptTimerService = new EncryptTimerService();
            encryptTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            encryptTimerService.WaitHandle = OnTimersStop;

            offlineEncryptTimerService = new EncryptTimerService();
            offlineEncryptTimerService.ServiceError = new ServiceErrorHandle(ServiceErrorHandle);
            offlineEncryptTimerService.WaitHandle = OnTimersStop;

			easeWatcher = null;
			offlineWatcher = null;

            SetWinDllFolder();

            OnGetSubservice = null;
            OnGetProcessHandles = null;
            OnShowPreventionMessage = null;
            OnGetAllDrives = null;

            OnIsFileEncrypted = null;
            OnLoadFooter = null;
            OnIsFileExist = null;
            OnDecryptFile = null;
            OnEncryptFile = null;

            this.scannedFolders = new List<string>();

            sharedServices = null;
            discoveryEnabled = false;
            statisticEnabled = false;
			backupEnabled = false;
        }

        /// <summary>
        /// Stores the login data, marks the engine started and returns at once. The work runs in
        /// InternalStart on a background thread, which does not keep the process alive. A failed
        /// login reaches the caller only through owner.EngineUserPasswordError; any other failure
        /// goes to the auto-restart path.
        /// </summary>
        public void Start(bool firstStart, string userName, string password, string agentKey, bool useAgentkey, string deviceName,
            string macAddress, Action afterLoadUserModel)
        {
            this.userName = userName;
            this.password = password;
            this.deviceName = deviceName;
            this.agentKey = agentKey;
            this.useAgentkey = useAgentkey;
            this.macAddress = macAddress;
            this.afterLoadUserModel = afterLoadUserModel;
            AgentGlobal.Log.AddLine("Start executed ...");
            started = true;

            new System.Threading.Thread(() => { InternalStart(firstStart); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shared setup for the online and offline watchers. It needs UserHelper.UserModel loaded,
        /// and it points the global EncryptionQueue callbacks at this watcher, so the watcher
        /// prepared last is the one the queue uses.
        /// </summary>
        private void PreFillWatcher(EaseFilterWatcher w)
        {
            w.LicenseKey = UserHelper.UserModel.EaseLicenseKey;
            w.ScanSettings = CreateEaseScanSettings(false);
            w.EventSettings = CreateEaseScanSettings(true);
            w.SubserviceNeed = true;
            w.SaveAsNeed = true;
            w.IgnoreProcesses = UserHelper.UserModel.IgnoreProcesses;
            AgentGlobal.Log.AddLine($"[REMOVABLE MODE]: lic[{w.LicenseKey}], locked={UserHelper.UserModel.CurrentUser.TenantRemovableWatchLocked}");
            w.DiscoveryEnabled = discoveryEnabled;
            w.StatisticEnabled = statisticEnabled;
            w.TenantId = UserHelper.UserModel.CurrentUser.TenantId;

            // The hash is taken through m_service as it stands when a file is checked, not when
            // the watcher is prepared.
            w.OnCalculateCheckSumm += (string fileName) =>
            {
                return m_service.CalcFileHash(fileName);
            };
            // Each += adds the event's current delegate value, so handlers added to this engine's
            // events after this point do not reach a watcher that is already prepared.
            w.OnGetSubservice += this.OnGetSubservice;
            w.OnGetProcessHandles += OnGetProcessHandles;
            w.OnGetAllDrives += OnGetAllDrives;

            // The queue asks this watcher's file cache for content hashes, so it is tied to the
            // last watcher prepared.
            AgentGlobal.EncryptionQueue.OnGetContentHash = (string fileName, bool useCache) =>
            {
                return w.GetCheckSummFromFileCache(fileName, useCache);
            };

            AgentGlobal.EncryptionQueue.OnIsFileEncrypted = this.OnIsFileEncrypted;
            AgentGlobal.EncryptionQueue.OnLoadFooter = this.OnLoadFooter;
            AgentGlobal.EncryptionQueue.OnIsFileExist = this.OnIsFileExist;
            AgentGlobal.EncryptionQueue.OnDecryptFile = this.OnDecryptFile;
            AgentGlobal.EncryptionQueue.OnEncryptFile = this.OnEncryptFile;

            AgentGlobal.EncryptionQueue.OnGetDriveType = (fileName) =>
            {
                return w.GetDriveType(fileName);
            };
        }

        /// <summary>
        /// Offline counterpart of StartEaseWatcher. It never prevents main events (PreventionNeed
        /// false), does not look up protection rules for events and does not record scanned
        /// folders.
        /// </summary>
        private void StartOfflineWatcher()
        {
            offlineWatcher = new EaseFilterWatcher(false);
            this.PreFillWatcher(offlineWatcher);

            // Debug mode follows SystemUser, the same test that CreateEaseScanSettings used in
            // PreFillWatcher to choose debug folders.
            offlineWatcher.DebugMode = this.SystemUser();
            offlineWatcher.PreventionNeed = false;
            offlineWatcher.SubservicePreventionNeed = ProtectionRuleHelper.SubservicePreventionNeed;
            offlineWatcher.SaveAsPreventionNeed = ProtectionRuleHelper.SaveAsPreventionNeed;
            offlineWatcher.BeforeOpenNeed = AgentGlobal.EncryptionQueue.IsActive;
            offlineWatcher.ForOffline = true;

            // The scan-started line is logged under a fresh object. logObject is then replaced,
            // and the progress and finished lines for that drive are logged under it, so they
            // share one key.
            object logObject = null;
            offlineWatcher.OnDriveScanStarted += (watcher, info) =>
            {
                AgentGlobal.Log.AddIterationOperLine(new object(), false, $"(Offline) Full scan started for drive: {info.Name}");
                logObject = new object();
            };
            offlineWatcher.OnDriveScanFinished += (watcher, info, fileCount) =>
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, true, $"(Offline) Full scan finisfed for drive: {info.Name}; items found: {fileCount}");
            };
            offlineWatcher.OnScanProcess += (watcher, info, totalCount) =>
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, false, $"(Offline) Scanning file: {info.Name}. Current count: {totalCount}");
            };
            offlineWatcher.OnStartScanStarted += (watcher) =>
            {
                if (discoveryEnabled) { AgentGlobal.PersistentQueue.ScanStarted(); }
            };
            offlineWatcher.OnScanFile += (watcher, info) =>
            {
                if (discoveryEnabled) { AgentGlobal.PersistentQueue.ScanUpdateFile(info); }
            };
            offlineWatcher.OnStartScanFinished += (watcher) =>
            {
                if (discoveryEnabled) { AgentGlobal.PersistentQueue.ScanFinished(); }
            };

            // New files (create, copy or move) go to ExtractFiltersFromNewFile. A statistic record
            // is written only when both statistic and discovery are on. Any exception is logged
            // and swallowed so the watcher's callback returns normally.
            offlineWatcher.OnEvent += (watcher, info) =>
            {
                try
                {
                    if (!UserHelper.IsIgnoreFileName(info.FileName))
					{
						if (info.EventKind == EaseFilterEventKind.Create
						|| info.EventKind == EaseFilterEventKind.Copy
						|| info.EventKind == EaseFilterEventKind.Move)
                    {
						AgentGlobal.EncryptionQueue.ExtractFiltersFromNewFile(info.FileName, info.DriveType);
                    }

					if ((this.statisticEnabled) && (this.discoveryEnabled))
					{
                        var sensitiveType = ProtectionRuleHelper.GetSensitiveType(info);
						var contentFilters = ProtectionRuleHelper.GetFileContentFilters(info.FileName);
						AgentGlobal.StatisticLogger.AddWatcherEvent(info, sensitiveType, contentFilters, false);
					}
					}
                }
                catch (Exception ex)
                {
                    AgentGlobal.Log.PublishError(ex);
                }
            };
            // Ignored file names skip the encryption queue's pre-open handling.
            offlineWatcher.OnBeforeFileOpen += (watcher, info) =>
            {
                if (!UserHelper.IsIgnoreFileName(info.FileName))
                {
                    AgentGlobal.EncryptionQueue.BeforeFileOpen(info.FileName, info.ProcessName, info.SessionId, info.DriveType);
                }
            };
            offlineWatcher.OnIsFileBusy += (watcher, fileName) =>
            {
                return AgentGlobal.EncryptionQueue.IsFileBusy(fileName);
            };
            offlineWatcher.OnException += (watcher, ex) =>
            {
            };
            // Raw native messages from the driver are handed to the current ServiceLib session.
            offlineWatcher.OnNativeMessage += (watcher, messagePtr, message, needForLog, needForPrevent, prevented) =>
            {
                m_service.Handle(messagePtr);
            };
            offlineWatcher.Start();
            AgentGlobal.InitializationPlace = AgentInitializationPlace.Initialized;
        }

        /// <summary>
        /// Order matters: offline channels and rules are loaded, and the encryption queue is
        /// prepared with the stored password and tenant, before the watcher that feeds the queue
        /// starts. The encrypt timer starts last, with 5000.
        /// </summary>
        private void StartOfflineMode()
        {
            ProtectionRuleHelper.GetStatisticChannelsOffline();
            ProtectionRuleHelper.GetStatisticRulesOffline();
            AgentGlobal.EncryptionQueue.Prepare(UserHelper.UserModel.EncryptPassword, UserHelper.UserModel.CurrentUser.TenantId, false);
            this.sharedServices = ProtectionRuleHelper.GetSharedServices();
            this.StartOfflineWatcher();
            this.offlineEncryptTimerService.Run(5000, true);
        }

        /// <summary>
        /// Stops the offline timer and watcher. It clears the queue callbacks, which still point at
        /// the stopped watcher from PreFillWatcher.
        /// </summary>
        private void StopOfflineMode()
        {
            if (this.offlineEncryptTimerService.Active) { this.offlineEncryptTimerService.Stop(); }
            if (this.offlineWatcher != null)
            {
                this.offlineWatcher.Stop();
                this.offlineWatcher = null;
                AgentGlobal.EncryptionQueue.OnGetContentHash = null;
                AgentGlobal.EncryptionQueue.OnIsFileEncrypted = null;
                AgentGlobal.EncryptionQueue.OnLoadFooter = null;
                AgentGlobal.EncryptionQueue.OnIsFileExist = null;
                AgentGlobal.EncryptionQueue.OnDecryptFile = null;
                AgentGlobal.EncryptionQueue.OnEncryptFile = null;
                AgentGlobal.EncryptionQueue.OnGetDriveType = null;
            }
        }

        /// <summary>
        /// ServiceLib returns three JSON strings, and each is deserialized into its response type.
        /// Any exception thrown here ends in InternalStart's catch and therefore in an
        /// auto-restart.
        /// </summary>
        private void GetState()
        {
            String info;
            String progress;
            String state;
            m_service.GetState(out info, out progress, out state);

            m_info = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentUserInfoResponseMessage>(info);
            m_channels = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentStatisticChannelsResponseMessage>(progress);
            m_rules = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentStatisticRulesResponseMessage>(state);
        }

        /// <summary>
        /// The full start sequence. On a first start, a failed TryConnect tells the owner and
        /// returns without scheduling a restart. Later calls (firstStart false, from the restart
        /// timer) skip that check. Rules and channels are loaded, and afterLoadUserModel runs,
        /// before the watcher starts, because the watcher's callbacks use them. Any exception leads
        /// to AvtoRestartAfterError with "start".
        /// </summary>
        private void InternalStart(bool firstStart)
        {
            try
            {
                UserHelper.InitDeviceIdentifier();
                if (firstStart)
                {
                    if (!ServiceLib.TryConnect(UserHelper.DeviceIdentifier, AgentGlobal.GetServerURL(true), userName, password, agentKey,
                        useAgentkey, disabledFolders.ToArray()))
                    {
                        if (owner != null)
                        {
                            owner.EngineUserPasswordError();
                        }
                        return;
                    }
                    AgentGlobal.Log.AddLine("First start executed Ok");
                }

                // A new session replaces any earlier one, and the watcher callbacks pick it up
                // through the field.
                m_service = new ServiceLib(UserHelper.DeviceIdentifier, AgentGlobal.GetServerURL(true), userName, password, agentKey,
                    useAgentkey, disabledFolders.ToArray());

                GetState();

                AgentGlobal.EncryptionKernel.Prepare(UserHelper.UserModel.EncryptPassword);

                UserHelper.GetIgnoredDrives();
                ProtectionRuleHelper.GetStatisticChannelsServicelib(m_channels.Channels);
                ProtectionRuleHelper.GetStatisticRulesServicelib(m_rules.Rules);
                // Runs after the user model, drives and rules are loaded but before the watcher
                // starts.
                if (this.afterLoadUserModel != null) { this.afterLoadUserModel(); }

                AgentGlobal.Log.AddIterationOperLine(activityTimerService, false, "Watchers start ....");
                this.StartEaseWatcher();

                // The interval is given in seconds and the timer takes milliseconds; for example,
                // 30 becomes 30000.
                queueTimerService.Run(UserHelper.QueueTimerIntervalSec * 1000, true);

                // Clearing the message makes InAutoRestart false once the restart timer has been
                // disposed.
                LastErrorMessage = "";
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.AddLine("ServiceEngine exception: " + ex.ToString());
                this.AvtoRestartAfterError(ex, "start");
            }
        }

        /// <summary>
        /// True for one fixed agent key when the key is used. Otherwise it is true when the
        /// lower-cased user name is one of twelve fixed names. The result switches the watchers
        /// into debug mode and limits them to the debug folder settings.
        /// </summary>
        public bool SystemUser()
        {
            if (useAgentkey) { return agentKey == "1111-1111-1111-1111"; }
            string u = userName.ToLower();
            return (u == "qa01@company.example")
                || (u == "qa02@company.example")
                || (u == "qa03@company.example")
                || (u == "qa04@company.example")
                || (u == "qa05@company.example")
                || (u == "qa06@company.example")
                || (u == "qa07@company.example")
                || (u == "qa08@company.example")
                || (u == "qa09@company.example")
                || (u == "qa10@company.example")
                || (u == "qa11@company.example")
                || (u == "qa12@company.example");
        }

        /// <summary>
        /// Adds one folder entry per fixed drive and then the disabled root folders. The forEvents
        /// flag does not change the result here.
        /// </summary>
        private void FillDebugFolderSettings(List<EaseFilterFolderSetting> folderSettings, bool forEvents)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == System.IO.DriveType.Fixed))
            {
                // In debug mode only <drive>\Temp\Welravex\ on each fixed drive is watched, in
                // lower case. For example "C:\" gives "c:\temp\welravex\".
                string tmpDir = (drive.Name + @"Temp\Welravex\").ToLower();
                AddFolderSettings(folderSettings, tmpDir, EaseFilterFolderType.Usual);
            }            
            AddDisableRootFolders(folderSettings);
        }

        /// <summary>
        /// Each watcher calls this twice: forEvents false gives ScanSettings and true gives
        /// EventSettings. Extensions are forced to a leading dot and lower case, so "DOCX" becomes
        /// ".docx" and ".Pdf" becomes ".pdf".
        /// </summary>
        EaseFilterSettings CreateEaseScanSettings(bool forEvents)
        {
            var ret = new EaseFilterSettings();
            foreach (string ext in UserHelper.UserModel.GetExtensionsArray())
            {
                ret.Extensions.Add(((ext.StartsWith(".") ? "" : ".") + ext).ToLower());
            }

            if (SystemUser())
            {
                FillDebugFolderSettings(ret.FolderSettings, forEvents);
                return ret;
            }
            FillNormalFolderSettings(ret.FolderSettings, forEvents);
            return ret;
        }

        /// <summary>
        /// Online watcher setup. Prevention follows the loaded rules, OnCheckPrevent decides
        /// blocking, and OnEvent attaches rule data and feeds the queues. A watcher exception
        /// restarts the whole engine.
        /// </summary>
        private void StartEaseWatcher()
        {
            easeWatcher = new EaseFilterWatcher(false);
            this.PreFillWatcher(easeWatcher);

            easeWatcher.DebugMode = this.SystemUser();
            easeWatcher.PreventionNeed = ProtectionRuleHelper.PreventionNeed;
            easeWatcher.SubservicePreventionNeed = ProtectionRuleHelper.SubservicePreventionNeed;
            easeWatcher.SaveAsPreventionNeed = ProtectionRuleHelper.SaveAsPreventionNeed;
            easeWatcher.BeforeOpenNeed = AgentGlobal.EncryptionQueue.IsActive;
            easeWatcher.ForOffline = false;

            object logObject = null;
            easeWatcher.OnDriveScanStarted += (watcher, info) =>
            {
                AgentGlobal.Log.AddIterationOperLine(new object(), false, $"Full scan started for drive: {info.Name}");
                logObject = new object();
            };
            easeWatcher.OnDriveScanFinished += (watcher, info, fileCount) =>
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, true, $"Full scan finisfed for drive: {info.Name}; items found: {fileCount} ");
            };
            easeWatcher.OnScanProcess += (watcher, info, totalCount) =>
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, false, $"Scanning file: {info.Name}. Current count: {totalCount}");
            };
            easeWatcher.OnStartScanStarted += (watcher) =>
            {
                if (discoveryEnabled) { AgentGlobal.PersistentQueue.ScanStarted(); }
            };
            easeWatcher.OnScanFile += (watcher, info) =>
            {
                if (discoveryEnabled) { AgentGlobal.PersistentQueue.ScanUpdateFile(info); }
            };
            easeWatcher.OnStartScanFinished += (watcher) =>
            {
                if (discoveryEnabled) { AgentGlobal.PersistentQueue.ScanFinished(); }
            };
            easeWatcher.OnScanFolder += (watcher, folderName) =>
            {
                this.scannedFolders.Add(folderName);
            };

            easeWatcher.OnEvent += (watcher, info) =>
            {
                // Counts every event, including ignored and prevented ones.
                AgentGlobal.EventCount++;
                // Non-prevented events get their matching rule from FindProtectionRule. A
                // prevented event keeps the AdditionalInfo it arrived with.
                if (!info.Prevented)
                {
                    info.AdditionalInfo = ProtectionRuleHelper.FindProtectionRule(info);
                }
                
                if (!UserHelper.IsIgnoreFileName(info.FileName))
                {
                    if (!info.Prevented)
                    {
                        if (info.EventKind == EaseFilterEventKind.Create
                            || info.EventKind == EaseFilterEventKind.Copy
                            || info.EventKind == EaseFilterEventKind.Move)
                        {
                            AgentGlobal.EncryptionQueue.ExtractFiltersFromNewFile(info.FileName, info.DriveType);
                        }

                        // The on-the-fly filter queue is fed only when statistics are on, and only
                        // with non-prevented events.
                        if (this.statisticEnabled)
                        {
                            AgentGlobal.OnFlyFilterQueue.ProcessWatcherEvent(info);
                        }
                    }

                    if ((this.statisticEnabled) && (this.discoveryEnabled))
                    {
                        var sensitiveType = ProtectionRuleHelper.GetSensitiveType(info);
                        var contentFilters = ProtectionRuleHelper.GetFileContentFilters(info.FileName);
                        AgentGlobal.StatisticLogger.AddWatcherEvent(info, sensitiveType, contentFilters, false);
                    }
                }

                // The prevention message is raised even for ignored file names, because this check
                // sits outside the ignore test; it needs rule data on the event.
                if (info.Prevented && info.AdditionalInfo != null)
                {
                    OnShowPreventionMessage(info);
                }
            };
            // Returning true blocks the operation. The two named processes are blocked outright on
            // Windows versions above 6.2 when subservice prevention is on; for example, 6.2 falls
            // through, while 6.3 and 10.0 return true. Other cases clear SubService and block only
            // when a prevent rule matches a non-ignored file.
            easeWatcher.OnCheckPrevent += (watcher, info) =>
            {
                if (info.ProcessName == "DataExchangeHost" || info.ProcessName == "iexplore")
                {
                    if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 2))
                    {
                        if (ProtectionRuleHelper.SubservicePreventionNeed)
                        {
                            return true;
                        }
                    }
                }
                info.SubService = "";

                if (!UserHelper.IsIgnoreFileName(info.FileName))
                {
                    info.AdditionalInfo = ProtectionRuleHelper.FindPreventProtectionRule(info);
                    return info.AdditionalInfo != null;
                }
                return false;
            };
            easeWatcher.OnBeforeFileOpen += (watcher, info) =>
            {
                if (!UserHelper.IsIgnoreFileName(info.FileName))
                {
                    AgentGlobal.EncryptionQueue.BeforeFileOpen(info.FileName, info.ProcessName, info.SessionId, info.DriveType);
                }
            };
            easeWatcher.OnIsFileBusy += (watcher, fileName) =>
            {
                return AgentGlobal.EncryptionQueue.IsFileBusy(fileName);
            };
            // Unlike the offline watcher, an online watcher error triggers the full
            // stop-and-restart path, tagged "wtch".
            easeWatcher.OnException += (watcher, ex) =>
            {
                this.AvtoRestartAfterError(ex, "wtch");
            };
            easeWatcher.OnNativeMessage += (watcher, messagePtr, message, needForLog, needForPrevent, prevented) =>
            {
                m_service.Handle(messagePtr);
            };

            // Cleared before Start so that OnScanFolder fills the list only for this run.
            scannedFolders.Clear();
            easeWatcher.Start();
            AgentGlobal.InitializationPlace = AgentInitializationPlace.Initialized;
        }

        /// <summary>
        /// These statics are shared by every ServiceEngine instance. They track one request for
        /// user info: whether it was sent, whether an answer came, and the user name from that
        /// answer.
        /// </summary>
        private static string myInfoUserName = "";
        private static bool myInfoRequestSended = false;
		private static  bool myInfoRequestRecived = false;
		private static object myInfoLockObject = new object();
        private static System.Threading.Timer myInfoTimer = null;

		/// <summary>
		/// Timer callback that drops any pending or answered request state.
		/// </summary>
		private void MyInfoTimerCallback(object state)
		{
			lock (myInfoLockObject)
			{
				myInfoRequestSended = false;
                myInfoRequestRecived = false;
            }
        }

		private static void MyInfoInitRequestState()
		{
			lock (myInfoLockObject)
			{
				myInfoRequestSended = false;
                myInfoRequestRecived = false;
            }
		}

        /// <summary>
        /// Accepts an answer only while a request is marked as sent. For example, with sent true it
        /// stores userName and leaves sent false and received true; with no request pending it
        /// simply resets both flags.
        /// </summary>
        public static void MyInfoSetAsver(string userName)
        {
			if (myInfoRequestSended)
			{
				lock (myInfoLockObject)
				{
					myInfoUserName = userName;
					myInfoRequestSended = false;
                    myInfoRequestRecived = true;
				}
			}
			else
			{
				MyInfoInitRequestState();
			}
        }

        /// <summary>
        /// Optional hook for the timer services; when it is null, OnTimersStop answers false.
        /// </summary>
        public ServiceWaitHandle TimerStopWaitHandle;

        private void StopEaseWatcher()
        {
            if (easeWatcher != null)
            {
                easeWatcher.Stop();
                easeWatcher = null;
                AgentGlobal.EncryptionQueue.OnGetContentHash = null;
                AgentGlobal.EncryptionQueue.OnIsFileEncrypted = null;
                AgentGlobal.EncryptionQueue.OnLoadFooter = null;
                AgentGlobal.EncryptionQueue.OnIsFileExist = null;
                AgentGlobal.EncryptionQueue.OnDecryptFile = null;
                AgentGlobal.EncryptionQueue.OnEncryptFile = null;
                AgentGlobal.EncryptionQueue.OnGetDriveType = null;
            }
        }

        /// <summary>
        /// Central error path for the watcher, the timers and InternalStart. It does nothing after
        /// an outside Stop, and SetNeedStop lets only the first caller past while NeedStop is set.
        /// The error is logged as a warning for lost connections and as a critical error otherwise.
        /// Then everything is stopped, offline mode starts if UserHelper.OfflineMode is set, and a
        /// one-shot timer is armed to run InternalStart(false).
        /// </summary>
        public void AvtoRestartAfterError(Exception ex, string process)
        {
            lock (stopObject)
            {
                if (!started) return;
            }

            LastErrorMessage = UserHelper.OfflineMode ? "Offline" : ex != null ? ex.Message : "";
            UserHelper.SaveIgnoreDrive(LastErrorMessage);

            if (SetNeedStop()) return;
            if (ex != null)
            {
                if (UserHelper.IsNoConnectionException(ex))
                {
                    AgentGlobal.Log.AddLine($"WARNING. No connection to web server ({ex.Message})");
                }
                else
                {
                    UserHelper.PublishCriticalError(this.userName, this.agentKey, this.deviceName, ex, process);
                }
            }
            else
            {
                AgentGlobal.Log.PublishErrorMessage($"AvtoRestartAfterError No exception");
            }
            InternalStop();

            if (UserHelper.OfflineMode)
            {
                if (this.offlineWatcher == null)
                {
                    var logObject = new object();
                    AgentGlobal.Log.AddIterationOperLine(logObject, false, $"Turn on offline mode");
                    StartOfflineMode();
                    AgentGlobal.Log.AddIterationOperLine(logObject, true, $"Turn on offline mode Ok");
                }
            }

            // 600 seconds applies only in offline mode. Online mode uses the configured interval,
            // and the state flag marks a WebException timeout only for the log text. With an
            // interval of 60, the timer fires once after 60000 ms, because a period of 0 means no
            // repeat.
            var sleepSec = 600;
            var isTimeoutException = false;
            if (!UserHelper.OfflineMode)
            {
                sleepSec = UserHelper.GetAutoRestartIntervalInSecond();
                var webEx = ex as WebException;
                isTimeoutException = (webEx != null) ? webEx.Status == WebExceptionStatus.Timeout : false;
            }
            AgentGlobal.Log.AddLine($"Waiting {sleepSec} sec before attempt to restart {(isTimeoutException ? "offline" : "online")} mode ....");

            lock (this)
            {
                autoStartTimer = new System.Threading.Timer(new System.Threading.TimerCallback(AutoRestartCallback),
                    isTimeoutException, sleepSec * 1000, 0);
            }
        }

        /// <summary>
        /// Flushes the logger and clears started first, so pending restart callbacks and late
        /// errors do nothing. It runs InternalStop only if no stop is already in progress, then
        /// leaves offline mode.
        /// </summary>
        public void Stop()
        {
            AgentGlobal.Log.AddLine("Stop by outside commmand");
            if (AgentGlobal.Logger != null)
            {
                AgentGlobal.Logger.WriteToLog(true);
            }
            lock (stopObject)
            {
                started = false;
            }
            if (!SetNeedStop())
            {
                InternalStop();
            }
            if (UserHelper.OfflineMode)
            {
                this.StopOfflineMode();
                UserHelper.OfflineMode = false;
            }
        }

        /// <summary>
        /// Stops each active timer service and then the online watcher, clearing Helpers.Watcher
        /// before the watcher stops. The statistic file is released last. The offline watcher and
        /// the offline timer are left to StopOfflineMode.
        /// </summary>
        private void InternalStop()
        {
            if (!UserHelper.OfflineMode) AgentGlobal.Log.AddLine("Processing  stop  ...");

            if (encryptTimerService.Active) encryptTimerService.Stop();
            if (contentTimerService.Active) contentTimerService.Stop();
            if (contentUploadTimerService.Active) contentUploadTimerService.Stop();

            if (statisticTimerService.Active) statisticTimerService.Stop();
            if (queueTimerService.Active) queueTimerService.Stop();
            if (activityTimerService.Active) activityTimerService.Stop();
            if (easeWatcher != null)
            {
                AgentGlobal.Log.AddIterationOperLine(activityTimerService, false, "Watchers stop ....");
                Helpers.Watcher.Clear();
                StopEaseWatcher();
                AgentGlobal.Log.AddIterationOperLine(activityTimerService, true, "Watchers stop Ok");
            }
            if (!UserHelper.OfflineMode) AgentGlobal.Log.AddLine("Processing stoped");
            AgentGlobal.StatisticLogger.DisposeFile();
        }

        private void ServiceErrorHandle(TimerServiceBase sender, Exception ex, string process)
        {
            AvtoRestartAfterError(ex, process);
        }

        /// <summary>
        /// Test-and-set under lock(this). It returns true if a stop is already flagged; otherwise
        /// it sets the flag and returns false, and that caller performs the stop.
        /// </summary>
        private bool SetNeedStop()
        {
            lock (this)
            {
                if (UserHelper.NeedStop)
                {
                    return true;
                }
                UserHelper.NeedStop = true;
            }
            return false;
        }

        /// <summary>
        /// Disposes the one-shot timer and restarts online mode, unless Stop has run since.
        /// InternalStart runs while lock(this) is held. Monitor locks are re-entrant, so if it
        /// fails, the nested lock in AvtoRestartAfterError on the same thread does not block.
        /// </summary>
        private void AutoRestartCallback(object state)
        {
            bool isOffline;
            lock (this)
            {
                if (autoStartTimer != null)
                {
                    autoStartTimer.Dispose();
                    autoStartTimer = null;
                }
                if (!started) return;
                isOffline = (bool)state;
                AgentGlobal.Log.AddLine($"Attempt to restart {(isOffline ? "offline" : "online")} mode ...");
                InternalStart(false);
            }
        }
        
        private bool OnTimersStop(TimerServiceBase sender, int alltime)
        {
            return TimerStopWaitHandle != null && TimerStopWaitHandle(sender, alltime);
        }

        /// <summary>
        /// Folders sent to the server as excluded: system and program locations from environment
        /// variables, fixed Program Files paths on several drives, and the application's own
        /// folder. ExcludeAppData then adds per-profile data folders.
        /// </summary>
        private void FillDisabledFolders()
        {
            disabledFolders.Add(System.Environment.GetEnvironmentVariable("windir"));
            disabledFolders.Add(System.Environment.GetEnvironmentVariable("systemroot"));
            disabledFolders.Add(System.Environment.GetEnvironmentVariable("programfiles(x86)"));
            disabledFolders.Add(System.Environment.GetEnvironmentVariable("programfiles"));
            disabledFolders.Add(System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE"));
            disabledFolders.Add(System.Environment.GetEnvironmentVariable("APPDATA"));
            disabledFolders.Add(@"h:\Program Files (x86)");
            disabledFolders.Add(@"k:\Program Files");
            disabledFolders.Add(@"k:\Program Files (x86)");
            disabledFolders.Add(@"l:\Program Files (x86)");
            disabledFolders.Add(@"m:\Program Files (x86)");
            disabledFolders.Add(@"m:\Program Files");

            // application folder
            var codebase = Assembly.GetEntryAssembly();
            var assemblyPath = Path.GetDirectoryName(codebase.Location);
            disabledFolders.Add(assemblyPath);

            UserHelper.GetDrives();
            ExcludeAppData();
        }

        /// <summary>
        /// Cuts PUBLIC at its last backslash to get the profiles root, for example
        /// "C:\Users\Public" to "C:\Users". For every subfolder there it adds
        /// "&lt;root&gt;\&lt;name&gt;\APPDATA" and "&lt;root&gt;\&lt;name&gt;\Application Data". If
        /// PUBLIC is unset or empty, nothing is added.
        /// </summary>
        private void ExcludeAppData()
        {
            string driveLetter = System.Environment.GetEnvironmentVariable("PUBLIC");
            if (driveLetter == null || driveLetter == "")
            {
                return;
            }

            int n;
            for (n = driveLetter.Length - 1; n >= 0; n--)
            {
                if (driveLetter[n] == '\\')
                {
                    driveLetter = driveLetter.Substring(0, n);
                    break;
                }
            }

            DirectoryInfo Dir = new DirectoryInfo(driveLetter);
            FileSystemInfo[] Files = Dir.GetFileSystemInfos();

            foreach (FileSystemInfo File in Files)
            {
                if ((File.Attributes & FileAttributes.Directory) != 0)
                {
                    disabledFolders.Add(driveLetter + '\\' + File.Name + "\\APPDATA");
                    disabledFolders.Add(driveLetter + '\\' + File.Name + "\\Application Data");
                }
            }
        }

        /// <summary>
        /// Replaces "x:" with "Drive X" and keeps the rest of the path; for example, "c:\data"
        /// gives n = 1 and becomes "Drive C\data". A path with no colon is returned unchanged.
        /// </summary>
        private string ReplaceDriveLetter(string path)
        {
            int n = path.IndexOf(":");
            if (n >= 0)
            {
                return path.Substring(0, n - 1) + "Drive " + char.ToUpper(path[n - 1]) + ((n < path.Length) ? path.Substring(n + 1) : "");
            }
            return path;
        }

        /// <summary>
        /// True while started and a restart is pending or the last start ended in an error.
        /// </summary>
        public bool InAutoRestart
        {
            get
            {
                return Started && (autoStartTimer != null || LastErrorMessage != "");
            }
        }

        public bool Started
        {
            get
            {
                return started;
            }
        }

        /// <summary>
        /// These four events start as null in the constructor and are passed to each watcher by
        /// PreFillWatcher.
        /// </summary>
        public event
            Func<EaseFilterWatcher, string, int, string> OnGetSubservice;

        public event
            Func<EaseFilterWatcher, string, int, Dictionary<IntPtr, string>> OnGetProcessHandles;

        public event
            Action<EaseFilterEventInfo> OnShowPreventionMessage;

        public event
            Func<int, List<AgentDriveInfo>> OnGetAllDrives;
        
        /// <summary>
        /// Both flags are set false by the constructor. discoveryEnabled gates the scan queue
        /// calls, and both flags together gate statistic records. sharedServices is filled only
        /// when offline mode starts.
        /// </summary>
        private List<string> sharedServices = null;
        private bool discoveryEnabled = false;
        private bool statisticEnabled = false;
        private bool backupEnabled = false;
    }
}
