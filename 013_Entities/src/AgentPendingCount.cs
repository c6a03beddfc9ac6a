/*
 * Pairs a device id, defaulting to -1, with a pending count defaulting to 0.
 */
using System;

namespace Entities
{
    public class AgentPendingCount
    {
        public AgentPendingCount()
        {
            DeviceId = -1;
            PendingCount = 0;
        }

        public Int32 DeviceId { get; set; }
        public Int32 PendingCount { get; set; }
    }
}
