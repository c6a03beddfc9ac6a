using System;
using System.Collections.Generic;

namespace TaldaLin
{
    /// <summary>
    /// What the agent knows of one file, for the shell's properties form. The agent answers
    /// IAgentShellApi.GetFileInfo with it as XML (XmlSerializer) and ExtensionModel reads it back.
    /// LastModified is local time; DecryptForDelay is the time left of a decrypt-for-time, in ticks.
    /// </summary>
    [Serializable]
    public class AgentDataFileInfo
    {
        public AgentDataFileInfo()
        {
            ContentEntries = new List<AgentDataContentEntry>();
        }

        public string FileName { get; set; }
        public bool Found { get; set; }
        public string AmazonId { get; set; }
        public bool InUploadQueue { get; set; }
        public bool IsText { get; set; }
        public DateTime LastModified { get; set; }
        public AgentDataContentParseResult ParseResult { get; set; }
        public string BrokenDescription { get; set; }
        public DateTime? BlackListDate { get; set; }
        public bool InContentSearchQueue { get; set; }
        public bool InContentUploadQueue { get; set; }
        public List<AgentDataContentEntry> ContentEntries { get; set; }
        public string ContentDetectorName { get; set; }
        public bool RealIsEncrypted { get; set; }
        public bool InEncryptionQueue { get; set; }
        public bool EncryptionDisabled { get; set; }
        public long DecryptForDelay { get; set; }
        public AgentDataEncryptionErrorKey EncryptionErrorKey { get; set; }
        public string EncryptionErrorMessage { get; set; }
    }

    /// <summary>
    /// One classifier that flags the file: its found entries and cost, and what its rules say about
    /// encryption (the shortest delay of its encryption rules, whether one overrides other rules).
    /// </summary>
    [Serializable]
    public class AgentDataContentEntry
    {
        public string Caption { get; set; }
        public bool IsSensetive { get; set; }
        public bool CountUniqueEntries { get; set; }
        public int EntryCount { get; set; }
        public int UniqueEntryCount { get; set; }
        public decimal CostUSD { get; set; }
        public bool IsEncrypted { get; set; }
        public int DelayDays { get; set; }
        public bool OverrideOther { get; set; }
    }

    /// <summary>
    /// The file's parse result. The first six follow Entities.EFileParseResult by value (its
    /// AccessDenied reads as Locked, Unknown as Unprocessed).
    /// </summary>
    public enum AgentDataContentParseResult
    {
        OK,
        EncryptedDiffCustomer,
        ParsingError,
        CantOpenFile,
        Locked,
        Unprocessed,
        Canceled,
        EncryptedDiffAgent
    }

    /// <summary>
    /// Why the agent could not tell the file's actual encryption state.
    /// </summary>
    public enum AgentDataEncryptionErrorKey
    {
        NoError,
        EncryptedDiffCustomer,
        CheckFailed
    }

    /// <summary>
    /// The shell's view of a file: the agent's answer to GetFileState, which the agent gives as
    /// EEncryptionStatus (0 not encrypted, 1 encrypted).
    /// </summary>
    public enum EAgentDataIconState
    {
        eAppState_FileNotEncrypted = 0,
        eAppState_FileEncrypted = 1
    }

    /// <summary>
    /// The file and state of the last icon state that ExtensionModel.GetIconState asked the agent
    /// for.
    /// </summary>
    public class ShellIconInfo
    {
        public string FileName { get; set; }
        public EAgentDataIconState State { get; set; }
    }
}
