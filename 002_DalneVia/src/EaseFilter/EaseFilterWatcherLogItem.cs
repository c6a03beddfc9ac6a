using System;
using System.Diagnostics;
using System.IO;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// One driver message in the watcher log, with its fields already formatted for display.
    /// </summary>
    [DebuggerDisplay("Id={Id}, EventKind={EventKind}, FileName={FileName}, ProcessName={ProcessName}")]
    public class EaseFilterWatcherLogItem
    {
        public MessageSendData NativeMessage { get; set; }
        public uint Id { get; set; }
        public bool NeedForLog { get; set; }
        public bool NeedForPrevent { get; set; }
        public bool Prevented { get; set; }
        public DateTime TransactionTime { get; set; }
        public uint ThreadId { get; set; }
        public string EventKind { get; set; }
        public IntPtr FileObject { get; set; }
        public string FileName { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public FileAttributes Attributes { get; set; }
        public bool NetworkAccess { get; set; }
        public string UserName { get; set; }
        public string NativeProcessName { get; set; }
        public string ProcessName { get; set; }
    }
}
