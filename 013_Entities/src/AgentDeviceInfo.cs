/*
 * Carries only a device id, set to -1 by the constructor.
 */
using System;

namespace Entities
{
    public class AgentDeviceInfo
    {
        public AgentDeviceInfo()
        {
            DeviceId = -1;                        
        }

        public Int32 DeviceId { get; set; }
    }
}
