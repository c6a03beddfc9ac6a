using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DalneVia.Common;
using DalneVia.Helpers;
using Entities;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    using EaseFilterApi = global::EaseFilterApi.EaseFilterApi;

    /// <summary>
    /// The live file-system watcher over the filter driver: raises the engine's events for each
    /// file event and asks it whether an operation must be prevented.
    /// </summary>
    public class EaseFilterWatcher : IFileWatcherObserver
    {
        /// <summary>
        /// A file the driver reported open, from its create to its close.
        /// </summary>
        private class OpenedFile
        {
            public string FileName;
            public bool Created;
            public bool Read;
            public bool Written;
            public bool DeleteOnClose;
        }

        private static readonly TimeSpan MaxBatchAge = TimeSpan.FromSeconds(2);

        private readonly UrlHistory urlHistory;
        private readonly object cacheLock = new object();
        private readonly EaseFilterMessageLog messageLog = new EaseFilterMessageLog();
        private readonly List<EaseFilterEventInfo> preventedEvents = new List<EaseFilterEventInfo>();
        private readonly Dictionary<IntPtr, OpenedFile> openedFiles = new Dictionary<IntPtr, OpenedFile>();
        private readonly EaseFilterFilePresentCache presentCache = new EaseFilterFilePresentCache();
        private readonly EaseFilterFileCache fileCache = new EaseFilterFileCache();
        private readonly EaseFilterProcessCache processCache = new EaseFilterProcessCache();
        private readonly EaseFilterUserCache userCache = new EaseFilterUserCache();
        private readonly EaseFilterSubserviceCache subserviceCache = new EaseFilterSubserviceCache();
        private readonly EaseFilterSaveAsCache saveAsCache = new EaseFilterSaveAsCache();
        private readonly EaseFilterReadFileCache readFileCache = new EaseFilterReadFileCache();
        private readonly EaseFilterRecentlyOpenedFilesCache recentlyOpenedFiles = new EaseFilterRecentlyOpenedFilesCache();
        private readonly EaseFilterMainThreadCache mainThreadCache = new EaseFilterMainThreadCache();
        private EaseFilterApi.FilterDelegate filterCallback;
        private EaseFilterWatcherLogger watcherLogger;
        private Dictionary<string, DriveDictionaryItem> driveDictionary;
        private IFileWatcher fileWatcher;
        private Thread messageThread;
        private volatile bool active;

        public EaseFilterWatcher(UrlHistory urlHistory)
        {
            this.urlHistory = urlHistory;
            IgnoreProcesses = new List<string>();
            driveDictionary = new Dictionary<string, DriveDictionaryItem>();
        }

        public EaseFilterSettings Settings { get; set; }
        public bool SubserviceNeed { get; set; }
        public bool SaveAsNeed { get; set; }
        public List<string> IgnoreProcesses { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public bool StatisticEnabled { get; set; }
        /// <summary>
        /// The driver messages written to the log: none at 0, those whose operation was prevented
        /// from 1, also those about files of the watched extensions from 2, every one from 3.
        /// </summary>
        public int DriverLog { get; set; }
        public int Altitude { get; set; }
        public bool LogEvents { get; set; }
        public bool PreventionNeed { get; set; }
        public bool SubservicePreventionNeed { get; set; }
        public bool SaveAsPreventionNeed { get; set; }
        public bool ForOffline { get; set; }
        public bool DebugMode { get; set; }

        /// <summary>
        /// A copy of Settings made at start, which the system watcher narrows drive by drive.
        /// </summary>
        public EaseFilterSettings EventSettings { get; private set; }

        public event Func<EaseFilterWatcher, string, int, string> OnGetSubservice;
        public event Func<EaseFilterWatcher, string, int, Dictionary<IntPtr, string>> OnGetProcessHandles;
        public event Func<int, List<AgentDriveInfo>> OnGetAllDrives;
        public event Action<EaseFilterWatcher, EaseFilterEventInfo> OnEvent;
        public event Func<EaseFilterWatcher, EaseFilterEventInfo, bool> OnCheckPrevent;
        public event Action<EaseFilterWatcher, EaseFilterEventInfo> OnBeforeFileOpen;
        public event Func<EaseFilterWatcher, string, bool> OnIsFileBusy;
        public event Action<EaseFilterWatcher, Exception> OnException;
        public event Action<EaseFilterWatcher, IntPtr, MessageSendData, bool, bool, bool> OnNativeMessage;

        /// <summary>
        /// The driver filters the watched folders and the removable drives; network drives, which
        /// it does not attach to, are left to the system watcher.
        /// </summary>
        public void Start()
        {
            object oper = new object();
            AgentGlobal.Log.AddIterationOperLine(oper, false, "Start ease watcher ...", AgentGlobal.LogWTCH);

            Settings.Prepare(DebugMode);
            EventSettings = new EaseFilterSettings();
            EventSettings.FolderSettings.AddRange(Settings.FolderSettings);
            EventSettings.IgnoredFiles.AddRange(Settings.IgnoredFiles);
            EventSettings.Extensions.UnionWith(Settings.Extensions);
            driveDictionary = GetDrives();
            if (DriverLog > 0)
            {
                watcherLogger = new EaseFilterWatcherLogger(this);
            }

            active = true;
            messageThread = new Thread(MessageThreadExecute) { IsBackground = true, Name = "ease watcher" };
            messageThread.Start();
            StartFilter();

            var networkDrives = driveDictionary.Where(d => d.Value.DriveInfo.DriveType == DriveType.Network).ToDictionary(d => d.Key, d => d.Value);
            fileWatcher = networkDrives.Count > 0 ? (IFileWatcher)new SystemFileWatcher(this) : new FakeFileWatcher(this);
            fileWatcher.FirstApplyDriveRules(networkDrives);
            fileWatcher.Start();

            AgentGlobal.Log.AddIterationOperLine(oper, true, $"Start ease watcher Ok: {Settings.EnabledFolders.Count} folders, " +
                $"prevention {PreventionNeed}, statistics {StatisticEnabled}, discovery {DiscoveryEnabled}", AgentGlobal.LogWTCH);
        }

        public void Stop()
        {
            object oper = new object();
            AgentGlobal.Log.AddIterationOperLine(oper, false, "Stop ease watcher ...", AgentGlobal.LogWTCH);
            active = false;
            if (fileWatcher != null)
            {
                fileWatcher.Stop();
                fileWatcher = null;
            }
            EaseFilterApi.StopFilter();
            if (messageThread != null && messageThread != Thread.CurrentThread)
            {
                messageThread.Join();
            }
            messageThread = null;
            lock (cacheLock)
            {
                openedFiles.Clear();
                fileCache.Clear();
                processCache.Clear();
                subserviceCache.Clear();
                saveAsCache.Clear();
                readFileCache.Clear();
                mainThreadCache.Clear();
            }
            AgentGlobal.Log.AddIterationOperLine(oper, true, "Stop ease watcher Ok", AgentGlobal.LogWTCH);
        }

        public string GetUserName(byte[] sid)
        {
            if (sid == null || sid.Length == 0)
            {
                return "";
            }
            lock (cacheLock)
            {
                return userCache.GetUserName(sid);
            }
        }

        /// <summary>
        /// The type of the longest known drive the file is on, Unknown when it is on none.
        /// </summary>
        public DriveType GetDriveType(string fileName)
        {
            DriveDictionaryItem drive = driveDictionary.Values.Where(d => fileName.StartsWith(d.DriveInfo.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.DriveInfo.Name.Length).FirstOrDefault();
            return drive != null ? drive.DriveInfo.DriveType : DriveType.Unknown;
        }

        private Dictionary<string, DriveDictionaryItem> GetDrives()
        {
            List<AgentDriveInfo> drives = OnGetAllDrives != null ? OnGetAllDrives(Process.GetCurrentProcess().SessionId)
                : DriveInfo.GetDrives().Select(d => new AgentDriveInfo { Name = d.Name, DriveType = d.DriveType }).ToList();
            var result = new Dictionary<string, DriveDictionaryItem>(StringComparer.OrdinalIgnoreCase);
            foreach (AgentDriveInfo drive in drives)
            {
                result[drive.Name] = new DriveDictionaryItem { DriveInfo = drive };
            }
            return result;
        }

        /// <summary>
        /// One filter rule per folder, without the disabled folders; the pre-operations, which can
        /// be failed, are asked for only when something may be prevented or decrypted on open.
        /// </summary>
        private void StartFilter()
        {
            filterCallback = FilterCallback;
            if (!EaseFilterApi.RegisterMessageCallback(filterCallback))
            {
                throw new Exception("Installed driver failed with error: " + EaseFilterApi.GetLastErrorMessage());
            }
            bool control = IsPreventionNeed() || OnBeforeFileOpen != null;
            IEnumerable<string> folders = Settings.EnabledFolders.Keys.Concat(driveDictionary.Values
                .Where(d => d.DriveInfo.DriveType == DriveType.Removable).Select(d => d.DriveInfo.Name));
            foreach (string folder in folders)
            {
                string mask = folder.TrimEnd('\\', '/') + @"\*";
                EaseFilterApi.AddFilterRule(mask, control);
                foreach (EaseFilterFolderSetting disabled in Settings.FolderSettings)
                {
                    if (disabled.FolderType == EaseFilterFolderType.Disabled)
                    {
                        EaseFilterApi.AddExcludeFileMaskToFilterRule(mask, disabled.FolderName.TrimEnd('\\', '/') + @"\*");
                    }
                    else if (disabled.FolderType == EaseFilterFolderType.DisabledRoot)
                    {
                        EaseFilterApi.AddExcludeFileMaskToFilterRule(mask, Path.GetPathRoot(folder).TrimEnd('\\', '/') + @"\" + disabled.FolderName + @"\*");
                    }
                }
            }
            if (!EaseFilterApi.StartFilter(Altitude))
            {
                throw new Exception("Installed driver failed with error: " + EaseFilterApi.GetLastErrorMessage());
            }
        }

        /// <summary>
        /// The watcher for offline mode never prevents.
        /// </summary>
        private bool IsPreventionNeed()
        {
            return !ForOffline && (PreventionNeed || SubservicePreventionNeed || SaveAsPreventionNeed);
        }

        /// <summary>
        /// Runs on the driver's thread: pre-operations are decided here, the rest is kept for the
        /// message thread. A message that fails is left out, as the system watcher does with an
        /// event.
        /// </summary>
        private bool FilterCallback(IntPtr sendData, IntPtr replyData)
        {
            try
            {
                MessageSendData message = (MessageSendData)GCHandle.FromIntPtr(sendData).Target;
                AgentGlobal.NativeEventCount++;
                bool needForLog = false;
                bool needForPrevent = false;
                bool prevented = false;
                if (active && IsMessageNeed(message))
                {
                    needForLog = Settings.IsFileNeed(message.FileName, Path.GetExtension(message.FileName));
                    if (message.MessageType == (uint)MessageType.PRE_CREATE || message.MessageType == (uint)MessageType.PRE_SET_INFORMATION)
                    {
                        EaseFilterEventInfo info = CreatePreEventInfo(message);
                        if (info != null && info.EventKind == EaseFilterEventKind.Open)
                        {
                            if (OnBeforeFileOpen != null)
                            {
                                OnBeforeFileOpen(this, info);
                            }
                        }
                        else if (info != null && IsPreventionNeed() && OnCheckPrevent != null)
                        {
                            needForPrevent = true;
                            prevented = OnCheckPrevent(this, info);
                            if (prevented)
                            {
                                MessageReplyData reply = (MessageReplyData)GCHandle.FromIntPtr(replyData).Target;
                                reply.ReturnStatus = (uint)WinData.NtStatus.STATUS_ACCESS_DENIED;
                                reply.FilterStatus = EaseFilterApi.FILTER_COMPLETE_PRE_OPERATION;
                                info.Prevented = true;
                                lock (preventedEvents)
                                {
                                    preventedEvents.Add(info);
                                }
                            }
                        }
                    }
                    else
                    {
                        lock (messageLog)
                        {
                            messageLog.Add(ref message);
                        }
                    }
                }
                if (OnNativeMessage != null)
                {
                    OnNativeMessage(this, sendData, message, needForLog, needForPrevent, prevented);
                }
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishErrorMessage($"Watcher ignored a driver message because of '{ex.Message}'", false, AgentGlobal.LogWTCH);
            }
            return true;
        }

        /// <summary>
        /// Files in disabled folders, of ignored processes or busy with the agent's own work are
        /// left out.
        /// </summary>
        private bool IsMessageNeed(MessageSendData message)
        {
            if (String.IsNullOrEmpty(message.FileName) || Settings.IsDisabledFolder(message.FileName))
            {
                return false;
            }
            int sessionId;
            string processName = GetProcessName(message.ProcessId, message.ProcessName, out sessionId);
            return !IgnoreProcesses.Any(p => String.Equals(p, processName, StringComparison.OrdinalIgnoreCase))
                && (OnIsFileBusy == null || !OnIsFileBusy(this, message.FileName));
        }

        /// <summary>
        /// The name the system gives the process, or the driver's image name when the process is
        /// gone.
        /// </summary>
        private string GetProcessName(uint processId, string imageName, out int sessionId)
        {
            sessionId = -1;
            try
            {
                EaseFilterProcessData process;
                lock (cacheLock)
                {
                    process = processCache.GetProcessData(processId);
                }
                sessionId = process.SessionId;
                if (process.ProcessName != "")
                {
                    return process.ProcessName;
                }
            }
            catch (InvalidOperationException)
            {
                // the process ended while it was read
            }
            return ImageProcessName(imageName);
        }

        /// <summary>
        /// The process name of an image as the system gives it: the file name without ".exe".
        /// </summary>
        private static string ImageProcessName(string imageName)
        {
            string name = String.IsNullOrEmpty(imageName) ? "" : Path.GetFileName(imageName);
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        private static string GetNewFileName(MessageSendData message)
        {
            return Encoding.Unicode.GetString(message.DataBuffer, 0, (int)message.DataBufferLength).TrimEnd('\0');
        }

        /// <summary>
        /// The event a pre-operation is about to cause, or null when it causes none.
        /// </summary>
        private EaseFilterEventInfo CreatePreEventInfo(MessageSendData message)
        {
            if (message.MessageType == (uint)MessageType.PRE_CREATE)
            {
                if ((message.CreateOptions & (uint)WinData.CreateOptions.FILE_DIRECTORY_FILE) != 0)
                {
                    return null;
                }
                EaseFilterEventKind kind = message.Disposition == (uint)WinData.Disposition.FILE_OPEN ? EaseFilterEventKind.Open
                    : message.Disposition == (uint)WinData.Disposition.FILE_CREATE || !File.Exists(message.FileName) ? EaseFilterEventKind.Create
                    : EaseFilterEventKind.Change;
                return CreateEventInfo(kind, message, message.FileName);
            }
            if (message.InfoClass == (uint)WinData.FileInfomationClass.FileRenameInformation)
            {
                string fileName = GetNewFileName(message);
                return CreateEventInfo(OtherFunc.IsRename(fileName, message.FileName) ? EaseFilterEventKind.Rename : EaseFilterEventKind.Move,
                    message, fileName, message.FileName);
            }
            if (message.InfoClass == (uint)WinData.FileInfomationClass.FileDispositionInformation && message.DataBufferLength > 0 && message.DataBuffer[0] != 0)
            {
                return CreateEventInfo(EaseFilterEventKind.Delete, message, message.FileName);
            }
            return null;
        }

        private EaseFilterEventInfo CreateEventInfo(EaseFilterEventKind kind, MessageSendData message, string fileName, string oldFileName = "")
        {
            var info = new EaseFilterEventInfo
            {
                EventKind = kind,
                FileName = fileName,
                OldFileName = oldFileName,
                ProcessId = message.ProcessId,
                ThreadId = message.ThreadId,
                ProcessName = ImageProcessName(message.ProcessName),
                TransactionTime = DateTime.FromFileTime(message.TransactionTime),
                UserSid = message.Sid
            };
            FillEventCalculateFields(info);
            return info;
        }

        private void FillEventCalculateFields(EaseFilterEventInfo info)
        {
            bool hasOld = !String.IsNullOrEmpty(info.OldFileName);
            info.Extension = Path.GetExtension(info.FileName).ToLower();
            info.DriveType = GetDriveType(info.FileName);
            info.OldExtension = hasOld ? Path.GetExtension(info.OldFileName).ToLower() : "";
            info.OldDriveType = hasOld ? GetDriveType(info.OldFileName) : DriveType.Unknown;
            if (info.ProcessId != UInt32.MaxValue)
            {
                int sessionId;
                info.ProcessName = GetProcessName(info.ProcessId, info.ProcessName, out sessionId);
                info.SessionId = sessionId;
            }
            info.SubService = GetSubService(info);
            info.ExtensionInList = Settings.IsFileNeed(info.FileName, info.Extension) || (hasOld && Settings.IsFileNeed(info.OldFileName, info.OldExtension));
        }

        /// <summary>
        /// The page a browser showed at the time of the event, else what the service reports for
        /// the process.
        /// </summary>
        private string GetSubService(EaseFilterEventInfo info)
        {
            if (!SubserviceNeed || String.IsNullOrEmpty(info.ProcessName))
            {
                return "";
            }
            string url = urlHistory != null ? urlHistory.FindUrl(info.ProcessName, info.SessionId, info.TransactionTime) : null;
            if (url != null || OnGetSubservice == null)
            {
                return url ?? "";
            }
            string value;
            lock (cacheLock)
            {
                if (subserviceCache.GetSubservice(info.ProcessName, info.SessionId, out value))
                {
                    return value;
                }
            }
            value = OnGetSubservice(this, info.ProcessName, (int)info.ProcessId) ?? "";
            lock (cacheLock)
            {
                subserviceCache.UpdateSubservice(info.ProcessName, info.SessionId, value);
            }
            return value;
        }

        private void MessageThreadExecute()
        {
            while (active)
            {
                try
                {
                    ProcessMessages();
                    WriteDriverLog();
                }
                catch (Exception ex)
                {
                    ((IFileWatcherObserver)this).OnException(ex);
                }
                SmartSleep(100);
            }
        }

        /// <summary>
        /// Prevented operations first, then the batches the message log has closed; a batch that
        /// keeps growing is closed after MaxBatchAge.
        /// </summary>
        private void ProcessMessages()
        {
            List<EaseFilterEventInfo> prevented;
            lock (preventedEvents)
            {
                prevented = preventedEvents.ToList();
                preventedEvents.Clear();
            }
            foreach (EaseFilterEventInfo info in prevented)
            {
                ((IFileWatcherObserver)this).OnEvent(info);
            }

            List<List<MessageSendData>> parts;
            lock (messageLog)
            {
                List<MessageSendData> last = messageLog.LastList;
                if (last != null && last.Count > 0 && DateTime.Now - DateTime.FromFileTime(last[0].TransactionTime) > MaxBatchAge)
                {
                    messageLog.PrevTimeToZero();
                }
                parts = messageLog.GetMessageParts();
            }
            foreach (List<MessageSendData> part in parts)
            {
                part.Sort(EaseFilterFileWatcher.CompareMessages);
                foreach (EaseFilterEventInfo info in BuildEvents(part))
                {
                    ((IFileWatcherObserver)this).UpdateFileCache(info);
                    ((IFileWatcherObserver)this).OnEvent(info);
                }
            }
        }

        /// <summary>
        /// Turns a batch of post-operation messages into events. The events of a file that existed
        /// neither before nor after the batch, a temporary one, are dropped, as is the delete of a
        /// file that is there again at its end; a file made under another name and renamed into
        /// place is reported as written under its final name.
        /// </summary>
        private List<EaseFilterEventInfo> BuildEvents(List<MessageSendData> messages)
        {
            var events = new List<EaseFilterEventInfo>();
            presentCache.Clear();
            foreach (MessageSendData message in messages.Where(m => m.Status == (uint)WinData.NtStatus.STATUS_SUCCESS))
            {
                OpenedFile file;
                openedFiles.TryGetValue(message.FileObject, out file);
                switch ((MessageType)message.MessageType)
                {
                    case MessageType.POST_CREATE:
                        OpenFile(message);
                        break;
                    case MessageType.POST_FASTIO_READ:
                    case MessageType.POST_CACHE_READ:
                    case MessageType.POST_NOCACHE_READ:
                    case MessageType.POST_PAGING_IO_READ:
                        if (file != null)
                        {
                            file.Read = true;
                            readFileCache.Add(message.ProcessId, message);
                        }
                        break;
                    case MessageType.POST_FASTIO_WRITE:
                    case MessageType.POST_CACHE_WRITE:
                    case MessageType.POST_NOCACHE_WRITE:
                    case MessageType.POST_PAGING_IO_WRITE:
                        WriteFile(message, file, events);
                        break;
                    case MessageType.POST_SET_INFORMATION:
                        SetInformation(message, file, events);
                        break;
                    case MessageType.POST_CLEANUP:
                        CloseFile(message, file, events);
                        break;
                    case MessageType.POST_CLOSE:
                        openedFiles.Remove(message.FileObject);
                        break;
                }
            }
            presentCache.RemoveNonPresent();
            events = events.Where(e => presentCache.GetItem(e.FileName) != null
                && !(e.EventKind == EaseFilterEventKind.Delete && presentCache.GetItem(e.FileName).PresentAfter)).ToList();
            MergeMoves(events);
            return events;
        }

        private void OpenFile(MessageSendData message)
        {
            if ((message.CreateOptions & (uint)WinData.CreateOptions.FILE_DIRECTORY_FILE) != 0 || (message.FileAttributes & (uint)FileAttributes.Directory) != 0)
            {
                return;
            }
            bool created = message.CreateStatus == (uint)WinData.CreateStatus.FILE_CREATED
                || message.CreateStatus == (uint)WinData.CreateStatus.FILE_OVERWRITTEN
                || message.CreateStatus == (uint)WinData.CreateStatus.FILE_SUPERSEDED;
            openedFiles[message.FileObject] = new OpenedFile
            {
                FileName = message.FileName,
                Created = created,
                DeleteOnClose = (message.CreateOptions & (uint)WinData.CreateOptions.FILE_DELETE_ON_CLOSE) != 0
            };
            if (created)
            {
                presentCache.PutCreate(message.FileName, message.CreateStatus != (uint)WinData.CreateStatus.FILE_CREATED);
                return;
            }
            presentCache.PutOpen(message.FileName);
            recentlyOpenedFiles.Update(message.FileName);
            if (SaveAsNeed && OnGetProcessHandles != null && Settings.IsFileNeed(message.FileName, Path.GetExtension(message.FileName)))
            {
                int sessionId;
                string processName = GetProcessName(message.ProcessId, message.ProcessName, out sessionId);
                saveAsCache.Update(processName, sessionId, OnGetProcessHandles(this, processName, (int)message.ProcessId), message.FileName);
            }
        }

        private void WriteFile(MessageSendData message, OpenedFile file, List<EaseFilterEventInfo> events)
        {
            if (file == null || file.Written)
            {
                return;
            }
            file.Written = true;
            if (!file.Created && !IsUnchanged(file.FileName))
            {
                presentCache.PutChange(file.FileName);
                events.Add(CreateEventInfo(EaseFilterEventKind.Change, message, file.FileName));
            }
        }

        private void SetInformation(MessageSendData message, OpenedFile file, List<EaseFilterEventInfo> events)
        {
            switch ((WinData.FileInfomationClass)message.InfoClass)
            {
                case WinData.FileInfomationClass.FileRenameInformation:
                    string fileName = GetNewFileName(message);
                    EaseFilterFilePresentCacheItem old = presentCache.GetItem(message.FileName);
                    presentCache.PutMove(message.FileName, fileName);
                    if (old != null && !old.ForOpen && !old.PresentBefore)
                    {
                        events.Add(CreateEventInfo(presentCache.GetItem(fileName).PresentBefore ? EaseFilterEventKind.Change : EaseFilterEventKind.Create,
                            message, fileName));
                    }
                    else
                    {
                        events.Add(CreateEventInfo(OtherFunc.IsRename(fileName, message.FileName) ? EaseFilterEventKind.Rename : EaseFilterEventKind.Move,
                            message, fileName, message.FileName));
                    }
                    if (file != null)
                    {
                        file.FileName = fileName;
                    }
                    break;
                case WinData.FileInfomationClass.FileDispositionInformation:
                    if (message.DataBufferLength > 0 && message.DataBuffer[0] != 0)
                    {
                        presentCache.PutDelete(message.FileName);
                        events.Add(CreateEventInfo(EaseFilterEventKind.Delete, message, message.FileName));
                        if (file != null)
                        {
                            file.DeleteOnClose = true;
                        }
                    }
                    break;
                case WinData.FileInfomationClass.FileEndOfFileInformation:
                    WriteFile(message, file, events);
                    break;
            }
        }

        /// <summary>
        /// A new file is reported when it is closed, with its content: as a copy of a file the
        /// process read or one opened just before under the same name, as a "save as" of the
        /// document its window showed, or as created.
        /// </summary>
        private void CloseFile(MessageSendData message, OpenedFile file, List<EaseFilterEventInfo> events)
        {
            if (file == null)
            {
                return;
            }
            if (file.DeleteOnClose)
            {
                presentCache.PutDelete(file.FileName);
                return;
            }
            if (file.Created)
            {
                var source = new MessageSendData();
                string oldFileName;
                if (readFileCache.CheckFile(message.ProcessId, file.FileName, ref source))
                {
                    events.Add(CreateEventInfo(EaseFilterEventKind.Copy, message, file.FileName, source.FileName));
                }
                else if (FindSaveAsSource(message, file.FileName, out oldFileName))
                {
                    events.Add(CreateEventInfo(EaseFilterEventKind.SaveAs, message, file.FileName, oldFileName));
                }
                else if (recentlyOpenedFiles.Find(file.FileName, out oldFileName))
                {
                    events.Add(CreateEventInfo(EaseFilterEventKind.Copy, message, file.FileName, oldFileName));
                }
                else
                {
                    events.Add(CreateEventInfo(EaseFilterEventKind.Create, message, file.FileName));
                }
            }
            else if (file.Written && !IsUnchanged(file.FileName))
            {
                events.Add(CreateEventInfo(EaseFilterEventKind.FileClose, message, file.FileName));
            }
            else if (file.Read && StatisticEnabled)
            {
                events.Add(CreateEventInfo(EaseFilterEventKind.Open, message, file.FileName));
            }
        }

        /// <summary>
        /// A file written by the main thread of a process whose window, showing the file's name
        /// now, showed another document before.
        /// </summary>
        private bool FindSaveAsSource(MessageSendData message, string fileName, out string oldFileName)
        {
            oldFileName = null;
            if (!SaveAsNeed || OnGetProcessHandles == null || !mainThreadCache.CheckMainThread(message.ProcessId, message.ThreadId))
            {
                return false;
            }
            int sessionId;
            string processName = GetProcessName(message.ProcessId, message.ProcessName, out sessionId);
            Dictionary<IntPtr, string> handles = OnGetProcessHandles(this, processName, (int)message.ProcessId);
            Dictionary<IntPtr, EaseFilterSaveAsCacheItem> oldHandles;
            bool known = saveAsCache.GetHandles(processName, sessionId, out oldHandles);
            saveAsCache.Update(processName, sessionId, handles, fileName);
            if (!known || handles == null)
            {
                return false;
            }
            foreach (KeyValuePair<IntPtr, string> handle in handles)
            {
                EaseFilterSaveAsCacheItem old;
                if (oldHandles.TryGetValue(handle.Key, out old) && !String.IsNullOrEmpty(old.FullFileName)
                    && String.Equals(EaseFilterSaveAsCache.CheckExtension(handle.Value, fileName), Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(old.FullFileName, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    oldFileName = old.FullFileName;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A file written to another drive and deleted from its folder in the same batch was moved.
        /// </summary>
        private void MergeMoves(List<EaseFilterEventInfo> events)
        {
            foreach (EaseFilterEventInfo created in events.Where(e => e.EventKind == EaseFilterEventKind.Create || e.EventKind == EaseFilterEventKind.Copy).ToList())
            {
                EaseFilterEventInfo deleted = events.Skip(events.IndexOf(created) + 1).FirstOrDefault(e => e.EventKind == EaseFilterEventKind.Delete
                    && String.Equals(Path.GetFileName(e.FileName), Path.GetFileName(created.FileName), StringComparison.OrdinalIgnoreCase)
                    && !OtherFunc.IsRename(e.FileName, created.FileName));
                if (deleted != null)
                {
                    events.Remove(deleted);
                    created.EventKind = EaseFilterEventKind.Move;
                    created.OldFileName = deleted.FileName;
                    FillEventCalculateFields(created);
                }
            }
        }

        /// <summary>
        /// True when the file still has the size and time the file cache holds for it.
        /// </summary>
        private bool IsUnchanged(string fileName)
        {
            lock (cacheLock)
            {
                EaseFilterFileInfo cached = fileCache.FindByName(fileName);
                var file = new FileInfo(fileName);
                return cached != null && file.Exists && cached.Size == file.Length && cached.LastModified == file.LastWriteTime;
            }
        }

        private void WriteDriverLog()
        {
            if (watcherLogger == null)
            {
                return;
            }
            List<EaseFilterWatcherLogItem> items = watcherLogger.GetLog();
            watcherLogger.Clear();
            foreach (EaseFilterWatcherLogItem item in items.Where(i => i.Prevented || (DriverLog > 1 && i.NeedForLog) || DriverLog > 2))
            {
                AgentGlobal.Log.AddLine($"Driver message {item.Id}: {item.EventKind} {item.FileName} {item.Status} {item.Description} " +
                    $"by {item.ProcessName} {item.UserName}{(item.Prevented ? ", prevented" : "")}", AgentGlobal.LogWTCH);
            }
        }

        private void SmartSleep(int milliseconds)
        {
            for (int slept = 0; slept < milliseconds && active; slept += 50)
            {
                Thread.Sleep(50);
            }
        }

        private static string FormatEvent(EaseFilterEventInfo info, ProtectionRuleInformation rule)
        {
            string text = $"{info.EventKind}{(info.Prevented ? " prevented" : "")}: {info.FileName}";
            if (!String.IsNullOrEmpty(info.OldFileName))
            {
                text += $" from {info.OldFileName}";
            }
            text += $", process {info.ProcessName} ({info.ProcessId})";
            if (rule != null)
            {
                text += $", rule {rule.RuleName} ({rule.RuleId}) {rule.Reason}";
            }
            return text;
        }

        #region IFileWatcherObserver

        bool IFileWatcherObserver.Active
        {
            get { return active; }
        }

        void IFileWatcherObserver.OnException(Exception ex)
        {
            if (OnException != null)
            {
                OnException(this, ex);
            }
        }

        void IFileWatcherObserver.SmartSleep(int milliseconds)
        {
            SmartSleep(milliseconds);
        }

        /// <summary>
        /// Keeps the size and time of each file as its last event left it.
        /// </summary>
        void IFileWatcherObserver.UpdateFileCache(EaseFilterEventInfo info)
        {
            if (info.Prevented || info.EventKind == EaseFilterEventKind.Open)
            {
                return;
            }
            lock (cacheLock)
            {
                if (info.EventKind == EaseFilterEventKind.Rename || info.EventKind == EaseFilterEventKind.Move)
                {
                    fileCache.Delete(info.OldFileName);
                }
                var file = new FileInfo(info.FileName);
                if (info.EventKind == EaseFilterEventKind.Delete || !file.Exists)
                {
                    fileCache.Delete(info.FileName);
                }
                else
                {
                    fileCache.Update(info.FileName, new EaseFilterFileInfo { Extension = info.Extension, LastModified = file.LastWriteTime, Size = file.Length });
                }
            }
        }

        /// <summary>
        /// Every event with a rule found is logged, every other one with LogEvents.
        /// </summary>
        void IFileWatcherObserver.OnEvent(EaseFilterEventInfo info)
        {
            if (OnEvent != null)
            {
                OnEvent(this, info);
            }
            var rule = info.PreventionInfo as ProtectionRuleInformation;
            if (LogEvents || rule != null)
            {
                AgentGlobal.Log.AddLine(FormatEvent(info, rule), AgentGlobal.LogWTCH);
            }
        }

        void IFileWatcherObserver.FillEventCalculateFields(EaseFilterEventInfo info)
        {
            FillEventCalculateFields(info);
        }

        #endregion
    }
}
