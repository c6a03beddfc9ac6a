/*
 * Holds the user's and tenant's settings for one session, plus a dictionary of the user's devices
 * keyed by device id. The constructor gives most members a default. AddDeviceWhenConnect creates
 * or updates a device entry, and the getter methods read its fields back, returning false, null or
 * -1 when no matching device exists. Role checks read the UserRoles array. IsTenantPrimaryAdmin
 * compares the user id with the tenant's primary admin id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Entities
{
    [DebuggerDisplay("UserId={UserId}, UserEmail={UserEmail}, TenantId={TenantId}")]
    public class SessionUser
    {
        /// <summary>
        /// Ids start at -1 and strings start empty. UserRoles starts null, which keeps the four
        /// role properties false until roles are set. ReadOnlyUser, PasswordChange, BackOfficeOnly
        /// and TenantPricePlan are not set here, so they keep their type defaults: false, and the
        /// enum's zero value.
        /// </summary>
        public SessionUser()
        {
            // Info about connection
            UserId = -1;
            UserEmail = "";
            UserFirstName = "";
            UserLastName = "";
            HideDeploymentSteps = false;
            UserRoles = null;
            UserAvatar = "";
            UserAWSAccessKeyId = "";
            UserAWSSecretAccessKey = "";
            UserAWSSessionToken = "";
            UserAWSTokenDate = DateTime.MinValue;
            // UserIsInternal is the only user flag set here that starts true.
            UserIsInternal = true;

            // Tenant info
            TenantId = -1;
            TenantSubscriptionType = ESubscriptionType.Personal;
            TenantSubscriptionStatus = ESubscriptionStatus.Inactive;
            TenantSubscriptionReason = ESubscriptionReason.ChargedSuccessfully;
            TenantTwoStepVerification = false;
            TenantCanSignUpNewPartners = false;
            TenantDiscoveryEnabled = false;
            TenantStatisticEnabled = false;
            TenantServerDiscoveryEnabled = false;
            TenantServerStatisticEnabled = false;
            TenantBackupEnabled = false;
            TenantHideDeploymentSteps = false;
            TenantHideDashboard = false;
            // These two tenant flags start true. Every other tenant flag set in this constructor
            // starts false.
            TenantWelravexAgentIconOn = true;
            TenantDevicesAutoActivate = true;
            TenantProtectAgentFromTampering = false;
            TenantAlertRule = 0;
            TenantBackupAlertTaskEnabled = false;
            TenantDataAnonymization = false;
            TenantUseOrganizationUnits = false;
            TenantIsPartner = false;
            TenantFIPSOn = false;
            IsIntegration = false;
            TenantPartnerId = null;
            TenantPartnerName = "";

            // Payment
            TenantStripeId = "";
            TenantLicensesCount = 0;
            TenantAddStorageSize = 0;
            TenantCustomBilling = false;

            // TenantInfo Not Used In LocalSession
            // Tenant info
            TenantPrimaryAdminId = null;
            TenantName = "";
            TenantStreetAddress = "";
            TenantTown = "";
            TenantZipCode = "";
            TenantCountry = "";
            TenantVatNumber = "";
            TenantTrialEndDate = null;

            // AWS
            TenantBucketName = "";
            TenantStorageSizeLimit = 0L;
            TenantFileSizeLimit = 0L;

            // Watch
            TenantNetworkWatchLocked = false;
            TenantRemovableWatchLocked = false;

            // Tampering
            TenantProtectTampering = false;

            // Notifications
            TenantNotifyOnApp = false;

            // SingPass
            TenantUseSingPass = false;

            // Webhook
            TenantWebHookURL = "";

            // Emulated
            EmulatedUser = null;

            // Affection Of User Devices
            Devices = new Dictionary<int, SessionUserDevice>();

            // Organization Unit
            OrganizationUnitId = -1;

            // Special User
            IsBankUser = false;

            // Is Reduction of Risk Tenant
            TenantIsRiskReduction = false;
        }

        /// <summary>
        /// Creates the entry for deviceId if it is missing, then overwrites every field except Id.
        /// Calling it again for a known device replaces its name, identifier and flags rather than
        /// adding a second entry. The accessControlDrives list is stored as the same reference, not
        /// copied. The returned object is the one Devices holds, so changes to it appear in later
        /// lookups.
        /// </summary>
        public SessionUserDevice AddDeviceWhenConnect(int deviceId, string deviceName, string deviceIdentifier, bool discoveryEnabled, bool statisticEnabled, bool backupEnabled, bool accessControlEnabled, List<string> accessControlDrives, bool agentIconOn, bool encryptionDisabled)
        {
            // A new entry gets Id = deviceId here. This method never changes the Id of an existing
            // entry.
            if (!Devices.ContainsKey(deviceId)) Devices.Add(deviceId, new SessionUserDevice() { Id = deviceId });
            Devices[deviceId].Name = deviceName;
            Devices[deviceId].DiscoveryEnabled = discoveryEnabled;
            Devices[deviceId].StatisticEnabled = statisticEnabled;
            Devices[deviceId].BackupEnabled = backupEnabled;
            Devices[deviceId].AccessControlEnabled = accessControlEnabled;
            Devices[deviceId].AccessControlDrives = accessControlDrives;
            Devices[deviceId].AgentIconOn = agentIconOn;
            Devices[deviceId].EncryptionDisabled = encryptionDisabled;
            Devices[deviceId].DeviceIdentifier = deviceIdentifier;

            return Devices[deviceId];
        }

        /// <summary>
        /// All three outputs are set to false first, so they are always assigned. They stay false
        /// when deviceId is not in Devices.
        /// </summary>
        public void GetDeviceParams(int deviceId, out bool discoveryEnabled, out bool statisticEnabled, out bool backupEnabled)
        {
            discoveryEnabled = false;
            statisticEnabled = false;
            backupEnabled = false;

            if (Devices.ContainsKey(deviceId))
            {
                var d = Devices[deviceId];
                discoveryEnabled = d.DiscoveryEnabled;
                statisticEnabled = d.StatisticEnabled;
                backupEnabled = d.BackupEnabled;
            }
        }

        /// <summary>
        /// drives is null for an unknown device, and also for a known one whose list was never set.
        /// The return value is false for an unknown device.
        /// </summary>
        public bool GetAccessControlEnabled(int deviceId, out List<string> drives)
        {
            drives = null;
            if (Devices.ContainsKey(deviceId))
            {
                drives = Devices[deviceId].AccessControlDrives;
                return Devices[deviceId].AccessControlEnabled;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Discards the drive list and returns only the enabled flag, which is false for an unknown
        /// id.
        /// </summary>
        public bool GetAccessControlEnabled(int deviceId)
        {
            List<string> drives;
            return GetAccessControlEnabled(deviceId, out drives);
        }

        public bool GetAgentIconOn(int deviceId)
        {
            if (Devices.ContainsKey(deviceId))
            {
                return Devices[deviceId].AgentIconOn;
            }
            else
            {
                return false;
            }
        }

        public bool GetEncryptionDisabled(int deviceId)
        {
            if (Devices.ContainsKey(deviceId))
            {
                return Devices[deviceId].EncryptionDisabled;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the stored device's Id, not its Name, or -1 when the id is absent. For entries
        /// made by AddDeviceWhenConnect, that Id equals deviceId.
        /// </summary>
        public int GetDeviceName(int deviceId)
        {
            if (Devices.ContainsKey(deviceId))
            {
                return Devices[deviceId].Id;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Scans Devices in order, comparing identifiers while ignoring case under the current
        /// culture. It returns the first match in dictionary enumeration order, or null when none
        /// matches. A null deviceIdentifier matches only a device whose identifier is null.
        /// </summary>
        public SessionUserDevice GetDeviceByIdentifier(string deviceIdentifier)
        {
            foreach (var de in Devices)
            {
                if (string.Compare(de.Value.DeviceIdentifier, deviceIdentifier, true) == 0)
                {
                    return de.Value;
                }
            }
            return null;
        }

        public int UserId { get; set; }
        public string UserEmail { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public bool HideDeploymentSteps { get; set; }
        public bool ReadOnlyUser { get; set; }
        public bool PasswordChange { get; set; }
        public bool BackOfficeOnly { get; set; }
        public string UserAvatar { get; set; }
        public string UserAWSAccessKeyId { get; set; }
        public string UserAWSSecretAccessKey { get; set; }
        public string UserAWSSessionToken { get; set; }
        public DateTime UserAWSTokenDate { get; set; }
        public string[] UserRoles { get; set; }
        public bool UserIsInternal { get; set; }

        public int TenantId { get; set; }
        public bool TenantIsPartner { get; set; }
        public bool TenantFIPSOn { get; set; }
        public bool IsIntegration { get; set; }
        public int? TenantPartnerId { get; set; }
        public string TenantPartnerName { get; set; }
        public ESubscriptionType TenantSubscriptionType { get; set; }
        public ESubscriptionStatus TenantSubscriptionStatus { get; set; }
        public ESubscriptionReason TenantSubscriptionReason { get; set; }
        public bool TenantTwoStepVerification { get; set; }
        public bool TenantCanSignUpNewPartners { get; set; }
        public bool TenantDiscoveryEnabled { get; set; }
        public bool TenantStatisticEnabled { get; set; }
        public bool TenantServerDiscoveryEnabled { get; set; }
        public bool TenantServerStatisticEnabled { get; set; }
        public bool TenantBackupEnabled { get; set; }
        public bool TenantHideDeploymentSteps { get; set; }
        public bool TenantHideDashboard { get; set; }
        public bool TenantWelravexAgentIconOn { get; set; }
        public bool TenantDevicesAutoActivate { get; set; }
        public bool TenantProtectAgentFromTampering { get; set; }
        public int TenantAlertRule { get; set; }
        public bool TenantBackupAlertTaskEnabled { get; set; }
        public bool TenantDataAnonymization { get; set; }
        public bool TenantUseOrganizationUnits { get; set; }

        // Payment
        public string TenantStripeId { get; set; }
        public int TenantLicensesCount { get; set; }
        public int TenantAddStorageSize { get; set; }
        public EPaymentPlan TenantPricePlan { get; set; }
        public bool TenantCustomBilling { get; set; }

        // Tenant Properties That Are Not In Local Session. We Set Them To Default Value.
        public int? TenantPrimaryAdminId { get; set; }
        public string TenantName { get; set; }
        public string TenantStreetAddress { get; set; }
        public string TenantTown { get; set; }
        public string TenantZipCode { get; set; }
        public string TenantCountry { get; set; }
        public string TenantVatNumber { get; set; }
        public DateTime? TenantTrialEndDate { get; set; }

        // AWS Configuration
        public string TenantBucketName { get; set; }
        public long TenantStorageSizeLimit { get; set; }
        public long TenantFileSizeLimit { get; set; }

        public bool TenantNetworkWatchLocked { get; set; }
        public bool TenantRemovableWatchLocked { get; set; }
        public bool TenantProtectTampering { get; set; }
        public bool TenantNotifyOnApp { get; set; }
        public string TenantWebHookURL { get; set; }
        public bool TenantUseSingPass { get; set; }
        public SessionUser EmulatedUser { get; set; }
        /// <summary>
        /// LINQ Contains matches role names exactly and case-sensitively. A null UserRoles gives
        /// false instead of an exception.
        /// </summary>
        public bool IsSysAdmin { get { return UserRoles != null && UserRoles.Contains("SysAdmin"); } }
        public bool IsSettingManager { get { return UserRoles != null && UserRoles.Contains("SettingManager"); } }
        public bool IsTenantAdmin { get { return UserRoles != null && UserRoles.Contains("TenantAdmin"); } }
        public bool IsTenantUser { get { return UserRoles != null && UserRoles.Contains("TenantUser"); } }
        /// <summary>
        /// Compares an int with an int?, so it is false whenever TenantPrimaryAdminId is null, as
        /// it is after construction.
        /// </summary>
        public bool IsTenantPrimaryAdmin { get { return UserId == TenantPrimaryAdminId; } }

        /// <summary>
        /// Created empty in the constructor. The private setter means code outside this class
        /// cannot swap the dictionary, only change its contents, directly or through
        /// AddDeviceWhenConnect.
        /// </summary>
        public Dictionary<int, SessionUserDevice> Devices { get; private set; }

        public int OrganizationUnitId { get; set; }

        public bool IsBankUser { get; set; }

        public bool TenantIsRiskReduction { get; set; }
    }
}
