/*
 * Base for device-scoped V2 requests; the constructor leaves DeviceId at its default of 0.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentV2DeviceRequest
    {
        public AgentV2DeviceRequest()
        {
        }

        public Int32 DeviceId { get; set; }
    }
}
