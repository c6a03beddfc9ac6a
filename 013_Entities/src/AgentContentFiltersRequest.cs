/*
 * Asks for a tenant's content filters; TenantId starts at -1 and WithoutAlwaysDecrypt at false.
 */
using System;

namespace Entities
{
    public class AgentContentFiltersRequest
    {
        public AgentContentFiltersRequest()
        {
            TenantId = -1;
            WithoutAlwaysDecrypt = false;
        }

        public Int32 TenantId { get; set; }
        public bool WithoutAlwaysDecrypt { get; set; }
    }
}
