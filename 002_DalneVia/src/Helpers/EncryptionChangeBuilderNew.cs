using System;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Collects the changes of content filters and rules that change which files must be
    /// encrypted, for the encryption queue to apply.
    /// </summary>
    public class EncryptionChangeBuilderNew
    {
        public void Clear()
        {
            throw new NotImplementedException("see issue 9");
        }

        public void AddFilter(AgentClassifier oldFilter, AgentClassifier newFilter, bool changed)
        {
            throw new NotImplementedException("see issue 9");
        }

        public void AddRule(AgentRule oldRule, AgentRule newRule)
        {
            throw new NotImplementedException("see issue 9");
        }
    }
}
