/*
 * Response carrying content filters; the list starts empty rather than null, so callers can add to
 * it or iterate directly.
 */
using System.Collections.Generic;

namespace Entities
{
    public class AgentContentFiltersResponseMessage : AgentResponseMessage
    {
        public AgentContentFiltersResponseMessage() 
        {
            Filters = new List<AgentContentFilter>();
        }
        public List<AgentContentFilter> Filters { get; set; }
        
    }
}
