/*
 * One classifier rule. By default it is a ContainText check with empty text and nearby words, zero
 * repeat count and sort order, and both flags false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("RuleType={RuleType}, EntryCounter={EntryCounter}, CaseSensitive={CaseSensitive}")]
    public class AgentV2ClassifierRule
    {
        public AgentV2ClassifierRule()
        {
            RuleType = EMonitorRuleFilterType.ContainText;
            MinRepeat = 0;
            Text = "";
            SortOrder = 0;
            NearbyWords = "";
            EntryCounter = false;
            CaseSensitive = false;
            // The four optional members start null rather than empty. FileKind and CheckMethod are
            // nullable enums, so null stays distinct from every enum value.
            FileKind = null;
            FileId = null;
            CheckMethod = null;
            ContentFilterRuleScopeTypes = null;
        }

        public EMonitorRuleFilterType RuleType { get; set; }
        public Int32 MinRepeat { get; set; }
        public String Text { get; set; }
        public Int32 SortOrder { get; set; }
        public String NearbyWords { get; set; }
        public Boolean EntryCounter { get; set; }
        public Boolean CaseSensitive { get; set; }
        public EMonitorRuleFileKind? FileKind { get; set; }
        public String FileId { get; set; }
        public EMonitorRuleCheckMethod? CheckMethod { get; set; }
        
        public List<EContentFilterRuleScopeType> ContentFilterRuleScopeTypes { get; set; }
    }
}
