/*
 * Runs the agent's lifecycle. Start stores the config and hands InternalStart to a helper;
 * InternalStart upgrades the local database and authenticates, either online or from saved
 * settings. It then loads rules, filters and cloud sources and starts the file-event watcher, the
 * scan task, the standard watcher and several timer services. Every exception handler wired here
 * calls AvtoRestartAfterError. That method either switches an authorized agent to offline mode, or
 * stops everything, may restore the database from a copy, waits and calls InternalStart again. The
 * started flag, under stopObject, and AgentGlobal.NeedStop, under a lock on this instance,
 * together decide whether an error restarts the agent and who runs InternalStop.
 */
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using DalneVia.Queues;
using DalneVia.Timers;
using TaldaLin;
using AFAgentServiceCommon.Classes;
using Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalneVia
{
    public class AgentEngine
    {
        /// <summary>
        /// Native import used by SetWinDllFolder to add a folder to the process-wide search path
        /// for native DLLs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(string path);

        /// <summary>
        /// Set by Start and read throughout startup and the error path; it is saved back to disk
        /// when the agent key, icon state or uninstall key changes.
        /// </summary>
        private ConfigFile configFile;
        /// <summary>
        /// Built by InitCreds on each start from tenant settings and the device name, shared with
        /// the persistent queue and the queue timer, and cleared by InternalStop.
        /// </summary>
        private RemoteCredentials creds;
        /// <summary>
        /// True between Start and Stop; guarded by stopObject and checked by the restart logic so
        /// that a stopped engine never restarts.
        /// </summary>
        private bool started;
        private QueueTimerService queueTimerService;
        private V2ActivityTimerService v2ActivityTimerService;
        private StatisticTimerService statisticTimerService;
        private ContentTimerService contentTimerService;
        private ContentUploadTimerService contentUploadTimerService;
        private EncryptTimerService encryptTimerService;
        private FailedCommitTimerService failedCommitTimerService;
        /// <summary>
        /// Notified through EngineCredentialsError when startup fails with an invalid credential;
        /// may be null, which the catch block checks.
        /// </summary>
        private IAgentEngineQwner owner;
        /// <summary>
        /// Recreated on every InternalStart by StartEaseWatcher and set to null by StopEaseWatcher;
        /// InternalStop uses its null state to decide whether the watchers and scan task need
        /// stopping.
        /// </summary>
        private EaseFilterWatcher easeWatcher;
        private ScanTask scanTask;
        /// <summary>
        /// Lock object used only to read and write started, so Stop and the restart wait loop see a
        /// consistent value.
        /// </summary>
        private object stopObject;
        /// <summary>
        /// Copied from the device settings on each InternalStart, before the watchers and timers
        /// start; the event handlers read it to decide whether to persist scan and watcher results.
        /// </summary>
        private bool discoveryEnabled;
        private bool statisticEnabled;
        /// <summary>
        /// Exists only when URL history is enabled in settings; created during startup and disposed
        /// at the end of InternalStop.
        /// </summary>
        private UrlHistory urlHistory;
        /// <summary>
        /// Created once in the constructor and reused across restarts; InternalStop stops it even
        /// when it was never started.
        /// </summary>
        private StandartWatcher standartWatcher;

        /// <summary>
        /// These owner-supplied events are copied into the watcher by PreFillWatcher each time it
        /// is built, so handlers added later reach the watcher only after the next start.
        /// </summary>
        public event Func<EaseFilterWatcher, string, int, string> OnGetSubservice;
        public event Func<EaseFilterWatcher, string, int, Dictionary<IntPtr, string>> OnGetProcessHandles;
        public event Action<EaseFilterEventInfo> OnShowPreventionMessage;

        public event Func<int, List<AgentDriveInfo>> OnGetAllDrives;

        /// <summary>
        /// Owner-supplied callbacks that PreFillWatcher copies onto AgentGlobal.EncryptionQueue;
        /// they are read at watcher build time, not when they are assigned.
        /// </summary>
        public DalneVia.Queues.EncryptionQueue.OnIsFileEncryptedDelegate OnIsFileEncrypted = null;
        public DalneVia.Queues.EncryptionQueue.OnLoadFooterDelegate OnLoadFooter = null;
        public DalneVia.Queues.EncryptionQueue.OnIsFileExistDelegate OnIsFileExist = null;

        public DalneVia.Queues.EncryptionQueue.OnDecryptFileDelegate OnDecryptFile = null;
        public DalneVia.Queues.EncryptionQueue.OnEncryptFileDelegate OnEncryptFile = null;
        public DalneVia.Queues.EncryptionQueue.OnNotifyFileChangedDelegate OnNotifyFileChanged = null;

        /// <summary>
        /// Holds the message of the exception that triggered the last stop-and-restart; cleared at
        /// the start of InternalStart and when switching to offline mode.
        /// </summary>
        public string LastErrorMessage = "";

        /// <summary>
        /// Builds the timer services once; Start and the restart path later only call Run and Stop
        /// on them. Each timer's OnException goes to TimerOnException, so a failure in any timer
        /// triggers the same restart logic.
        /// </summary>
        public AgentEngine(IAgentEngineQwner owner)
        {
            this.owner = owner;
            configFile = null;

            stopObject = new object();

            queueTimerService = new QueueTimerService();
            queueTimerService.OnException = TimerOnException;

            v2ActivityTimerService = new V2ActivityTimerService();
            v2ActivityTimerService.OnException = TimerOnException;

            // Statistics are written under a Log folder inside the application base directory.
            statisticTimerService = new StatisticTimerService(AppDomain.CurrentDomain.BaseDirectory + @"Log\");
            statisticTimerService.OnException = TimerOnException;

            contentTimerService = new ContentTimerService();
            contentTimerService.OnException = TimerOnException;

            contentUploadTimerService = new ContentUploadTimerService();
            contentUploadTimerService.OnException = TimerOnException;

            encryptTimerService = new EncryptTimerService();
            encryptTimerService.OnException = TimerOnException;

            failedCommitTimerService = new FailedCommitTimerService();
            failedCommitTimerService.OnException = TimerOnException;

            easeWatcher = null;

            // Runs before any native component is loaded, so the architecture-specific DLL folder
            // is already on the search path.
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
            OnNotifyFileChanged = null;

            discoveryEnabled = false;
            statisticEnabled = false;

            // Registration happens once per engine, before the first database access in
            // InternalStart.
            SQLLiteHelper.Register();
            standartWatcher = new StandartWatcher();
        }

        /// <summary>
        /// Points the native DLL search at an x64 or x32 subfolder next to the entry assembly,
        /// chosen by pointer size: IntPtr.Size is 8 in a 64-bit process, so a 64-bit process uses
        /// the x64 folder.
        /// </summary>
        private void SetWinDllFolder()
        {
            // https://stackoverflow.com/questions/318059/how-can-i-organize-my-dlls-in-the-dll-search-path

            var subDir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), IntPtr.Size == 8 ? "x64" : "x32");
            SetDllDirectory(subDir);
        }

        /// <summary>
        /// Recreates the URL history from current server settings on each start. A failure is
        /// logged and not rethrown, so startup continues without URL history.
        /// </summary>
        private void CreateURlHistory()
        {
            try
            {
                if (ServerApi.Settings.ParsedSettings.UrlHistoryEnabled)
                {
                    urlHistory = new UrlHistory(ServerApi.Settings.ParsedSettings.UrlHistoryDelay);
                }
                else
                    urlHistory = null;
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.AddLine("[Error] constructing UrlHistory failed: " + ex.ToString(), AgentGlobal.LogMainTag);
            }
        }

        /// <summary>
        /// Disposes and clears the URL history so the next start builds a fresh one from that
        /// start's settings.
        /// </summary>
        private void DisposeURlHistory()
        {
            if (urlHistory != null)
            {
                urlHistory.Dispose();
                urlHistory = null;
            }
        }

        /// <summary>
        /// Sets started before handing InternalStart to SystemUtils.RunInThread, so errors raised
        /// during startup are not ignored by the CheckStared guard. InternalStart catches its own
        /// exceptions, so startup failures surface through AvtoRestartAfterError and
        /// LastErrorMessage rather than from this call.
        /// </summary>
        public void Start(ConfigFile configFile)
        {
            this.configFile = configFile;

            AgentGlobal.Log.AddLine("Start executed", AgentGlobal.LogMainTag);

            started = true;

            SystemUtils.RunInThread(delegate {
                InternalStart();
            });
        }

        /// <summary>
        /// event from Service driver: url changed in browser
        /// </summary>
        public void OnUrlChanged(string browser, uint sessionId, long time, string url)
        {
            // URL events are dropped when URL history is disabled or not yet created.
            if (urlHistory != null)
                urlHistory.OnUrlChanged(browser, sessionId, time, url);
        }

        /// <summary>
        /// Configures a freshly built watcher from current server settings and links the encryption
        /// queue to the owner's callbacks and to this watcher's drive-type lookup. It is called
        /// once per watcher, before Start.
        /// </summary>
        private void PreFillWatcher(EaseFilterWatcher w)
        {
            w.Settings = CreateEaseScanSettings();

            w.SubserviceNeed = true;
            w.SaveAsNeed = true;

            // Processes of channels marked to ignore events are excluded, except sub-service
            // channels, which stay visible to the watcher.
            w.IgnoreProcesses = AgentGlobal.Channels.Where(c => c.Value.IgnoreEvents && !c.Value.IsSubService).Select(c => c.Value.ProcessName).ToList();

            w.DiscoveryEnabled = discoveryEnabled;

            // Statistics collection is also switched off under a one-time-scan license, even when
            // the device settings enable it.
            w.StatisticEnabled = statisticEnabled && !ServerApi.Settings.IsOneTimeScanLicense();

            // logging flags
            w.DriverLog = ServerApi.Settings.ParsedSettings.DriverLog;
            w.Altitude = ServerApi.Settings.Tenant.DriverAltitude;
            w.LogEvents = ServerApi.Settings.ParsedSettings.LogEvents;

            // Using += with the engine's event adds its current subscriber list to the watcher at
            // this moment.
            w.OnGetSubservice += OnGetSubservice;
            w.OnGetProcessHandles += OnGetProcessHandles;
            w.OnGetAllDrives += OnGetAllDrives;

            AgentGlobal.EncryptionQueue.OnIsFileEncrypted = OnIsFileEncrypted;
            AgentGlobal.EncryptionQueue.OnLoadFooter = OnLoadFooter;
            AgentGlobal.EncryptionQueue.OnIsFileExist = OnIsFileExist;

            AgentGlobal.EncryptionQueue.OnDecryptFile = OnDecryptFile;
            AgentGlobal.EncryptionQueue.OnEncryptFile = OnEncryptFile;
            AgentGlobal.EncryptionQueue.OnNotifyFileChanged = OnNotifyFileChanged;
            // The closure holds this particular watcher, so StopEaseWatcher clears OnGetDriveType
            // to stop the queue calling a stopped watcher.
            AgentGlobal.EncryptionQueue.OnGetDriveType = delegate (string fileName) {
                return w.GetDriveType(fileName);
            };
        }

        /// <summary>
        /// Online path: fetches the current user's info from the server and stores the user
        /// settings in the local database within one transaction. AuthenticateOffline later loads
        /// settings from the same store. FIPS settings are applied only after the save commits.
        /// </summary>
        private void LoadUserModelFromWEB()
        {
            // The device name serves as the key that pairs this start line with the matching
            // finished line below.
            AgentGlobal.Log.AddIterationOperLine(configFile.DeviceName, false, "Get user settings ...", AgentGlobal.LogMainTag);

            ServerApi.GetCurrentUserInfo();

            var connection = SqlCePool.GetConnection();
            using (var tran = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                UserSettingsHelper.SaveUserSettings(connection, tran, configFile);
                tran.Commit();
            }

            FIPSHelper.ApplyFipsSettings(ServerApi.Settings.Device.FipsChangeRequest);

            AgentGlobal.Log.AddIterationOperLine(configFile.DeviceName, true, "Get user settings Ok", AgentGlobal.LogMainTag);
        }

        /// <summary>
        /// Offline counterpart of LoadUserModelFromWEB: it makes no server call and loads the user
        /// settings already saved in the local database into configFile.
        /// </summary>
        private void AuthenticateOffline()
        {
            var iterObject = new object();

            AgentGlobal.Log.AddIterationOperLine(iterObject, false, "Authentication offline ...", AgentGlobal.LogMainTag);

            var connection = SqlCePool.GetConnection();
            using (var tran = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                UserSettingsHelper.LoadUserSettings(connection, tran, configFile);
                tran.Commit();
            }

            AgentGlobal.Log.AddIterationOperLine(iterObject, true, "Authentication offline Ok", AgentGlobal.LogMainTag);
        }

        /// <summary>
        /// Logs free disk space on the application's drive and the database file size, in whole
        /// megabytes by integer division. For example, 5,368,709,120 bytes becomes 5120. Any error
        /// is swallowed, so this diagnostic cannot break startup.
        /// </summary>
        private void PrintFreeSpace()
        {
            try
            {
                DriveInfo driveInfo = new DriveInfo(System.IO.Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
                long freeSpace = driveInfo.AvailableFreeSpace;
                FileInfo fileInfo = new FileInfo(SQLLiteHelper.GetDatabaseFileName());
                AgentGlobal.Log.AddLine($"Free space (Mb): {freeSpace / 1024 / 1024}, Database size (Mb): {fileInfo.Length / 1024 / 1024}", AgentGlobal.LogMainTag);
            }
            catch { }
        }

        // CRUZER-10994
        private void AfterAutorizate()
        {
            // hide to set resync generation id
            bool hidden = !ServerApi.Settings.Device.AgentIconOn;
            // A null uninstall key is treated as empty, so comparing it with the stored value does
            // not trigger a save on every start.
            string uninstallKey = ServerApi.UninstallKey ?? "";
            // The config is written only when either value changed.
            if ((configFile.IconHidden != hidden) || (configFile.UninstallKey != uninstallKey))
            {
                configFile.IconHidden = hidden;
                configFile.UninstallKey = uninstallKey;
                configFile.Save();
            }
        }

        /// <summary>
        /// Requests an install key from the server only when a partner key and customer name are
        /// both configured and no agent key exists yet. The received key is saved, so later starts
        /// skip the request and go straight to authentication.
        /// </summary>
        private void CheckCustomerInstallation()
        {
            // CRUZER-32852 + CRUZER-35076
            if (!String.IsNullOrEmpty(configFile.PartnerKey) && !String.IsNullOrEmpty(configFile.CustomerName))
            {
                if (String.IsNullOrEmpty(configFile.AgentKey))
                {
                    AgentGlobal.Log.AddLine(
                        $"Getting install key for parnter key {configFile.PartnerKey} and customer name {configFile.CustomerName}",
                        AgentGlobal.LogMainTag);
                    configFile.AgentKey = ServerApi.GetTenantAgentKey(configFile.PartnerKey, configFile.CustomerName, configFile.SubscriptionType);
                    configFile.Save(); // so we don't need to get key for installation again
                    AgentGlobal.Log.AddLine($"Install key {configFile.AgentKey} receivied", AgentGlobal.LogMainTag);
                }
            }
        }

        /// <summary>
        /// Removes deleted rules and content filters in one transaction; if either call throws, the
        /// transaction is disposed uncommitted and neither removal is kept.
        /// </summary>
        private void RemoveDeletedFiltersAndRules()
        {
            var connection = SqlCePool.GetConnection();
            using (var tran = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                RulesHelper.RemoveDeletedRules(connection, tran);
                ContentFilterHelperNew.RemoveDeletedFilters(connection, tran);
                tran.Commit();
            }
        }

        /// <summary>
        /// Full startup sequence, run both by Start and by each restart. It moves
        /// InitializationPlace from NotInitialized to Authorized once authentication and settings
        /// succeed, then to Initialized at the end. AvtoRestartAfterError reads that stage to
        /// choose between offline mode and a full restart. Any exception goes to the catch block,
        /// which restarts.
        /// </summary>
        private void InternalStart()
        {
            AgentGlobal.InitializationPlace = AgentInitializationPlace.NotInitialized;
            AgentGlobal.RegisterDeviceSender.SetConfigFile(configFile);
            // Clearing NeedStop lets a later error start a new stop-and-restart cycle.
            AgentGlobal.NeedStop = false;
            LastErrorMessage = "";

            try
            {
                DatabaseUpdater.DeviceName = configFile.DeviceName;
                AgentGlobal.InitDeviceIdentifier();
                // The database is checked and upgraded before any other code reads it.
                DatabaseUpdater.CheckDatabaseVersion();
                DatabaseUpdater.UpdateDatabase();

                AgentGlobal.FileLocker.Clear();

                AgentGlobal.ContentCrashesCount = ContentCrashesHelper.ProcessContentCrashes();

                // A MAC address is looked up only when the config lacks one, so an existing value
                // is kept.
                if (String.IsNullOrEmpty(configFile.MacAddress))
                {
                    configFile.MacAddress = AFAgentServiceCommon.Classes.SystemUtils.GetMacAddress();
                }
                AgentGlobal.Log.AddLine(
                    String.Format("Device: {0}, Server: {1}, DeviceType: {2}, Mode: {3}",
                        configFile.DeviceName, AgentGlobal.AgentConfigurationManager.GetServerURL(),
                        OtherFunc.GetDeviceType(),
                        AgentGlobal.OfflineMode ? "OFFLINE" : "ONLINE"),
                    AgentGlobal.LogMainTag);

                AgentGlobal.Log.AddLine(ActiveDirectoryHelper.GetDomainStatus(), AgentGlobal.LogMainTag);

                PrintFreeSpace();

                AgentGlobal.RegisterDeviceSender.ExecuteFltmc();

                ServerApi.SetAgentVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());

                // OfflineMode decides the path: online contacts the server and saves the settings
                // locally, while offline reads the last saved settings. AvtoRestartAfterError sets
                // OfflineMode from the error type before restarting.
                if (!AgentGlobal.OfflineMode)
                {
                    // CRUZER-32852
                    CheckCustomerInstallation();

                    ServerApi.Authenticate(configFile.AgentKey);
                    AgentGlobal.RegisterDeviceSender.Send();
                    LoadUserModelFromWEB();
                }
                else
                {
                    AuthenticateOffline();
                }

                // CRUZER-10994
                AfterAutorizate();

                // CRUZER-29859 Update User FriendlyName, FirstName, LastName per Device user
                CredentialsChecker.CheckLabels(ServerApi.ResyncKey);

                CreateURlHistory();
                FolderRuleHelper.GetFolderRules();
                FolderRuleHelper.PrintDisabledFolders();

                // logging
                if (ServerApi.Settings != null)
                {
                    AgentGlobal.Log.AddLine(String.Format("Tenant name: {0}", ServerApi.Settings.Tenant.Name), AgentGlobal.LogMainTag);
                }
                // From here on, a connection error no longer forces a full restart;
                // AvtoRestartAfterError can switch to offline mode instead.
                AgentGlobal.InitializationPlace = AgentInitializationPlace.Authorized;

                // clear
                if (ServerApi.DeviceAdded)
                    AgentGlobal.PersistentQueue.ClearDeviceFiles();

                // Discovery and statistics flags are captured now, before the watchers, scan task
                // and timers that read them are created.
                var ds = ServerApi.Settings.Device;
                discoveryEnabled = ds.DiscoveryEnabled;
                statisticEnabled = ds.StatisticEnabled;
                RegistryHelper.SetRegistryValue(String.Empty, "ProtectTampering", ServerApi.Settings.Tenant.ProtectTampering, false);
                AgentGlobal.EncryptionKernel.Prepare(ServerApi.Settings.Tenant.EncryptPassword);

                AgentGlobal.EncryptionQueue.OnIsFileEncrypted = OnIsFileEncrypted;
                ServerRequestProcessor req = new ServerRequestProcessor();
                req.Execute();

                // Errors from the progress sender also go through the restart logic.
                AgentGlobal.ProgressSender.OnException += delegate (Exception ex) {
                    AvtoRestartAfterError(ex, AgentGlobal.LogMainTag);
                };
                AgentGlobal.ProgressSender.Start();

                AgentGlobal.FileDataCache.Clear();

                AgentGlobal.PersistentQueue.Prepare();

                AgentGlobal.EncryptionChangeBuilder.Clear();

                AgentGlobal.CloudSourcesCache.ApplyCloudSources(first: true);

                // Server round-trips for cloud sources, content filters, channels and rules are
                // skipped offline; the Prepare calls below then work from local state.
                if (!AgentGlobal.OfflineMode)
                {
                    ServerApi.SendResetResyncKey();

                    AgentGlobal.CloudSourcesCache.SendCloudSources();

                    AgentGlobal.ContentSearchQueue.GetContentFilters();

                    AgentGlobal.RulesProcessor.GetChannels();
                    AgentGlobal.RulesProcessor.GetRules();
                }

                AgentGlobal.ContentSearchQueue.Prepare();
                AgentGlobal.RulesProcessor.Prepare();
                AgentGlobal.OnFlyFilterQueue.Prepare();

                AgentGlobal.EncryptionQueue.ApplyEncryptionChangeBuilder();

                RemoveDeletedFiltersAndRules();

                // Должно быть выполнено после перезагрузки содержимого фильтров и правил
                AgentGlobal.EncryptionQueue.Prepare(ServerApi.Settings.Tenant.Id);

                // Creds must exist before they are handed to the persistent queue and the queue
                // timer.
                InitCreds();
                AgentGlobal.PersistentQueue.Creds = creds;
                StartEaseWatcher();
                StartScanTask();

                // The standard watcher is not started under a one-time-scan license.
                if (!ServerApi.Settings.IsOneTimeScanLicense())
                {
                    InitStandartWatcher();
                }

                // Таймеры запускаются только при работающем easevatcher-e, т.к. их работа завязана на ScanTask
                queueTimerService.Creds = creds;
                queueTimerService.DiscoveryEnabled = discoveryEnabled;
                // Each timer gets its own run argument and, where it needs one, the current
                // discovery flag or config.
                queueTimerService.Run(15);

                // таймер работы ActivityTimeFinder-а
                v2ActivityTimerService.ConfigFile = configFile;
                v2ActivityTimerService.Run(10);

                // таймер работы с очередью статистики
                statisticTimerService.Run(30);

                contentTimerService.DiscoveryEnabled = discoveryEnabled;
                contentTimerService.Run(5);

                contentUploadTimerService.DiscoveryEnabled = discoveryEnabled;
                contentUploadTimerService.Run(10);

                encryptTimerService.Run(5);

                failedCommitTimerService.DiscoveryEnabled = discoveryEnabled;
                failedCommitTimerService.Run(10);

                // update icon
                WinImport.SHChangeNotify(WinImport.SHCNE_ASSOCCHANGED, WinImport.SHCNF_IDLIST, null, null);

                AgentGlobal.Log.AddLine("Start executed Ok", AgentGlobal.LogMainTag);

                AgentGlobal.InitializationPlace = AgentInitializationPlace.Initialized;
            }
            catch (Exception ex)
            {
                if (ServerApi.InvalidCredential && owner != null)
                {
                    owner.EngineCredentialsError();
                }

                AvtoRestartAfterError(ex, AgentGlobal.LogMainTag);
            }
        }

        // Cred-ы агента
        private void InitCreds()
        {
            creds = new RemoteCredentials()
            {
                TenantName = ServerApi.Settings.Tenant.Name,
                TenantId = ServerApi.Settings.Tenant.Id,
                DeviceName = configFile.DeviceName
            };
        }

        /// <summary>
        /// Builds settings for the standard watcher from the same extension and folder data as the
        /// other watchers, attaches the event and error handlers, and starts it. Its events persist
        /// file updates only when discovery is enabled.
        /// </summary>
        private void InitStandartWatcher()
        {
            var iterObject = new object();

            AgentGlobal.Log.AddIterationOperLine(iterObject, false, "Start standard watcher ...", AgentGlobal.LogMainTag);

            EaseFilterSettings watcherSettings = CreateEaseScanSettings();
            if (watcherSettings == null)
            {
                // Нет расширений для наблюдения: не запускаем вотчер
                return;
            }
            watcherSettings.Prepare();
            standartWatcher.Settings = watcherSettings;

            standartWatcher.OnEvents = new StandartWatcherHandler(_watcher_Events);
            standartWatcher.OnException = (ex) =>
            {
                AvtoRestartAfterError(ex, AgentGlobal.LogMainTag);
            };

            standartWatcher.Start();

            AgentGlobal.Log.AddIterationOperLine(iterObject, false, "Start standard watcher Ok", AgentGlobal.LogMainTag);
        }

        /// <summary>
        /// Builds watcher and scan settings from the server's extension list and folder rules. Each
        /// extension is normalized to a leading dot and lower case, so "DOCX" becomes ".docx" and
        /// ".Pdf" becomes ".pdf".
        /// </summary>
        private EaseFilterSettings CreateEaseScanSettings()
        {
            var settings = new EaseFilterSettings();

            foreach (AgentFileExtension ext in ServerApi.Settings.Extensions)
            {
                string sext = (ext.Extension.StartsWith(".") ? "" : ".") + ext.Extension;
                settings.Extensions.Add(sext.ToLower());
            }

            FolderRuleHelper.FillFolderSettings(settings);

            return settings;
        }

        /// <summary>
        /// Creates a new watcher for this start, with URL history attached, and wires its callbacks
        /// to the rules processor, the encryption queue and the statistics logger. Sub-service and
        /// save-as prevention are turned off here, while general prevention follows the rules
        /// processor.
        /// </summary>
        private void StartEaseWatcher()
        {
            // Инициализация вотчера
            easeWatcher = new EaseFilterWatcher(urlHistory);
            PreFillWatcher(easeWatcher);
            easeWatcher.PreventionNeed = AgentGlobal.RulesProcessor.PreventionNeed;
            easeWatcher.SubservicePreventionNeed = false;
            easeWatcher.SaveAsPreventionNeed = false;

            easeWatcher.ForOffline = false;

            // The handler counts every event. A rule lookup runs only for events not already
            // prevented. Names on the ignore list skip content extraction, on-the-fly filtering
            // and statistics, but a prevented event with a rule still shows its message.
            easeWatcher.OnEvent += delegate (EaseFilterWatcher watcher, EaseFilterEventInfo info)
            {
                AgentGlobal.EventCount++;
                AgentGlobal.CountProcessEvent(info.ProcessName, info.FileName, info.Extension);

                if (!info.Prevented)
                {
                    info.PreventionInfo = AgentGlobal.RulesProcessor.FindRule(info);
                }

                if (!FileUtils.IsIgnoreFileName(info.FileName.ToLower()))
                {
                    // Заполняем событие для обработки rule поиска
                    if (!info.Prevented)
                    {
                        // Only creation, rename and close events can bring new content, so only
                        // they queue the file for filter extraction.
                        if (info.EventKind == EaseFilterEventKind.Create ||
                            info.EventKind == EaseFilterEventKind.Rename ||
                            info.EventKind == EaseFilterEventKind.FileClose)
                        {
                            // Добавляем файл в обработку поиск в контенте
                            AgentGlobal.EncryptionQueue.ExtractFiltersFromNewFile(info.FileName, info.DriveType);
                        }

                        AgentGlobal.OnFlyFilterQueue.ProcessWatcherEvent(info);
                    }

                    // Добавляем событие в статистику
                    if (info.ExtensionInList && discoveryEnabled)
                    {
                        AgentGlobal.StatisticLogger.AddWatcherEvent(info);
                    }
                }

                // Выполняем prevent
                if (info.Prevented && info.PreventionInfo != null)
                {
                    OnShowPreventionMessage(info);
                }
            };

            // Returns true when a prevent rule matches, and stores that rule on the event; ignored
            // file names are never prevented. The sub-service is cleared before the lookup.
            easeWatcher.OnCheckPrevent +=
                delegate (EaseFilterWatcher watcher, EaseFilterEventInfo info)
                {
                    info.SubService = "";
                    if (!FileUtils.IsIgnoreFileName(info.FileName.ToLower()))
                    {
                        info.PreventionInfo = AgentGlobal.RulesProcessor.FindPreventRule(info);

                        return info.PreventionInfo != null;
                    }

                    return false;
                };

            // The lower-cased name is used only for the ignore and extension checks; the
            // encryption queue receives the file name as reported.
            easeWatcher.OnBeforeFileOpen += delegate (EaseFilterWatcher watcher, EaseFilterEventInfo info)
            {
                string fileName = info.FileName.ToLower();

                if (!FileUtils.IsIgnoreFileName(fileName)
                     && watcher.Settings.IsFileNeed(fileName, info.Extension))
                {
                    AgentGlobal.EncryptionQueue.BeforeFileOpen(info.FileName, info.ProcessName, info.SessionId, info.DriveType);
                }
            };

            // The watcher asks the encryption queue whether a file is in use by its own
            // processing.
            easeWatcher.OnIsFileBusy += delegate (EaseFilterWatcher watcher, string fileName)
            {
                return AgentGlobal.EncryptionQueue.IsFileBusy(fileName);
            };

            easeWatcher.OnException += delegate (EaseFilterWatcher watcher, Exception ex)
            {
                AvtoRestartAfterError(ex, AgentGlobal.LogWTCH);
            };

            easeWatcher.Start();
        }

        /// <summary>
        /// Stops and releases the watcher and clears the encryption queue's callbacks, including
        /// the drive-type closure that refers to this watcher.
        /// </summary>
        private void StopEaseWatcher()
        {
            // Останавливаем вотчер
            if (easeWatcher != null)
            {
                easeWatcher.Stop();
                easeWatcher = null;

                AgentGlobal.EncryptionQueue.OnIsFileEncrypted = null;
                AgentGlobal.EncryptionQueue.OnLoadFooter = null;
                AgentGlobal.EncryptionQueue.OnIsFileExist = null;
                AgentGlobal.EncryptionQueue.OnDecryptFile = null;
                AgentGlobal.EncryptionQueue.OnEncryptFile = null;
                AgentGlobal.EncryptionQueue.OnGetDriveType = null;
            }
        }

        /// <summary>
        /// Creates and starts the scan task for this start. logObject is shared by the closures
        /// below and renewed at the start of each full scan and each deleted-file search, so that
        /// pass's progress lines are grouped under one key. Every persistence call is skipped when
        /// discovery is disabled.
        /// </summary>
        private void StartScanTask()
        {
            scanTask = new ScanTask();
            scanTask.Settings = CreateEaseScanSettings();
            object logObject = null;
            scanTask.OnScanProcess += delegate (ScanTask scanTask, EaseFilterFileInfo info, int totalCount)
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, false, $"Scanning file: {info.Name}. Current count: {totalCount}", AgentGlobal.LogSCAN);
            };

            // With discovery enabled, the persistent queue supplies the file to resume after and
            // whether a first scan already finished. Otherwise the scan starts from the beginning
            // with no first-scan mark.
            scanTask.OnStartScanStarted += delegate (ScanTask scanTask, out string lastScannedFile, out bool firstScanFinished)
            {
                logObject = new object();

                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.ScanStarted(out lastScannedFile, out firstScanFinished);
                }
                else
                {
                    lastScannedFile = null;
                    firstScanFinished = false;
                }

                if (lastScannedFile != null)
                {
                    AgentGlobal.Log.AddLine("Full scan started from next file after " + lastScannedFile, AgentGlobal.LogSCAN);
                }
                else
                {
                    AgentGlobal.Log.AddLine("Full scan started", AgentGlobal.LogSCAN);
                }
            };

            scanTask.OnScanFile += delegate (ScanTask scanTask, EaseFilterFileInfo info)
            {
                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.ScanUpdateFile(info);
                }
            };

            scanTask.OnStartScanFinished += delegate (ScanTask scanTask, int totalCount)
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, true, $"Full scan finished; items found: {totalCount}", AgentGlobal.LogSCAN);
                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.ScanFinished();
                }
            };

            // oldValue true means the first-scan mark was already stored, so it is not written
            // again; the progress sender is told in every case.
            scanTask.OnFirstScanFinished += delegate (ScanTask scanTask, bool oldValue)
            {
                AgentGlobal.Log.AddLine("Writing first scan finished", AgentGlobal.LogSCAN);
                if (discoveryEnabled && !oldValue)
                {
                    AgentGlobal.PersistentQueue.WriteFirstScanFinished();
                }
                AgentGlobal.ProgressSender.SetFirstScanFinished();
            };

            scanTask.OnFindDeletedFilesStarted += delegate (ScanTask scanTask)
            {
                logObject = new object();

                AgentGlobal.Log.AddLine("Searching deleted files started", AgentGlobal.LogSCAN);

                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.FindDeletedFilesStarted();
                }
            };

            // The deleted-file search is given the database file list together with the last file
            // id.
            scanTask.OnFillDatabaseFiles += delegate (ScanTask scanTask, List<BaseDeviceFile> deviceFiles, int lastFileId)
            {
                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.FillFilesForFindDeleted(deviceFiles, lastFileId);
                }
            };

            scanTask.OnDeletedFileFound += delegate (ScanTask scanTask, BaseDeviceFile deviceFile)
            {
                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.DeletedFileFound(deviceFile);
                }
            };

            scanTask.OnFindDeletedFilesFinished += delegate (ScanTask scanTask, int totalCount)
            {
                if (discoveryEnabled)
                {
                    AgentGlobal.PersistentQueue.FindDeletedFilesFinished();
                }
                AgentGlobal.Log.AddIterationOperLine(logObject, true, $"Searching deleted files finished; scanned: {totalCount}", AgentGlobal.LogSCAN);
            };

            scanTask.OnFindDeletedFilesProcess += delegate (ScanTask scanTask, BaseDeviceFile deviceFile, int totalCount)
            {
                AgentGlobal.Log.AddIterationOperLine(logObject, false, $"Checking file for delete: {deviceFile.FileName}. Current count: {totalCount}", AgentGlobal.LogSCAN);
            };

            scanTask.OnException += delegate (ScanTask scanTask, Exception ex)
            {
                AvtoRestartAfterError(ex, AgentGlobal.LogSCAN);
            };

            scanTask.Start();
        }

        private void StopScanTask()
        {
            if (scanTask != null)
            {
                scanTask.Stop();
                scanTask = null;
            }
        }

        /// <summary>
        /// Errors of these kinds make the restart wait ten minutes instead of ten seconds. The
        /// check matches DllNotFoundException by type and the others by lower-cased message text.
        /// For example, a message containing "Can't login offline" matches.
        /// </summary>
        private bool IsCriticalException(Exception ex)
        {
            return
                ex is DllNotFoundException ||
                ex.Message.ToLower().Contains("installed driver failed with error") ||
                ex.Message.ToLower().Contains("sregistermessagecallback") ||
                ex.Message.ToLower().Contains("can't login offline");
        }

        /// <summary>
        /// Recognized by lower-cased message text; a match makes the restart path try to restore
        /// the database from the copy first.
        /// </summary>
        private bool IsDatabaseBrokenException(Exception ex)
        {
            return
                ex.Message.ToLower().Contains("database disk image is malformed") ||
                ex.Message.ToLower().Contains("file is not a database");
        }

        /// <summary>
        /// Frees and resets the connection pool so no connection holds the files. It deletes the
        /// files in the database folder whose names start with Database.db3 and copies
        /// Database.copy over the database file. A missing copy throws before anything is deleted.
        /// The pool is unlocked whatever happens.
        /// </summary>
        private void DoRestoreDatabaseFromCopy()
        {
            SqlCePool.FreePool(resetPool: true);
            try
            {
                string dbfilename = SQLLiteHelper.GetDatabaseFileName();
                string copyfilename = AppDomain.CurrentDomain.BaseDirectory + @"Database.copy";
                if (!File.Exists(copyfilename))
                {
                    throw new Exception(String.Format("File {0} doesn't exist", copyfilename));
                }

                var dir = new DirectoryInfo(Path.GetDirectoryName(dbfilename));
                foreach (var fileInfo in dir.EnumerateFiles("Database.db3*"))
                {
                    // all database, WAL, SHM-files
                    fileInfo.Delete();
                }
                File.Copy(copyfilename, dbfilename, true);
            }
            finally
            {
                SqlCePool.Unlock();
            }
        }

        /// <summary>
        /// Returns false when restoring fails, after reporting the error to the server, so the
        /// caller falls back to the long wait.
        /// </summary>
        private bool RestoreDatabaseFromCopy()
        {
            try
            {
                AgentGlobal.Log.AddLine("Trying to restore database from copy", AgentGlobal.LogMainTag);
                DoRestoreDatabaseFromCopy();
                AgentGlobal.Log.AddLine("Database was restored", AgentGlobal.LogMainTag);
                return true;
            }
            catch (Exception ex)
            {
                ServerApi.PublishCriticalError(configFile.AgentKey, configFile.DeviceName, ex, AgentGlobal.LogMainTag);
                return false;
            }
        }

        /// <summary>
        /// Reads started under the same lock that Stop uses to clear it.
        /// </summary>
        private bool CheckStared()
        {
            lock (stopObject)
            {
                return started;
            }
        }

        // Запуск агента после ошибки
        public void AvtoRestartAfterError(Exception ex, string process)
        {
            // A stopped engine never restarts, even if components are still reporting errors while
            // shutting down.
            if (!CheckStared())
            {
                return;
            }
            // Ошибка подключения к серверу
            bool isConnectionError = ServerApi.IsNoConnectionException(ex);
            bool needProceedInNormalOfflineMode = false;

            // Если не получилось инициализоваться - то работаем в OFFLINE - даже если нет соединения
            lock (this)
            {
                if (AgentGlobal.NeedStop)
                {
                    // Уже запущен процесс обработки ошибки
                    return;
                }

                if (AgentGlobal.InitializationPlace < AgentInitializationPlace.Authorized || !isConnectionError)
                {
                    AgentGlobal.NeedStop = true;
                }
                else if (!AgentGlobal.OfflineMode)
                {
                    needProceedInNormalOfflineMode = true;
                }
            }

            if (AgentGlobal.NeedStop)
            {
                // Останавливаем процесс контроля событий
                LastErrorMessage = ex != null ? ex.Message : String.Empty;
                // The next InternalStart takes the offline path when the failure was a lost
                // connection.
                AgentGlobal.OfflineMode = isConnectionError;

                if (ex != null)
                    ServerApi.PublishCriticalError(configFile.AgentKey, configFile.DeviceName, ex, process);

                // Ждём 10 секунд и запускаем процесс заново
                SystemUtils.RunInThread(() =>
                {
                    InternalStop();

                    bool dbBroken = false;
                    if (IsDatabaseBrokenException(ex))
                    {
                        dbBroken = !RestoreDatabaseFromCopy();
                    }

                    int seconds = (IsCriticalException(ex) || dbBroken) ? 10 * 60 : 10;

                    AgentGlobal.Log.AddLine($"Waiting {seconds} sec before attempt to restart...", AgentGlobal.LogMainTag);
                    // The wait runs in one-second steps and checks started after each, so an
                    // outside Stop cancels the pending restart within about a second.
                    for (int i = 0; i < seconds; i++)
                    {
                        Thread.Sleep(1000);

                        if (!CheckStared())
                        {
                            return;
                        }
                    }

                    AgentGlobal.Log.AddLine("Attempt to restart...", AgentGlobal.LogMainTag);
                    // InternalStart clears NeedStop, so later errors can start another cycle.
                    InternalStart();
                });
            }
            else if (needProceedInNormalOfflineMode)
            {
                // switching to offline
                AgentGlobal.Log.PublishError(ex, true, AgentGlobal.LogMainTag);
                AgentGlobal.OfflineMode = true;
                AgentGlobal.Log.AddLine("Switching to OFFLINE mode", AgentGlobal.LogMainTag);
                LastErrorMessage = String.Empty;
            }
        }

        /// <summary>
        /// Clears started first so that no restart begins. If NeedStop was already set, a restart
        /// thread owns the shutdown and leaves its wait loop once it sees started is false.
        /// Otherwise this call sets NeedStop and stops the components itself.
        /// </summary>
        public void Stop()
        {
            AgentGlobal.Log.AddLine("Stop by outside commmand", AgentGlobal.LogMainTag);
            lock (stopObject)
            {
                started = false;
            }
            if (!SetNeedStop())
            {
                InternalStop();
            }
        }

        /// <summary>
        /// Stops the standard watcher, the progress sender and each active timer, then the watcher
        /// and scan task if a watcher exists. Creds, the connection pool, the statistics file and
        /// URL history are released last. It is safe to call when a start never completed, since
        /// each step checks its own state.
        /// </summary>
        private void InternalStop()
        {
            AgentGlobal.Log.AddLine("Processing  stop  ...", AgentGlobal.LogMainTag);

            //  Останавливаем стандартный вотчер
            standartWatcher.Stop();

            // Останавливаем процесс отправки прогресса
            AgentGlobal.ProgressSender.Stop();

            // останавливаем процесс отправки списка невыполненных файлов
            if (failedCommitTimerService.Active)
            {
                failedCommitTimerService.Stop();
            }

            // останавливаем процесс выполнения файлов из очереди
            if (encryptTimerService.Active)
            {
                encryptTimerService.Stop();
            }

            if (contentTimerService.Active)
            {
                contentTimerService.Stop();
            }

            if (contentUploadTimerService.Active)
            {
                contentUploadTimerService.Stop();
            }

            if (statisticTimerService.Active)
            {
                statisticTimerService.Stop();
            }

            // Останавливаем процесс отправки команд с сервера
            if (queueTimerService.Active)
            {
                queueTimerService.Stop();
            }

            // Останавливаем процесс считывания сайтов активности (если был запущен)
            if (v2ActivityTimerService.Active)
            {
                v2ActivityTimerService.Stop();
            }

            if (easeWatcher != null)
            {
                object iterObject = new object();

                AgentGlobal.Log.AddIterationOperLine(iterObject, false, "Watchers stop ....", AgentGlobal.LogMainTag);
                // Останавливаем вотчер
                StopEaseWatcher();

                StopScanTask();

                AgentGlobal.Log.AddIterationOperLine(iterObject, true, "Watchers stop Ok", AgentGlobal.LogMainTag);
            }

            creds = null;
            SqlCePool.FreePool();
            AgentGlobal.Log.AddLine("Processing stoped", AgentGlobal.LogMainTag);
            AgentGlobal.StatisticLogger.DisposeFile();
            DisposeURlHistory();
        }

        /// <summary>
        /// Standard watcher events update persisted file records only when discovery is enabled.
        /// </summary>
        private void _watcher_Events(List<StandartWatcherEvent> events)
        {
            if (discoveryEnabled)
                AgentGlobal.PersistentQueue.EventUpdateFiles(events, false);
        }

        /// <summary>
        /// True when the two sizes differ by exactly 12 in either direction; for example, 100 and
        /// 112 match, and 112 and 100 match too.
        /// </summary>
        private bool IsEncryption(long size1, long size2)
        {
            return (size1 + 12 == size2) || (size1 == size2 + 12);
        }

        /// <summary>
        /// The sending timer is not used; the error and the timer's process tag go straight to the
        /// restart logic.
        /// </summary>
        private void TimerOnException(TimerServiceBase sender, Exception ex, string process)
        {
            AvtoRestartAfterError(ex, process);
        }

        #region Shared tools
        /// <summary>
        /// Atomic test-and-set of NeedStop under the same lock as AvtoRestartAfterError. It returns
        /// true when a stop was already under way and false when this call set the flag.
        /// </summary>
        private bool SetNeedStop()
        {
            lock (this)
            {
                if (AgentGlobal.NeedStop)
                {
                    return true;
                } else
                {
                    AgentGlobal.NeedStop = true;
                    return false;
                }
            }
        }

        // replace drive letter by 'Drive ' + DriveLetter
        private string ReplaceDriveLetter(string path)
        {
            // Replaces the letter before the first colon. For "c:\data", i is 1 and the letter
            // becomes "C", so the result is "" + "Drive C" + "\data" = "Drive C\data". A path
            // without a colon is returned unchanged.
            int i = path.IndexOf(":");
            if (i >= 0)
            {
                string dl = char.ToUpper(path[i - 1]).ToString();
                return path.Substring(0, i - 1) +
                       "Drive " + dl +
                       (i < path.Length ? path.Substring(i + 1) : "");
            }
            else
                return path;
        }
        #endregion

        /// <summary>
        /// Reads started without the lock that CheckStared takes.
        /// </summary>
        public bool Started
        {
            get { return started; }
        }
    }
}
