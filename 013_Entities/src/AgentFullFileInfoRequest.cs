/*
 * Batch of full file descriptions from one device with a pending count; the list starts empty and
 * DeviceId at -1.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentFullFileInfoRequest
    {
        public AgentFullFileInfoRequest()
        {
            Files = new List<AgentFullFileInfo>();
            DeviceId = -1;
            PendingCount = 0;
        }

        public List<AgentFullFileInfo> Files { get; set; }
        public Int32 DeviceId { get; set; }
        public Int32 PendingCount { get; set; }
    }
}
