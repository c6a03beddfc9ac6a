using System;
using DalneVia.EaseFilter;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The tenant's channels and rules: fetched and stored, then matched against watcher events.
    /// </summary>
    public class RulesProcessor
    {
        public bool PreventionNeed
        {
            get { throw new NotImplementedException("see issue 6"); }
        }

        public void GetChannels()
        {
            throw new NotImplementedException("see issue 6");
        }

        public void GetRules()
        {
            throw new NotImplementedException("see issue 6");
        }

        public void Prepare()
        {
            throw new NotImplementedException("see issue 6");
        }

        public ProtectionRuleInformation FindRule(EaseFilterEventInfo info)
        {
            throw new NotImplementedException("see issue 6");
        }

        public ProtectionRuleInformation FindPreventRule(EaseFilterEventInfo info)
        {
            throw new NotImplementedException("see issue 6");
        }
    }
}
