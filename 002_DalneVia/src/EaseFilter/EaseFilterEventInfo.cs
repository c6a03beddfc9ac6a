using System;
using System.Diagnostics;
using System.IO;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// What happened to a file in one watcher event.
    /// </summary>
    public enum EaseFilterEventKind
    {
        Create,
        Open,
        Change,
        Rename,
        Move,
        Copy,
        SaveAs,
        Delete,
        FileClose,
    }

    /// <summary>
    /// Details the engine attaches to an event, e.g. the rule behind a prevention, in binary form.
    /// </summary>
    public interface IEaseFilterAdditionalInfo
    {
        void WriteToStream(BinaryWriter writer);
        void ReadFromStream(BinaryReader reader);
    }

    /// <summary>
    /// One file event: the file (for a rename, move or copy also its source), process, thread and user.
    /// </summary>
    [DebuggerDisplay("EventKind={EventKind}, FileName={FileName}, OldFileName={OldFileName}, ProcessName={ProcessName}")]
    public class EaseFilterEventInfo
    {
        public EaseFilterEventInfo()
        {
            FileName = "";
            Extension = "";
            OldFileName = "";
            OldExtension = "";
            ProcessName = "";
            SubService = "";
        }

        public EaseFilterEventKind EventKind { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public DriveType DriveType { get; set; }
        public string OldFileName { get; set; }
        public string OldExtension { get; set; }
        public DriveType OldDriveType { get; set; }
        public uint ProcessId { get; set; }
        public uint ThreadId { get; set; }
        public string ProcessName { get; set; }
        public string SubService { get; set; }
        public int SessionId { get; set; }
        public DateTime TransactionTime { get; set; }
        public byte[] UserSid { get; set; }
        public bool ExtensionInList { get; set; }
        public bool Prevented { get; set; }
        public IEaseFilterAdditionalInfo PreventionInfo { get; set; }
    }
}
