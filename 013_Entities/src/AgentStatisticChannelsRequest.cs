/*
 * Asks for the statistic channels of one tenant; TenantId starts at -1.
 */
using System;

namespace Entities
{
    public class AgentStatisticChannelsRequest
    {
        public AgentStatisticChannelsRequest()
        {
            TenantId = -1;
        }

        public Int32 TenantId { get; set; }
    }
}
