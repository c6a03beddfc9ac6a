using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DalneVia.Common;
using DalneVia.EaseFilter;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The tenant's channels and rules: fetched and stored, then matched against watcher events.
    /// </summary>
    public class RulesProcessor
    {
        private readonly ProtectionRuleCache ruleCache = new ProtectionRuleCache();

        public bool PreventionNeed
        {
            get { return ruleCache.PreventionNeed; }
        }

        /// <summary>
        /// Stores the channels the server sends; the stored ones it no longer sends are removed.
        /// </summary>
        public void GetChannels()
        {
            object id = new object();
            AgentGlobal.Log.AddIterationOperLine(id, false, "Get statistic channels ....", "rule");
            List<AgentStatisticChannel> channels = ServerApi.GetStatisticChannels();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentStatisticChannel stored in RulesHelper.LoadChannels(connection, transaction, "Deleted=0"))
                {
                    if (!channels.Any(c => c.IsSubService == stored.IsSubService && c.ProcessName == stored.ProcessName))
                    {
                        RulesHelper.DeleteChannel(connection, transaction, stored);
                    }
                }
                foreach (AgentStatisticChannel channel in channels)
                {
                    RulesHelper.UpdateChannel(connection, transaction, channel);
                }
                RulesHelper.RemoveDeletedChannels(connection, transaction);
                transaction.Commit();
            }
            AgentGlobal.Log.AddIterationOperLine(id, true, $"Get statistic channels Ok: {channels.Count}", "rule");
        }

        /// <summary>
        /// Stores the rules the server sends and marks the stored ones it no longer sends deleted;
        /// the encryption change builder hears of each, a removed rule paired with null.
        /// </summary>
        public void GetRules()
        {
            object id = new object();
            AgentGlobal.Log.AddIterationOperLine(id, false, "Get statistic rules ....", "rule");
            List<AgentRule> rules = ServerApi.GetRules();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                List<AgentRule> stored = RulesHelper.LoadRules(connection, transaction, RuleLoadMode.Full, "Deleted=0");
                foreach (AgentRule rule in rules)
                {
                    RulesHelper.UpdateRule(connection, transaction, rule);
                }
                foreach (AgentRule removed in stored.Where(s => !rules.Any(r => r.ClassifierId == s.ClassifierId)))
                {
                    AgentGlobal.EncryptionChangeBuilder.AddRule(removed, null);
                    RulesHelper.DeleteRule(connection, transaction, removed.ClassifierId);
                }
                transaction.Commit();
            }
            AgentGlobal.Log.AddIterationOperLine(id, true, $"Get statistic rules Ok: {rules.Count}", "rule");
        }

        /// <summary>
        /// Loads the stored channels and rules into AgentGlobal and builds the matching cache from
        /// them.
        /// </summary>
        public void Prepare()
        {
            List<AgentStatisticChannel> channels;
            List<AgentRule> rules;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                channels = RulesHelper.LoadChannels(connection, transaction, "Deleted=0");
                rules = RulesHelper.LoadRules(connection, transaction, RuleLoadMode.Full, "Deleted=0");
                transaction.Commit();
            }
            AgentGlobal.Channels.Clear();
            foreach (AgentStatisticChannel channel in channels)
            {
                AgentGlobal.Channels[new AgentChannelKey { IsSubService = channel.IsSubService, Name = channel.ProcessName }] = channel;
            }
            AgentGlobal.Rules.Clear();
            foreach (AgentRule rule in rules)
            {
                AgentGlobal.Rules[rule.ClassifierId] = rule;
            }
            ruleCache.Channels = channels;
            ruleCache.Rules = rules;
            ruleCache.Unprepare();
            ruleCache.Prepare();
            AgentGlobal.Log.AddLine($"Rules prepared: {channels.Count} channels, {rules.Count} rules, prevention {ruleCache.PreventionNeed}", "rule");
        }

        public ProtectionRuleInformation FindRule(EaseFilterEventInfo info)
        {
            return ruleCache.FindRule(info);
        }

        public ProtectionRuleInformation FindPreventRule(EaseFilterEventInfo info)
        {
            return ruleCache.FindPreventRule(info);
        }

        public EMonitorFilterSensitiveType GetSensitiveType(EaseFilterEventInfo info)
        {
            return ruleCache.GetSensitiveType(info);
        }

        public void GetFileParams(string fileName, out Dictionary<int, FileStatisticFilterEntry> filters, out bool isEncrypted)
        {
            ruleCache.GetFileParams(fileName, out filters, out isEncrypted);
        }
    }
}
