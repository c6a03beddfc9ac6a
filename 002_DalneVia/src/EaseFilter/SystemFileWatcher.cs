/*
 * Turns file system notifications into EaseFilterEventInfo records and hands them to the observer
 * on a background thread. AddDriveRules creates the watchers: one per enabled recursive folder and
 * extension on fixed drives, or one per other drive. ReactivateWatchers copies the active flag
 * onto each watcher's EnableRaisingEvents. The callbacks run on watcher threads: they drop
 * excluded paths, build a record and append it to messageLog under a lock. Every 500 ms the
 * message thread takes the queued records and calls UpdateFileCache and then OnEvent for each one.
 * Start must run before any events reach the observer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DalneVia.Common;
using DalneVia.EaseFilter;

namespace DalneVia.EaseFilter
{
    internal class SystemFileWatcher : IFileWatcher
    {

        /// <summary>
        /// FileSystemWatcher that also carries the settings used to reject paths inside the event
        /// callbacks.
        /// </summary>
        private class WelravexFileSystemWatcher : FileSystemWatcher
        {
            private EaseFilterSettings settings;

            public WelravexFileSystemWatcher(string path, EaseFilterSettings settings)
                : base(path)
            {
                this.settings = settings;
            }

            /// <summary>
            /// Any path that contains the text progra~2, in any letter case, is excluded before the
            /// settings are consulted. All other paths are decided by IsDisabledFolder.
            /// </summary>
            public bool IsExcludedPath(string path)
            {
                var lowerCasePath = path.ToLower();
                if (lowerCasePath.Contains("progra~2"))
                {                    
                    return (true);
                }
              
                return settings.IsDisabledFolder(path);
            }
        }

        private static HashSet<string> tempExtensions = new HashSet<string> { ".tmp", ".crdownload", ".partial", ".part" };


        /// <summary>
        /// Watchers created by AddDriveRules. Entries are only ever added, so applying rules to the
        /// same drive again adds more watchers.
        /// </summary>
        List<FileSystemWatcher> fsWatchers;

        /// <summary>
        /// The desired enabled state, pushed to every watcher by ReactivateWatchers. The message
        /// thread loops on observer.Active and never reads this field.
        /// </summary>
        bool active;
        /// <summary>
        /// Events waiting for the message thread. Watcher callback threads write it and
        /// ProcessMessagesLog drains it, so every access holds a lock on this list.
        /// </summary>
        readonly List<EaseFilterEventInfo> messageLog;
        Thread messageThread;
        private IFileWatcherObserver observer;

        public SystemFileWatcher(IFileWatcherObserver observer)
        {
            active = false;
            messageLog = new List<EaseFilterEventInfo>();
            fsWatchers = new List<FileSystemWatcher>();
            this.observer = observer;
        }

        #region IFileWatcher Members

        /// <summary>
        /// The message thread starts before the watchers are enabled, so it is already polling when
        /// the first events arrive.
        /// </summary>
        public void Start()
        {
            object oper = new object();
            AgentGlobal.Log.AddIterationOperLine(oper, false, "Start system watcher ...", "wtch");

            messageThread = new Thread(MessageThreadExecute);
            messageThread.Start();
            active = true;
            ReactivateWatchers();

            AgentGlobal.Log.AddIterationOperLine(oper, true, "Start system watcher Ok", "wtch");
        }

        /// <summary>
        /// Events are disabled first, then the thread is joined. The thread loop is governed by
        /// observer.Active, so Join returns only once the observer reports inactive or processing
        /// throws.
        /// </summary>
        public void Stop()
        {
            object oper = new object();
            AgentGlobal.Log.AddIterationOperLine(oper, false, "Stop system watcher ...", "wtch");

            active = false;
            ReactivateWatchers();

            if (messageThread != null)
            {
                messageThread.Join();
                messageThread = null;
            }

            AgentGlobal.Log.AddIterationOperLine(oper, true, "Stop system watcher Ok", "wtch");
        }

        /// <summary>
        /// On a fixed drive the number of watchers is the recursive enabled folders times the
        /// extensions: 2 folders and 3 extensions give 6 watchers. Folders of any other type get no
        /// watcher.
        /// </summary>
        public void AddDriveRules(string key, Entities.AgentDriveInfo driveInfo)
        {
            if (driveInfo.DriveType == DriveType.Fixed)
            {
                observer.EventSettings.PrepareForEvents(driveInfo.Name, observer.DebugMode);
                foreach (var folder in observer.EventSettings.EnabledFolders)
                {
                    if (folder.Value == EaseFilterFolderType.Recursive)
                    {
                        foreach (var ext in observer.EventSettings.Extensions)
                        {
                            var fsWatcher = CreateWatcher(folder.Key, ext, observer.EventSettings);
                            fsWatchers.Add(fsWatcher);
                        }
                    }
                }
            }
            else
            {
                observer.EventSettings.PrepareForEventsNotFixed(driveInfo.Name);
                // Any other drive gets one watcher on its root with an empty extension, which
                // matches every file. A name of "\\" is skipped.
                if (driveInfo.Name != "\\")
                {
                    var fsWatcher = CreateWatcher(driveInfo.Name, "", observer.EventSettings);
                    fsWatchers.Add(fsWatcher);
                }
            }

            // New watchers are created disabled, so this makes them follow the current state: they
            // are enabled while running and stay off when rules are added before Start.
            ReactivateWatchers();
        }

        /// <summary>
        /// No user lookup is done. Every SID yields "-", and events from this watcher carry a null
        /// UserSid anyway.
        /// </summary>
        public string GetUserName(byte[] sid)
        {
            return "-";
        }

        public void FirstApplyDriveRules(Dictionary<string, DriveDictionaryItem> driveDictionary)
        {
            foreach (var drive in driveDictionary)
                AddDriveRules(drive.Key, drive.Value.DriveInfo);
        }
        #endregion

        #region FilSystemWatching
        /// <summary>
        /// The exclusion check runs only when the sender is a WelravexFileSystemWatcher. Any
        /// failure while building or queuing the record is logged and that single event is dropped.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {            
            var watcher = sender as WelravexFileSystemWatcher;
            if (watcher != null)
            {
                if (watcher.IsExcludedPath(e.FullPath))
                {
                    return;
                }
            }

            try
            {
                var fInfo = MakeSimpleEventInfo(EaseFilterEventKind.Change, e.FullPath);
                InsertIntoQueue(fInfo);
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishErrorMessage(string.Format("Watcher ignored change of the file {0} because of '{1}' ", e.FullPath, ex.Message), false, "main");
            }
        }

        /// <summary>
        /// Same pattern as OnChanged, producing a Create record.
        /// </summary>
        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            var watcher = sender as WelravexFileSystemWatcher;
            if (watcher != null)
            {
                if (watcher.IsExcludedPath(e.FullPath))
                {
                    return;
                }
            }

            try
            {
                var fInfo = MakeSimpleEventInfo(EaseFilterEventKind.Create, e.FullPath);
                InsertIntoQueue(fInfo);
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishErrorMessage(string.Format("Watcher ignored create of the file {0} because of '{1}' ", e.FullPath, ex.Message), false, "main");
            }
        }

        /// <summary>
        /// Only the new path is tested for exclusion. A file moved from an excluded folder into a
        /// watched one is still reported.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            var watcher = sender as WelravexFileSystemWatcher;
            if (watcher != null)
            {
                if (watcher.IsExcludedPath(e.FullPath))
                {
                    return;
                }
            }

            try
            {
                var fInfo = MakeRenameEventInfo(e.FullPath, e.OldFullPath);
                InsertIntoQueue(fInfo);
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishErrorMessage(string.Format("Watcher ignored rename of the file {0} because of '{1}' ", e.FullPath, ex.Message), false, "main");
            }
        }

        /// <summary>
        /// Same pattern as OnChanged, producing a Delete record.
        /// </summary>
        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            var watcher = sender as WelravexFileSystemWatcher;
            if (watcher != null)
            {
                if (watcher.IsExcludedPath(e.FullPath))
                {
                    return;
                }
            }

            try
            {
                var fInfo = MakeSimpleEventInfo(EaseFilterEventKind.Delete, e.FullPath);
                InsertIntoQueue(fInfo);
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishErrorMessage(string.Format("Watcher ignored delete of the file {0} because of '{1}' ", e.FullPath, ex.Message), false, "main");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called concurrently from watcher threads. The lock keeps the list consistent with
        /// ProcessMessagesLog, which swaps its contents out.
        /// </summary>
        void InsertIntoQueue(EaseFilterEventInfo info)
        {
            lock (messageLog)
            {
                messageLog.Add(info);
            }
        }

        /// <summary>
        /// If processing throws, the exception goes to the observer and the thread ends. Records
        /// queued after that are not drained until Start creates a new thread.
        /// </summary>
        void MessageThreadExecute()
        {
            while (observer.Active)
            {
                try
                {
                    ProcessMessagesLog();
                }
                catch (Exception ex)
                {
                    messageThread = null;
                    observer.OnException(ex);
                    return;
                }
                // The interval between drains. Events that arrive during this sleep wait for the
                // next pass.
                observer.SmartSleep(500);
            }
            messageThread = null;
        }

        void ProcessMessagesLog()
        {
            // Records are copied out and the list is cleared under the lock. The observer calls
            // then run without holding it, so callbacks never wait on observer work. Arrival order
            // is kept.
            List<EaseFilterEventInfo> messages = new List<EaseFilterEventInfo>();
            lock (messageLog)
            {
                foreach (EaseFilterEventInfo info in messageLog)
                {
                    messages.Add(info);
                }
                messageLog.Clear();
            }

            foreach (var info in messages)
            {
                observer.UpdateFileCache(info);
                observer.OnEvent(info);
            }
        }

        /// <summary>
        /// FileSystemWatcher reports no process, thread or user, so these are filled with
        /// UInt32.MaxValue and null. TransactionTime is when the record was built, not when the
        /// change happened.
        /// </summary>
        EaseFilterEventInfo MakeSimpleEventInfo(EaseFilterEventKind eventKind, string fileName)
        {
            var info = new EaseFilterEventInfo { EventKind = eventKind };
            info.FileName = fileName;
            info.ProcessId = UInt32.MaxValue;
            info.ThreadId = UInt32.MaxValue;
            info.TransactionTime = DateTime.Now;
            info.UserSid = null;
           
            observer.FillEventCalculateFields(info);
            return info;
        }

        EaseFilterEventInfo MakeRenameEventInfo(string fileName, string oldFileName)
        {
            var info = new EaseFilterEventInfo();
            info.FileName = fileName;
            info.ProcessId = UInt32.MaxValue;
            info.ThreadId = UInt32.MaxValue;
            info.TransactionTime = DateTime.Now;
            info.UserSid = null;
            info.OldFileName = oldFileName;
            // OtherFunc.IsRename compares the two full paths to decide between Rename and Move.
            info.EventKind = OtherFunc.IsRename(fileName, oldFileName) ? EaseFilterEventKind.Rename : EaseFilterEventKind.Move;
            observer.FillEventCalculateFields(info);
            return info;
        }

        private void ReactivateWatchers()
        {
            foreach (FileSystemWatcher w in fsWatchers)
            {
                w.EnableRaisingEvents = active;
            }
        }

        /// <summary>
        /// The watcher covers the whole subtree under path and reports name changes, writes and
        /// access-time changes. It is created with EnableRaisingEvents off and is switched on only
        /// by ReactivateWatchers.
        /// </summary>
        private FileSystemWatcher CreateWatcher(string path, string extension, EaseFilterSettings settings)
        {
            WelravexFileSystemWatcher result = new WelravexFileSystemWatcher(path, settings);
            result.Created += OnCreated;
            result.Changed += OnChanged;
            result.Renamed += OnRenamed;
            result.Deleted += OnDeleted;

            result.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            result.IncludeSubdirectories = true;
            // The filter is "*" followed by the extension, so an empty extension gives "*" and
            // every file matches.
            result.Filter = "*" + extension;
            // A 64 KB buffer for pending notifications. Notifications beyond what it holds are not
            // delivered to these handlers.
            result.InternalBufferSize = 65536;
            return result;
        }

        #endregion
    }
}
