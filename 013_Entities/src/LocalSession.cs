/*
 * Plain data holders for a session. RemoteCredentials carries a tenant, a device name and a
 * validity date, with no defaults. SessionUserDevice holds one device's id, name, identifier and
 * feature flags, and SessionUser keeps these in its Devices dictionary.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class RemoteCredentials
    {
        public DateTime ValidDate { get; set; }
        public string TenantName { get; set; }
        public int TenantId { get; set; }
        public string DeviceName { get; set; }
    }

    public class SessionUserDevice
    {
        /// <summary>
        /// Id starts at -1 and every flag starts off. AccessControlDrives stays null until a drive
        /// list is assigned.
        /// </summary>
        public SessionUserDevice()
        {
            Id = -1;
            Name = "";
            DiscoveryEnabled = false;
            StatisticEnabled = false;
            BackupEnabled = false;
            AccessControlEnabled = false;
            AccessControlDrives = null;
            AgentIconOn = false;
            DeviceIdentifier = "";
            EncryptionDisabled = false;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public bool StatisticEnabled { get; set; }
        public bool BackupEnabled { get; set; }
        public bool AccessControlEnabled { get; set; }
        public List<string> AccessControlDrives { get; set; }
        public bool AgentIconOn { get; set; }
        public string DeviceIdentifier { get; set; }
        public bool EncryptionDisabled { get; set; }
    }
}
