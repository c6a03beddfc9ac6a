/*
 * Reply to device registration: the assigned device id, whether a new device was added, a resync
 * flag, and install and uninstall keys. The defaults are -1, false, false and empty strings.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}, IsNewDeviceAdded={IsNewDeviceAdded}, ResyncKey={ResyncKey}")]
    public class AgentV2RegisterDeviceResponse
    {
        public AgentV2RegisterDeviceResponse()
        {
            this.DeviceId = -1;
            this.IsNewDeviceAdded = false;
            this.ResyncKey = false;
            this.InstallKey = "";
            this.UninstallKey = "";
        }

        public Int32 DeviceId { get; set; }
        public Boolean IsNewDeviceAdded { get; set; }
        public Boolean ResyncKey { get; set; }
        public String InstallKey { get; set; }
        public String UninstallKey { get; set; }
    }
}
