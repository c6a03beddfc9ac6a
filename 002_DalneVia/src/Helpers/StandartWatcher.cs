using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalneVia.Common;
using DalneVia.EaseFilter;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Watches the discovery folders with the system watcher and hands the changed files on in
    /// batches: once a second, each file once with its latest change (deleted or not).
    /// </summary>
    public class StandartWatcher
    {
        private const int FlushInterval = 1000;
        private const int SleepStep = 100;

        private Dictionary<string, StandartWatcherEvent> events = new Dictionary<string, StandartWatcherEvent>(StringComparer.OrdinalIgnoreCase);
        private Thread thread;
        private volatile bool active;

        public EaseFilterSettings Settings { get; set; }

        public StandartWatcherHandler OnEvents { get; set; }

        public Action<Exception> OnException { get; set; }

        public void Start()
        {
            Stop();
            active = true;
            thread = new Thread(Execute) { IsBackground = true, Name = "StandartWatcher" };
            thread.Start();
            foreach (string folder in Settings.RootFolders.Values.Distinct())
            {
                Watch(folder, true);
            }
        }

        /// <summary>
        /// A root folder the system watcher cannot follow as a whole (here the file-system root, for
        /// its /proc) is watched folder by folder; a folder below it that cannot be watched is left
        /// to the next scan.
        /// </summary>
        private void Watch(string folder, bool root)
        {
            try
            {
                var watcher = new Watcher();
                watcher.Changed += (path) => AddEvent(path, false);
                watcher.Deleted += (path) => AddEvent(path, true);
                watcher.Watch(folder, Settings.Extensions, Settings);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                AgentGlobal.Log.AddLine($"Standard watcher can't watch {folder} as a whole: {ex.Message}", AgentGlobal.LogMainTag);
                if (root)
                {
                    foreach (DirectoryInfo subfolder in new DirectoryInfo(folder).GetDirectories())
                    {
                        if (((subfolder.Attributes & FileAttributes.ReparsePoint) == 0) && !Settings.IsDisabledFolder(subfolder.FullName + "\\"))
                        {
                            Watch(subfolder.FullName, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the system watchers and waits for a batch being handed on; the changes not handed
        /// on yet are dropped, the next scan finds them.
        /// </summary>
        public void Stop()
        {
            active = false;
            Watcher.Clear();
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            thread = null;
            lock (events)
            {
                events.Clear();
            }
        }

        private void AddEvent(string fileName, bool deleteKey)
        {
            lock (events)
            {
                events[fileName] = new StandartWatcherEvent(fileName, deleteKey);
            }
        }

        private void Execute()
        {
            while (active)
            {
                for (int i = 0; (i < FlushInterval / SleepStep) && active; i++)
                {
                    Thread.Sleep(SleepStep);
                }
                List<StandartWatcherEvent> batch;
                lock (events)
                {
                    batch = events.Values.ToList();
                    events.Clear();
                }
                if (!active || batch.Count == 0)
                {
                    continue;
                }
                try
                {
                    OnEvents?.Invoke(batch);
                }
                catch (Exception ex)
                {
                    OnException?.Invoke(ex);
                    return;
                }
            }
        }
    }
}
