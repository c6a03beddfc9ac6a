/*
 * CPU usage report for one device: minimum, maximum and average usage, plus a list of processes,
 * each with a name and an event count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("ProcessName={ProcessName}, EventCount={EventCount}")]
    public class AgentSendCpuUsageProcess
    {
        public AgentSendCpuUsageProcess()
        {
            this.ProcessName = "";
            this.EventCount = 0;
        }

        public String ProcessName { get; set; }
        public Int32 EventCount { get; set; }
    }

    [DebuggerDisplay("TenantId={TenantId}, DeviceId={DeviceId}, AvgUsage={AvgUsage}")]
    public class AgentSendCpuUsageRequest
    {
        public AgentSendCpuUsageRequest()
        {
            this.TenantId = -1;
            this.DeviceId = -1;
            // new DateTime() equals DateTime.MinValue, so SendDate reads as year 1 until it is
            // set.
            this.SendDate = new DateTime();
            this.MinUsage = 0;
            this.MaxUsage = 0;
            this.AvgUsage = 0;
            // TenantId and DeviceId start at -1 and the usage values at zero; Processes starts
            // empty rather than null, so callers can add to it at once.
            this.Processes = new List<AgentSendCpuUsageProcess>();
        }

        public Int32 TenantId { get; set; }
        public Int32 DeviceId { get; set; }
        public DateTime SendDate { get; set; }
        public Double MinUsage { get; set; }
        public Double MaxUsage { get; set; }
        public Double AvgUsage { get; set; }
        public List<AgentSendCpuUsageProcess> Processes { get; set; }
    }
}
