/*
 * Progress report from one device with three pending counters, all starting at zero, and DeviceId
 * -1 until set. The debugger view shows the counters but not the device.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("PendingCount={PendingCount}, ContentPendingCount={ContentPendingCount}, EncryptPendingCount={EncryptPendingCount}")]
    public class AgentProgressRequest
    {
        public AgentProgressRequest()
        {
            this.DeviceId = -1;
            this.PendingCount = 0;
            this.ContentPendingCount = 0;
            this.EncryptPendingCount = 0;
        }

        public Int32 DeviceId { get; set; }
        public Int32 PendingCount { get; set; }
        public Int32 ContentPendingCount { get; set; }
        public Int32 EncryptPendingCount { get; set; }
    }
}
