/*
 * Device information that the agent sends: system and user names, the agent version, two flags,
 * and an optional list of filter driver entries, each with a name, an instance count, an altitude
 * and a frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DriverName={DriverName}, Altitude={Altitude}")]
    public class AgentFltmcItem
    {
        public AgentFltmcItem()
        {
            this.DriverName = "";
            this.NumInstances = 0;
            this.Altitude = 0.0;
            this.Frame = 0;
        }

        /// <summary>
        /// Combines the hash codes of all four fields with XOR, so DriverName must be non-null.
        /// Because XOR is symmetric, NumInstances 1 with Frame 2 hashes the same as NumInstances 2
        /// with Frame 1.
        /// </summary>
        public override int GetHashCode()
        {
            return DriverName.GetHashCode() ^ NumInstances.GetHashCode() ^ Altitude.GetHashCode() ^ Frame.GetHashCode();
        }

        public String DriverName { get; set; }
        public Int32 NumInstances { get; set; }
        public Double Altitude { get; set; }
        public Int32 Frame { get; set; }
    }

    [DebuggerDisplay("DeviceId={DeviceId}, AgentVersion={AgentVersion}")]
    public class AgentV2SendDeviceInfoRequest : AgentV2DeviceRequest
    {
        public AgentV2SendDeviceInfoRequest()
        {
            this.SystemName = "";
            this.SystemUserName = "";
            this.AgentVersion = "";
            this.IsNet45 = false;
            this.ResetResyncKey = false;
            // DeviceFilterDrivers starts null rather than as an empty list.
            this.DeviceFilterDrivers = null;
        }

        public String SystemName { get; set; }
        public String SystemUserName { get; set; }
        public String AgentVersion { get; set; }
        public Boolean IsNet45 { get; set; }
        public Boolean ResetResyncKey { get; set; }
        public List<AgentFltmcItem> DeviceFilterDrivers { get; set; }
    }
}
