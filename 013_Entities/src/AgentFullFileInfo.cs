/*
 * Fuller file description with device id and pending count: file name parts, creation and last
 * access times, storage id and version, authors, two checksums, an encryption flag and an optional
 * on-cloud flag.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentFullFileInfo : AgentBaseFileInfo
    {
        public AgentFullFileInfo()
            : base()
        {
            // FileNameParts, CheckSumm and AlterCheckSumm start null rather than empty.
            FileNameParts = null;
            Created = DateTime.MinValue;
            AmazonFileId = String.Empty;
            AmazonVersion = String.Empty;
            Authors = String.Empty;
            CheckSumm = null;
            AlterCheckSumm = null;
            // Nullable, so null is kept apart from false, unlike the plain bool of the same name
            // in AgentFileInfo.
            IsReallyOnCloud = null;
            DeviceId = -1;
            PendingCount = 0;
            IsEncrypted = false;
            LastAccess = DateTime.MinValue;
        }

        public List<String> FileNameParts { get; set; }
        public DateTime Created { get; set; }
        public String AmazonFileId { get; set; }
        public String AmazonVersion { get; set; }
        public String Authors { get; set; }
        public byte[] CheckSumm { get; set; }
        public byte[] AlterCheckSumm { get; set; }
        public bool? IsReallyOnCloud { get; set; }
        public Int32 DeviceId { get; set; }
        public Int32 PendingCount { get; set; }
        public bool IsEncrypted { get; set; }
        public DateTime LastAccess { get; set; }
    }
}
