using System;
using System.Collections.Generic;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// A source of file-system events, delivered to its observer.
    /// </summary>
    internal interface IFileWatcher
    {
        void Start();
        void Stop();
        string GetUserName(byte[] sid);
        void FirstApplyDriveRules(Dictionary<string, DriveDictionaryItem> driveDictionary);
    }

    internal interface IFileWatcherObserver
    {
        bool Active { get; }
        bool DebugMode { get; }
        EaseFilterSettings EventSettings { get; }
        void OnException(Exception ex);
        void SmartSleep(int milliseconds);
        void UpdateFileCache(EaseFilterEventInfo info);
        void OnEvent(EaseFilterEventInfo info);
        void FillEventCalculateFields(EaseFilterEventInfo info);
    }

    /// <summary>
    /// A watched drive, keyed by its name in the watcher's drive dictionary.
    /// </summary>
    public class DriveDictionaryItem
    {
        public Entities.AgentDriveInfo DriveInfo { get; set; }
    }
}
