/*
 * Pairs an id with a process name for a statistic rule; Id starts at -1 and ProcessName empty.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, ProcessName={ProcessName}, ChannelName={ChannelName}")]
    public class AgentStatisticRuleChannel
    {
        public AgentStatisticRuleChannel()
        {
            Id = -1;            
            ProcessName = String.Empty;
        }

        public Int32 Id { get; set; }
        public String ProcessName { get; set; }
    }
}
