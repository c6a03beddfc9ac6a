/*
 * Registration data that a device sends: identifier, name, MAC address, device type and agent
 * type. The strings start empty, the device type as Desktop and the agent type as Windows.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Identifier={Identifier}, Name={Name}, DeviceType={DeviceType}")]
    public class AgentV2RegisterDeviceRequest
    {
        public AgentV2RegisterDeviceRequest()
        {
            this.Identifier = "";
            this.Name = "";
            this.DeviceType = EDeviceType.Desktop;
            this.MacAddress = "";
            this.AgentType = EDeviceAgentType.Windows;
        }

        public String Identifier { get; set; }
        public String Name { get; set; }
        public EDeviceType DeviceType { get; set; }
        public String MacAddress { get; set; }
        public EDeviceAgentType AgentType { get; set; }
    }
}
