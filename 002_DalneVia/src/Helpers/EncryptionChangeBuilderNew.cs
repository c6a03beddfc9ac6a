using System.Collections.Generic;
using System.Linq;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Collects the changes of content filters and rules that change which files must be
    /// encrypted, for the encryption queue to apply: the filters whose rule changed its encryption
    /// (on or off, delay, override), and the changed filters that a rule encrypts or overrides by.
    /// The files of their old and new forms are found by EncryptionChangeBuilder.
    /// </summary>
    public class EncryptionChangeBuilderNew
    {
        private readonly Dictionary<int, AgentClassifier> filters = new Dictionary<int, AgentClassifier>();
        private readonly Dictionary<int, AgentClassifier> changedFilters = new Dictionary<int, AgentClassifier>();
        private readonly HashSet<int> encryptionFilters = new HashSet<int>();
        private readonly HashSet<int> changedRuleFilters = new HashSet<int>();

        public void Clear()
        {
            filters.Clear();
            changedFilters.Clear();
            encryptionFilters.Clear();
            changedRuleFilters.Clear();
        }

        public void AddFilter(AgentClassifier oldFilter, AgentClassifier newFilter, bool changed)
        {
            filters[newFilter.Id] = newFilter;
            if (changed)
                changedFilters[newFilter.Id] = oldFilter;
        }

        public void AddRule(AgentRule oldRule, AgentRule newRule)
        {
            int filterId = (newRule ?? oldRule).ClassifierId;
            if (IsEncryptionRule(oldRule) || IsEncryptionRule(newRule))
                encryptionFilters.Add(filterId);
            if ((oldRule?.IsEncrypted ?? false) != (newRule?.IsEncrypted ?? false)
                || (oldRule?.EncryptionSettings?.DelayDays ?? 0) != (newRule?.EncryptionSettings?.DelayDays ?? 0)
                || (oldRule?.OverrideOtherEncryptionRules ?? false) != (newRule?.OverrideOtherEncryptionRules ?? false))
                changedRuleFilters.Add(filterId);
        }

        /// <summary>
        /// The ids of the DeviceFiles to check again. A filter not passed to AddFilter is read from
        /// the database.
        /// </summary>
        public HashSet<int> BuildFileList(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            EncryptionChangeBuilder builder = new EncryptionChangeBuilder();
            List<AgentClassifier> storedFilters = null;
            foreach (int filterId in changedRuleFilters.Union(changedFilters.Keys.Where(encryptionFilters.Contains)))
            {
                AgentClassifier filter;
                if (changedFilters.TryGetValue(filterId, out filter) && filter != null)
                    builder.AddFilter(filter, true);
                if (!filters.TryGetValue(filterId, out filter))
                {
                    if (storedFilters == null)
                        storedFilters = ContentFilterHelperNew.LoadFilters(connection, transaction, ContentFilterLoadMode.WithOnFly);
                    filter = storedFilters.FirstOrDefault(f => f.Id == filterId);
                }
                if (filter != null)
                    builder.AddFilter(filter, true);
            }
            return builder.BuildFileList(connection, transaction);
        }

        private static bool IsEncryptionRule(AgentRule rule)
        {
            return rule != null && (rule.IsEncrypted || rule.OverrideOtherEncryptionRules);
        }
    }
}
