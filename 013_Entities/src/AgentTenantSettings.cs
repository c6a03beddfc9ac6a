/*
 * Holds tenant-wide agent settings. The constructor defaults make a new instance an unnamed
 * Business subscription with all flags off and an empty EncryptPassword.
 * AgentSettings.IsOneTimeScanLicense reads SubscriptionType and compares it with OneTimeScan.
 */
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, Name={Name}, SubscriptionType={SubscriptionType}")]
    public class AgentTenantSettings
    {
        public AgentTenantSettings()
        {
            Id = -1;
            SubscriptionType = ESubscriptionType.Business;
            DataAnonymization = false;
            Name = "";
            RemovableWatchLocked = false;
            ProtectTampering = false;
            EncryptPassword = "";
            // DriverAltitude is the only numeric setting given a non-trivial default; it keeps
            // 186200 unless assigned.
            DriverAltitude = 186200;
        }

        public int Id { get; set; }
        public ESubscriptionType SubscriptionType { get; set; }
        public bool DataAnonymization { get; set; }
        public string Name { get; set; }
        public bool RemovableWatchLocked { get; set; }
        public bool ProtectTampering { get; set; }
        public string EncryptPassword { get; set; }
        public int DriverAltitude { get; set; }
    }
}
