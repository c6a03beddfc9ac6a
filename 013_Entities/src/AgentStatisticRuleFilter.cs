/*
 * Links a statistic rule entry to a content filter id; both Id and FilterId start at -1.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, FilterId={FilterId}")]
    public class AgentStatisticRuleFilter
    {
        public AgentStatisticRuleFilter()
        {
            Id = -1;
            FilterId = -1;
        }

        public Int32 Id { get; set; }
        public Int32 FilterId { get; set; }
    }
}
