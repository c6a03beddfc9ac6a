/*
 * Token request that sends a single agent key string, empty by default.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("AgentKey={AgentKey}")]
    public class AgentV2TokenByKeyRequest
    {
        public AgentV2TokenByKeyRequest()
        {
            this.AgentKey = "";
        }

        public String AgentKey { get; set; }
    }
}
