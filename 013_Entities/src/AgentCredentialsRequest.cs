/*
 * Abstract base for agent requests that identify themselves by email, agent key, device and device
 * identifier; every field starts as an empty string, not null.
 */
using System;

namespace Entities
{
    public abstract class AgentCredentialsRequest
    {
        public AgentCredentialsRequest()
        {
            Email = String.Empty;
            AgentKey = String.Empty;
            Device = string.Empty;
            DeviceIdentifier = String.Empty;
        }

        public string Email { get; set; }
        public string AgentKey { get; set; }
        public String Device { get; set; }
        public string DeviceIdentifier { get; set; }
    }
}
