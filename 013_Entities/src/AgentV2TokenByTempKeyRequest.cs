/*
 * Token request that sends a temporary key string, empty by default.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("TempKey={TempKey}")]
    public class AgentV2TokenByTempKeyRequest
    {
        public AgentV2TokenByTempKeyRequest()
        {
            this.TempKey = "";
        }

        public String TempKey { get; set; }
    }
}
