/*
 * Holds one folder rule: a name, a rule type that starts as Ignore, optional text, and a LocalId
 * that starts at -1 until one is assigned.
 */
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Name={Name}, RuleType={RuleType}, Text={Text}")]
    public class AgentFolderRule
    {
        public AgentFolderRule()
        {
            Name = "";
            RuleType = EAgentFolderRuleType.Ignore;
            Text = null;

            LocalId = -1;
        }

        public string Name { get; set; }
        public EAgentFolderRuleType RuleType { get; set; }
        public string Text { get; set; }

        public int LocalId { get; set; }
    }
}
