/*
 * Asks for statistic rules by tenant and device; both ids start at -1.
 */
using System;

namespace Entities
{
    public class AgentStatisticRulesRequest
    {
        public AgentStatisticRulesRequest()
        {
            TenantId = -1;
            DeviceId = -1;
        }
        public Int32 TenantId { get; set; }
        public Int32 DeviceId { get; set; }
    }
}
