/*
 * Batch of file ids from one device plus a pending count; the list starts empty and DeviceId at
 * -1.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentFileIdRequest
    {
        public AgentFileIdRequest()
        {
            Files = new List<AgentFileId>();
            DeviceId = -1;
            PendingCount = 0;
        }

        public List<AgentFileId> Files { get; set; }
        public Int32 DeviceId { get; set; }
        public Int32 PendingCount { get; set; }
    }
}
