/*
 * Holds one device's agent settings as a plain mutable object. The constructor gives every
 * property a default, so a new instance can be used before any value is assigned. DeviceSettings
 * carries a raw string that AgentSettings.ParseDeviceSettings later deserializes.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, Name={Name}, DiscoveryEnabled={DiscoveryEnabled}, StatisticEnabled={StatisticEnabled}, EncryptionDisabled={EncryptionDisabled}")]
    public class AgentDeviceSettings
    {
        public AgentDeviceSettings()
        {
            // Id starts at -1 rather than 0, the same as the tenant settings default.
            Id = -1;
            Name = "";
            DiscoveryEnabled = false;
            StatisticEnabled = false;
            AgentIconOn = false;
            EncryptionDisabled = false;
            IconShellExtensionEnabled = false;
            MenuShellExtensionEnabled = false;
            // LastScanDate and HandDecryptMaxCount start null, so they stay unset rather than
            // taking a numeric or date default.
            LastScanDate = null;
            BrowserExtensionEnabled = false;
            PullInterval = 300;
            StoreFileRequestSize = 0;
            ContentSearchBatchSize = 0;
            // When DeviceSettings is left empty, ParseDeviceSettings skips JSON parsing and uses a
            // default AgentParsedSettings.
            DeviceSettings = "";
            UpdateLastAccessed = false;
            FipsChangeRequest = FipsRequest.NoChanges;
            HandDecryptMaxCount = null;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public bool StatisticEnabled { get; set; }
        public bool AgentIconOn { get; set; }
        public bool EncryptionDisabled { get; set; }
        public bool IconShellExtensionEnabled { get; set; }
        public bool MenuShellExtensionEnabled { get; set; }
        public DateTime? LastScanDate { get; set; }
        public bool BrowserExtensionEnabled { get; set; }
        public int PullInterval { get; set; }
        public int StoreFileRequestSize { get; set; }
        public int ContentSearchBatchSize { get; set; }
        public string DeviceSettings { get; set; }
        public bool UpdateLastAccessed { get; set; }
        public FipsRequest FipsChangeRequest { get; set; }
        public int? HandDecryptMaxCount { get; set; }
    }
}
