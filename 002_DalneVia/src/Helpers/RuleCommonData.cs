/*
 * Holds two sets, one of user action types and one of channel keys, created empty once; Clear
 * empties both in place, so each property keeps the same set instance.
 */
using Entities;
using System.Collections.Generic;

namespace DalneVia.Helpers
{
    public class RuleCommonData
    {
        public RuleCommonData()
        {
            UserActions = new HashSet<EUserActionType>();
            UploadChannels = new HashSet<AgentChannelKey>();
        }

        public void Clear()
        {
            UserActions.Clear();
            UploadChannels.Clear();
        }

        public HashSet<EUserActionType> UserActions { get; }

        public HashSet<AgentChannelKey> UploadChannels { get; }
    }
}
