/*
 * Identifies a stored file by its storage id and version strings for one device, with a pending
 * count; DeviceId starts at -1 and the strings empty.
 */
using System;

namespace Entities
{
    public class AgentFileId
    {
        public AgentFileId()
        {
            DeviceId = -1;
            AmazonFileId = String.Empty;
            AmazonVersion = String.Empty;
            PendingCount = 0;
        }

        public Int32 DeviceId { get; set; }
        public String AmazonFileId { get; set; }
        public String AmazonVersion { get; set; }
        public Int32 PendingCount { get; set; }
    }
}
