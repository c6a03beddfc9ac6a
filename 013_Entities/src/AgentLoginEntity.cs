/*
 * Login data from an agent: user name, password, agent key with an AgentKeyLogin flag, device
 * name, MAC address, device identifier and system user name.
 */
using System;

namespace Entities
{
    public class AgentLoginEntity
    {
        public AgentLoginEntity()
            : base()
        {
            // Every string starts empty and the flag false, so no field is null after
            // construction.
            UserName = String.Empty;
            Password = String.Empty;
            DeviceName = String.Empty;
            AgentKey = String.Empty;
            AgentKeyLogin = false;
            MacAddress = String.Empty;
            DeviceIdentifier= String.Empty;
            SystemUserName = String.Empty;
        }

        public String UserName { get; set; }
        public String Password { get; set; }
        public String DeviceName { get; set; }
        public String AgentKey { get; set; }
        public bool AgentKeyLogin { get; set; }
        public String MacAddress { get; set; }
        public String DeviceIdentifier { get; set; }
        public String SystemUserName { get; set; }
    }
}
