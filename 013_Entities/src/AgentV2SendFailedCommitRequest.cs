/*
 * Reports operations that failed to commit. Each detail names the operation, a file name, an id
 * string and an optional send time, and the request carries a list of these details for the
 * inherited DeviceId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Operation={Operation}, FileName={FileName}, AmazonId={AmazonId}")]
    public class AgentV2SendFailedCommitDetail
    {
        public AgentV2SendFailedCommitDetail()
        {
            // A new detail has Id -1, operation StoreFiles and every other field null.
            Id = -1;
            this.Operation = AgentV2SendFailedCommitOperation.StoreFiles;
            this.FileName = null;
            this.AmazonId = null;
            this.SentTime = null;
        }

        public Int32 Id { get; set; }
        public AgentV2SendFailedCommitOperation Operation { get; set; }
        public String FileName { get; set; }
        public String AmazonId { get; set; }
        public DateTime? SentTime { get; set; }
    }

    public class AgentV2SendFailedCommitRequest : AgentV2DeviceRequest
    {
        public AgentV2SendFailedCommitRequest()
        {
            // OperationsDetails starts null, so a caller must create the list before adding to it.
            this.OperationsDetails = null;
        }

        public List<AgentV2SendFailedCommitDetail> OperationsDetails { get; set; }
    }
}
