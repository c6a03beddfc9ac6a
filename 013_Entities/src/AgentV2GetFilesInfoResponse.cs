/*
 * Answer to a files-info request: a list with one item per file, each holding the file's id, two
 * optional upload times and a deleted flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("AmazonId={AmazonId}, UploadedTime={UploadedTime}, MonitorEntriesUploadedTime={MonitorEntriesUploadedTime}")]
    public class AgentV2GetFilesItem
    {
        public AgentV2GetFilesItem()
        {
            this.AmazonId = "";
            // Both times start null, so an item with no time stays distinct from
            // DateTime.MinValue; IsDeleted starts false.
            this.UploadedTime = null;
            this.MonitorEntriesUploadedTime = null;
            this.IsDeleted = false;
        }

        public String AmazonId { get; set; }
        public DateTime? UploadedTime { get; set; }
        public DateTime? MonitorEntriesUploadedTime { get; set; }
        public Boolean IsDeleted { get; set; }
    }

    public class AgentV2GetFilesInfoResponse
    {
        public AgentV2GetFilesInfoResponse()
        {
            this.Items = new List<AgentV2GetFilesItem>();
        }

        public List<AgentV2GetFilesItem> Items { get; set; }
    }
}
