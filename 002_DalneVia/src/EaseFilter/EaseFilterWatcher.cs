using System;
using System.Collections.Generic;
using System.IO;
using DalneVia.Helpers;
using Entities;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// The live file-system watcher over the filter driver: raises the engine's events for each
    /// file event and asks it whether an operation must be prevented.
    /// </summary>
    public class EaseFilterWatcher
    {
        public EaseFilterWatcher(UrlHistory urlHistory)
        {
            throw new NotImplementedException("see issue 6");
        }

        public EaseFilterSettings Settings { get; set; }
        public bool SubserviceNeed { get; set; }
        public bool SaveAsNeed { get; set; }
        public List<string> IgnoreProcesses { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public bool StatisticEnabled { get; set; }
        public int DriverLog { get; set; }
        public int Altitude { get; set; }
        public bool LogEvents { get; set; }
        public bool PreventionNeed { get; set; }
        public bool SubservicePreventionNeed { get; set; }
        public bool SaveAsPreventionNeed { get; set; }
        public bool ForOffline { get; set; }

        public event Func<EaseFilterWatcher, string, int, string> OnGetSubservice;
        public event Func<EaseFilterWatcher, string, int, Dictionary<IntPtr, string>> OnGetProcessHandles;
        public event Func<int, List<AgentDriveInfo>> OnGetAllDrives;
        public event Action<EaseFilterWatcher, EaseFilterEventInfo> OnEvent;
        public event Func<EaseFilterWatcher, EaseFilterEventInfo, bool> OnCheckPrevent;
        public event Action<EaseFilterWatcher, EaseFilterEventInfo> OnBeforeFileOpen;
        public event Func<EaseFilterWatcher, string, bool> OnIsFileBusy;
        public event Action<EaseFilterWatcher, Exception> OnException;
        public event Action<EaseFilterWatcher, IntPtr, MessageSendData, bool, bool, bool> OnNativeMessage;

        public void Start()
        {
            throw new NotImplementedException("see issue 6");
        }

        public void Stop()
        {
            throw new NotImplementedException("see issue 6");
        }

        public string GetUserName(byte[] sid)
        {
            throw new NotImplementedException("see issue 6");
        }

        public DriveType GetDriveType(string fileName)
        {
            throw new NotImplementedException("see issue 6");
        }
    }
}
