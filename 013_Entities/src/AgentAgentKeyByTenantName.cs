/*
 * Carries a lookup of an agent key: the request holds a partner key, a name and a numeric
 * subscription type, and the answer returns the key.
 */
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("PartnerKey={PartnerKey}, Name={Name}, SubscriptionType={SubscriptionType}")]
    public class AgentAgentKeyByTenantNameRequest
    {
        public string PartnerKey { get; set; }
        public string Name { get; set; }
        public int SubscriptionType { get; set; }
    }

    [DebuggerDisplay("AgentKey={AgentKey}")]
    public class AgentAgentKeyByTenantNameAnswer
    {
        public string AgentKey { get; set; }
    }
}
