/*
 * Carries the current tenant's settings and a map of its devices, each device holding an id, a
 * name and feature flags. All flags start false and ids start at -1, so a freshly built object
 * reads as an unset tenant with no device map.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, Name={Name}")]
    public class AgentV2UserDevice
    {
        public AgentV2UserDevice ()
        {
            // -1 is the starting Id before a real one is set.
            Id = -1;
            Name = "";
            DiscoveryEnabled = false;
            StatisticEnabled = false;
            AgentIconOn = false;
            EncryptionDisabled = false;
            IsLicenseChecked = false;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public bool StatisticEnabled { get; set; }
        public bool AgentIconOn { get; set; }
        public bool EncryptionDisabled { get; set; }
        public bool IsLicenseChecked { get; set; }
    }


    [DebuggerDisplay("TenantId={TenantId}, TenantName={TenantName}")]
    public class AgentV2CurrentUser
    {
        public AgentV2CurrentUser()
        {
            TenantId = -1;
            TenantSubscriptionType = ESubscriptionType.Business;
            TenantDataAnonymization = false;
            TenantName = "";
            TenantNetworkWatchLocked = false;
            TenantRemovableWatchLocked = false;
            TenantProtectTampering = false;
            // Devices starts null rather than empty, so callers must null-check before looking up
            // a device by its int key.
            Devices = null;
        }

        public int TenantId { get; set; }
        public ESubscriptionType TenantSubscriptionType { get; set; }
        public bool TenantDataAnonymization { get; set; }
        public string TenantName { get; set; }
        public bool TenantNetworkWatchLocked { get; set; }
        public bool TenantRemovableWatchLocked { get; set; }
        public bool TenantProtectTampering { get; set; }
        public Dictionary<int, AgentV2UserDevice> Devices { get; set; }
    }
}
