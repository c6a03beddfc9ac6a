/*
 * One rule of a content filter: a rule type, the text to look for, a minimum repeat count, nearby
 * words, and case and entry counter flags.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("Id={Id}, RuleType={RuleType}, Text={Text}")]
    public class AgentContentFilterRule
    {
        public AgentContentFilterRule()
        {
            Id = -1;
            // Defaults are a ContainText rule with MinRepeat 0, empty Text and NearbyWords, and
            // both flags false.
            RuleType = EMonitorRuleFilterType.ContainText;
            MinRepeat = 0;
            Text = String.Empty;
            NearbyWords = String.Empty;
		    EntryCounter = false;            
            CaseSensitive = false;
        }

        public Int32 Id { get; set; }
        public EMonitorRuleFilterType RuleType { get; set; }
        public Int32 MinRepeat { get; set; }
        public String Text { get; set; }
        public String NearbyWords { get; set; }
        public bool EntryCounter { get; set; }
        public bool CaseSensitive { get; set; }
    }
}
