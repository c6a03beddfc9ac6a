/*
 * Carries a single device id, which the constructor sets to -1 until a caller assigns one.
 */
using System;

namespace Entities
{
    public class AgentAccessControlCalculated
    {
        public AgentAccessControlCalculated()
        {
            DeviceId = -1;
        }

        public Int32 DeviceId { get; set; }
    }
}
