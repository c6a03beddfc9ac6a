/*
 * Response listing statistic channels; the list starts empty, never null, so it can be filled
 * directly.
 */
using System.Collections.Generic;

namespace Entities
{
    public class AgentStatisticChannelsResponseMessage : AgentResponseMessage
    {
        public AgentStatisticChannelsResponseMessage()
        {
            Channels = new List<AgentStatisticChannel>();
        }
        public List<AgentStatisticChannel> Channels { get; set; }

    }
}
