/*
 * Device request that carries a batch of server request results.
 */
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentServerRequestResultRequest : AgentDeviceRequest
    {
        /// <summary>
        /// Starts Results as an empty list, so a new instance accepts Add calls without a null
        /// check.
        /// </summary>
        public AgentServerRequestResultRequest()
        {
            Results = new System.Collections.Generic.List<AgentServerRequestResult>();
        }

        public System.Collections.Generic.List<AgentServerRequestResult> Results { get; set; }
    }
}
