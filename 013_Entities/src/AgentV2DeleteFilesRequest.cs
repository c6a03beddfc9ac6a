/*
 * Device request listing the string ids of files to delete, plus a pending count; DeviceId is
 * inherited, the id list starts empty and the count starts at zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}, PendingCount={PendingCount}")]
    public class AgentV2DeleteFilesRequest : AgentV2DeviceRequest
    {
        public AgentV2DeleteFilesRequest()
        {
            this.PendingCount = 0;
            this.AmazonIds = new List<string>();
        }

        public int PendingCount { get; set; }
        public List<String> AmazonIds { get; set; }
    }
}
