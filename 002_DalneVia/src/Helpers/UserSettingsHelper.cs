/*
 * Saves the agent's server-provided settings into a local UserSettings table and an Extensions
 * table, and reads them back so the agent can start offline. SaveUserSettings chooses between
 * insert and update, then rewrites the extension list. On update, it compares the stored JSON
 * device settings with the incoming ones and resets content filtering when the event-filter limits
 * changed. LoadUserSettings checks the stored agent key and device name against the config file,
 * rebuilds ServerApi.Settings from the row, then refills its extension list. Every step uses the
 * caller's connection and transaction, so all reads and writes of one call share that transaction.
 */
using AFAgentServiceCommon.Classes;
using Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DalneVia.Common;
using Microsoft.Win32;

namespace DalneVia.Helpers
{
    public class UserSettingsHelper
    {
        /// <summary>
        /// Returns true when UserSettings holds at least one row; SingleRow lets the reader stop
        /// after the first, and the Id value itself is never examined.
        /// </summary>
        private static bool UserSettingsExists(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (var command = new SqlCePooledCommand("select Id from UserSettings", connection, transaction))
            {
                using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    return reader.Read();
                }
            }
        }

        /// <summary>
        /// Binds every parameter used by both the insert and the update statement, from the config
        /// file and from ServerApi.Settings, so both SQL strings must keep these parameter names.
        /// It must be called on a command with no parameters yet, since each call adds them with
        /// AddWithValue.
        /// </summary>
        private static void SetUserSettingsParams(SqlCePooledCommand command, ConfigFile configFile)
        {
            command.Parameters.AddWithValue("@AgentKey", SQLLiteHelper.GetParamNullableValue(configFile.AgentKey));
            command.Parameters.AddWithValue("@DeviceName", SQLLiteHelper.GetParamNullableValue(configFile.DeviceName));
            command.Parameters.AddWithValue("@MacAddress", SQLLiteHelper.GetParamNullableValue(configFile.MacAddress));

            // UserId is always written as 0, as are BackupEnabled and IsBankUser below.
            command.Parameters.AddWithValue("@UserId", 0);
            var tenantSettings = ServerApi.Settings.Tenant;
            command.Parameters.AddWithValue("@TenantId", tenantSettings.Id);
            command.Parameters.AddWithValue("@TenantName", tenantSettings.Name);
            command.Parameters.AddWithValue("@SubscriptionType", (int)tenantSettings.SubscriptionType);
            // The tenant encryption password is stored DPAPI-protected for the current Windows
            // user, so LoadUserSettings can unprotect it only under that same account; a null
            // password makes GetBytes throw before anything is written.
            var subscriptionKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(tenantSettings.EncryptPassword), null, DataProtectionScope.CurrentUser);
            command.Parameters.AddWithValue("@EncryptPassword", subscriptionKey);
            // Maps true to 1 and anything else, including null if the property is nullable, to 0;
            // the device flags below follow the same pattern.
            command.Parameters.AddWithValue("@RemovableWatchLocked", tenantSettings.RemovableWatchLocked == true ? 1 : 0);
            command.Parameters.AddWithValue("@DriverAltitude", tenantSettings.DriverAltitude);

            var deviceSettings = ServerApi.Settings.Device;
            command.Parameters.AddWithValue("@DeviceId", deviceSettings.Id);
            // DeviceIdentifier comes from AgentGlobal rather than from the server settings.
            command.Parameters.AddWithValue("@DeviceIdentifier", AgentGlobal.DeviceIdentifier);
            command.Parameters.AddWithValue("@AgentIconOn", deviceSettings.AgentIconOn);
            command.Parameters.AddWithValue("@DiscoveryEnabled", deviceSettings.DiscoveryEnabled == true ? 1 : 0);
            command.Parameters.AddWithValue("@BackupEnabled", 0);
            command.Parameters.AddWithValue("@StatisticEnabled", deviceSettings.StatisticEnabled == true ? 1 : 0);
            command.Parameters.AddWithValue("@EncryptionDisabled", deviceSettings.EncryptionDisabled);
            command.Parameters.AddWithValue("@IsBankUser", 0);
            command.Parameters.AddWithValue("@IconShellExtensionEnabled", deviceSettings.IconShellExtensionEnabled == true ? 1 : 0);
            command.Parameters.AddWithValue("@MenuShellExtensionEnabled", deviceSettings.MenuShellExtensionEnabled == true ? 1 : 0);
            command.Parameters.AddWithValue("@BrowserExtensionEnabled", deviceSettings.BrowserExtensionEnabled == true ? 1 : 0);
            command.Parameters.AddWithValue("@StoreFileRequestSize", deviceSettings.StoreFileRequestSize);
            command.Parameters.AddWithValue("@ContentSearchBatchSize", deviceSettings.ContentSearchBatchSize);
            // The raw DeviceSettings string is stored as given; UpdateUserSettings later parses it
            // as JSON to detect filter changes between saves.
            command.Parameters.AddWithValue("@DeviceSettings", deviceSettings.DeviceSettings);
            command.Parameters.AddWithValue("@UpdateLastAccessed", deviceSettings.UpdateLastAccessed == true ? 1 : 0);
            command.Parameters.AddWithValue("@HandDecryptMaxCount", SQLLiteHelper.GetParamNullableValue(deviceSettings.HandDecryptMaxCount));
        }

        /// <summary>
        /// Called only when UserSettingsExists found no row, so after the first save the table
        /// holds exactly one row.
        /// </summary>
        private static void InsertUserSettings(SqlCePooledConnection connection, SqlCePooledTransaction transaction, ConfigFile configFile)
        {
            var sql =
                "insert into UserSettings(AgentKey,DeviceName,MacAddress,   UserId,TenantId,TenantName,SubscriptionType,EncryptPassword,   DeviceId,DeviceIdentifier,AgentIconOn,DiscoveryEnabled,BackupEnabled,StatisticEnabled,   EncryptionDisabled,IsBankUser,RemovableWatchLocked,DriverAltitude,   IconShellExtensionEnabled,MenuShellExtensionEnabled,BrowserExtensionEnabled,   StoreFileRequestSize,ContentSearchBatchSize,DeviceSettings,UpdateLastAccessed,HandDecryptMaxCount) values(@AgentKey,@DeviceName,@MacAddress,   @UserId,@TenantId,@TenantName,@SubscriptionType,@EncryptPassword,   @DeviceId,@DeviceIdentifier,@AgentIconOn,@DiscoveryEnabled,@BackupEnabled,@StatisticEnabled,   @EncryptionDisabled,@IsBankUser,@RemovableWatchLocked,@DriverAltitude,   @IconShellExtensionEnabled,@MenuShellExtensionEnabled,@BrowserExtensionEnabled,   @StoreFileRequestSize,@ContentSearchBatchSize,@DeviceSettings,@UpdateLastAccessed,@HandDecryptMaxCount)";
            using (var command = new SqlCePooledCommand(sql, connection, transaction))
            {
                SetUserSettingsParams(command, configFile);
                command.ExecuteNonQuery();
            }
        }

        private static void UpdateUserSettings(SqlCePooledConnection connection, SqlCePooledTransaction transaction, ConfigFile configFile)
        {
            // Starts from a default AgentParsedSettings, so a missing row or an empty
            // DeviceSettings value still yields an object to compare against instead of null.
            var prevSettings = new AgentParsedSettings();
            using (var command = new SqlCePooledCommand("select DeviceSettings from UserSettings", connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // DeviceSettings is stored as JSON, possibly with quotes HTML-encoded as
                        // &quot;, which are restored before parsing.
                        var prevSettingsString = (string) SQLLiteHelper.GetFieldNullableValue(reader["DeviceSettings"]);
                        if (!string.IsNullOrEmpty(prevSettingsString))
                        {
                            prevSettings = JsonConvert.DeserializeObject<AgentParsedSettings>(prevSettingsString.Replace("&quot;", "\""));
                        }
                    }
                }
            }
            // Any difference in these four event-filter limits between the stored and incoming
            // settings triggers the reset below. For example, a change in EventsFilterMaxFileSize
            // alone, with the other three equal, is enough.
            var settings = ServerApi.Settings.ParsedSettings;
            if (
                settings.EventsFilterFileRegionsCount != prevSettings.EventsFilterFileRegionsCount ||
                settings.EventsFilterFileRegionsSize != prevSettings.EventsFilterFileRegionsSize ||
                settings.EventsFilterMaxFileSize != prevSettings.EventsFilterMaxFileSize ||
                settings.EventsFilterFileRegionsScalingFactor != prevSettings.EventsFilterFileRegionsScalingFactor)
            {
                // ChangedContentFilters is emptied and given a single row with a null FilterId,
                // unless IsChangedFiltersContainsAllFiltersRecord returns true, in which case the
                // table is left as it is. The delete must run before the insert, or the new row
                // would be removed with the rest.
                if (!ContentFilterHelperNew.IsChangedFiltersContainsAllFiltersRecord(connection, transaction))
                {
                    using (var command = new SqlCePooledCommand("delete from ChangedContentFilters", connection, transaction))
                    {
                        command.ExecuteNonQuery();
                    }
                    using (var command = new SqlCePooledCommand("insert into ChangedContentFilters(FilterId) values(null)", connection, transaction))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }

            // The update has no where clause and so rewrites every row, which matches
            // SaveUserSettings keeping the table at one row. Parameters are bound through the same
            // SetUserSettingsParams call as the insert.
            using (var command = new SqlCePooledCommand(
                    "update UserSettings set   AgentKey=@AgentKey,   DeviceName=@DeviceName,   MacAddress=@MacAddress,   UserId=@UserId,   TenantId=@TenantId,   TenantName=@TenantName,   SubscriptionType=@SubscriptionType,   EncryptPassword=@EncryptPassword,   DeviceId=@DeviceId,   DeviceIdentifier=@DeviceIdentifier,   AgentIconOn=@AgentIconOn,   DiscoveryEnabled=@DiscoveryEnabled,   BackupEnabled=@BackupEnabled,   StatisticEnabled=@StatisticEnabled,   EncryptionDisabled=@EncryptionDisabled,   IsBankUser=@IsBankUser,   RemovableWatchLocked=@RemovableWatchLocked,   DriverAltitude=@DriverAltitude,   IconShellExtensionEnabled=@IconShellExtensionEnabled,   MenuShellExtensionEnabled=@MenuShellExtensionEnabled,   BrowserExtensionEnabled=@BrowserExtensionEnabled,   StoreFileRequestSize=@StoreFileRequestSize,   ContentSearchBatchSize=@ContentSearchBatchSize,   DeviceSettings=@DeviceSettings,   UpdateLastAccessed=@UpdateLastAccessed,   HandDecryptMaxCount=@HandDecryptMaxCount",
                    connection, transaction))
            {
                SetUserSettingsParams(command, configFile);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the current Extensions rows before UpdateExtensions deletes them, keyed by
        /// lower-cased extension so later lookups ignore case. Two stored extensions differing only
        /// in case make Add throw ArgumentException.
        /// </summary>
        private static Dictionary<string, AgentFileExtension> LoadExistExtensions(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            var existsDict = new Dictionary<string, AgentFileExtension>();
            using (var command = new SqlCePooledCommand("select Extension,ParseType,CollectExtractedTextSize from Extensions", connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var ext = (string) reader["Extension"];
                        var item = new AgentFileExtension
                        {
                            Extension = ext,
                            ParseType = (EFileParseType?)(int?) SQLLiteHelper.GetFieldNullableValue(reader["ParseType"]),
                            CollectExtractedTextSize = (bool) reader["CollectExtractedTextSize"]
                        };
                        existsDict.Add(ext.ToLower(), item);
                    }
                }
            }
            return existsDict;
        }

        /// <summary>
        /// Rebuilds AgentGlobal.ContentSearchQueue.ChangedExtensions from scratch. Only keys
        /// present in both the old and new dictionaries are considered, and a key is added when its
        /// ParseType or CollectExtractedTextSize differs. For example, "pdf" moving from a null
        /// ParseType to a value is added, while an extension that is new to the list is not.
        /// </summary>
        private static void ApplyParseTypeExtensions(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            Dictionary<string, AgentFileExtension> existsDict, Dictionary<string, AgentFileExtension> newDict)
        {
            AgentGlobal.ContentSearchQueue.ChangedExtensions.Clear();
            foreach (var newKvp in newDict.Where(i => existsDict.ContainsKey(i.Key)))
            {
                var item = existsDict[newKvp.Key];
                if (item.ParseType != newKvp.Value.ParseType ||
                    item.CollectExtractedTextSize != newKvp.Value.CollectExtractedTextSize)
                {
                    AgentGlobal.ContentSearchQueue.ChangedExtensions.Add(newKvp.Key);
                    AgentGlobal.Log.AddLine("ParseType extension added/changed " + newKvp.Key, "main");
                }
            }
        }

        private static bool FileClassRegistrationNeed(Dictionary<string, EFileParseType?> existsDict, Dictionary<string, EFileParseType?> newDict)
        {
            foreach (var newKvp in newDict)
            {
                if (!existsDict.ContainsKey(newKvp.Key))
                {
                    return true;
                }
            }

            foreach (var existsKvp in existsDict)
            {
                if (!newDict.ContainsKey(existsKvp.Key))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IconExtensionRegistered()
        {
            // Registration is attempted only when the icon shell extension class is registered
            // under its CLSID.
            using (var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + TaldaLin.FileClassRegistration.IconExtensionGuid.ToString("B")))
            {
                // OpenSubKey returns null when the key is absent; the key is disposed at once
                // because only its existence matters.
                return key != null;
            }
        }

        /// <summary>
        /// Replaces the stored extension list with ServerApi.Settings.Extensions. The old rows are
        /// loaded, then deleted, then the new ones are inserted. LoadExistExtensions must therefore
        /// run before the delete, or ApplyParseTypeExtensions would compare against an empty set.
        /// </summary>
        private static void UpdateExtensions(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            var existsDict = LoadExistExtensions(connection, transaction);
            using (var command = new SqlCePooledCommand("delete from Extensions", connection, transaction))
            {
                command.ExecuteNonQuery();
            }
            var newDict = new Dictionary<string, AgentFileExtension>();
            // One command is reused for every row; SetParamValue rebinds its parameters on each
            // pass.
            using (var command = new SqlCePooledCommand(
                "insert into Extensions(Id,Extension,ParseType,CollectExtractedTextSize)   values(@Id,@Extension,@ParseType,@CollectExtractedTextSize)",
                connection, transaction))
            {
                // Ids are assigned 1, 2, 3 and so on in the server's order, so three extensions
                // get Ids 1 to 3 whatever Ids the deleted rows had.
                var no = 1;
                foreach (var extension in ServerApi.Settings.Extensions)
                {
                    command.SetParamValue("@Id", no);
                    command.SetParamValue("@Extension", extension.Extension);
                    command.SetParamValue("@ParseType", SQLLiteHelper.GetParamNullableValue(extension.ParseType));
                    command.SetParamValue("@CollectExtractedTextSize", extension.CollectExtractedTextSize ? 1 : 0);
                    command.ExecuteNonQuery();
                    no++;
                    // An extension differing only in case from an earlier one makes Add throw,
                    // after its row has already been inserted in this transaction.
                    newDict.Add(extension.Extension.ToLower(), extension);
                }
            }
            ApplyParseTypeExtensions(connection, transaction, existsDict, newDict);
            if (IconExtensionRegistered())
            {
                // The registration receives the lower-cased extension names taken from the
                // dictionary keys.
                var extList = newDict.Select(e => e.Key).ToList();
                // Registration failures are logged and not rethrown, so they do not abort the
                // save; the database writes above have already run in the transaction.
                try
                {
                    TaldaLin.FileClassRegistration.Register(extList);
                }
                catch (Exception ex)
                {
                    AgentGlobal.Log.PublishError(ex, true, "main");
                }
            }
        }

        /// <summary>
        /// Entry point for saving. It inserts when the table is empty and updates otherwise, then
        /// rewrites the extension list in both cases. It reads ServerApi.Settings throughout, so
        /// the server settings must be populated before the call.
        /// </summary>
        public static void SaveUserSettings(SqlCePooledConnection connection, SqlCePooledTransaction transaction, ConfigFile configFile)
        {
            if (!UserSettingsExists(connection, transaction))
            {
                InsertUserSettings(connection, transaction, configFile);
            }
            else
            {
                UpdateUserSettings(connection, transaction, configFile);
            }
            UpdateExtensions(connection, transaction);
        }

        /// <summary>
        /// Replaces ServerApi.Settings.Extensions with the stored rows; only Extension and
        /// ParseType are read back.
        /// </summary>
        private static void LoadExtensions(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            ServerApi.Settings.Extensions.Clear();
            using (var command = new SqlCePooledCommand("select Extension,ParseType from Extensions", connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var extensionSettings = new AgentFileExtension();
                        extensionSettings.Extension = (string) reader["Extension"];
                        extensionSettings.ParseType = (EFileParseType?)(int?) SQLLiteHelper.GetFieldNullableValue(reader["ParseType"]);
                        ServerApi.Settings.Extensions.Add(extensionSettings);
                    }
                }
            }

            // An empty stored extension list is treated as unusable offline state, so the load
            // fails instead of continuing with no extensions.
            if (ServerApi.Settings.Extensions.Count == 0)
            {
                throw new Exception("Can't login offline. Extensions are empty");
            }
        }

        /// <summary>
        /// Restores settings for an offline start. It throws when no row exists, when the stored
        /// agent key differs from the config file's (compared ignoring case), or when the device
        /// name differs (compared exactly). On success, ServerApi.Settings is a new AgentSettings
        /// filled from the row, ServerApi.DeviceId is set, and the extension list is reloaded.
        /// </summary>
        public static void LoadUserSettings(SqlCePooledConnection connection, SqlCePooledTransaction transaction, ConfigFile configFile)
        {
            using (var command = new SqlCePooledCommand(
                "select AgentKey,DeviceName,MacAddress,        TenantId,TenantName,SubscriptionType,EncryptPassword,        DeviceId,AgentIconOn,DiscoveryEnabled,StatisticEnabled,EncryptionDisabled,        RemovableWatchLocked,DriverAltitude,        IconShellExtensionEnabled,MenuShellExtensionEnabled,BrowserExtensionEnabled,        StoreFileRequestSize,ContentSearchBatchSize,DeviceSettings,UpdateLastAccessed,HandDecryptMaxCount   from UserSettings",
                connection, transaction))
            {
                using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!reader.Read())
                    {
                        throw new Exception("Can't login offline. Maybe Agent never logged online on this device");
                    }
                    var agentKey = (string) SQLLiteHelper.GetFieldNullableValue(reader["AgentKey"]);
                    var deviceName = (string) SQLLiteHelper.GetFieldNullableValue(reader["DeviceName"]);
                    var macAddress = (string) SQLLiteHelper.GetFieldNullableValue(reader["MacAddress"]);
                    // Example: a stored key "ABC-1" and a config key "abc-1" pass here, but device
                    // names "PC1" and "pc1" fail the check below.
                    if (String.Compare(agentKey, configFile.AgentKey, true) != 0)
                    {
                        throw new Exception(String.Format("Invalid agent key ({0}<>{1})", agentKey, configFile.AgentKey));
                    }
                    if (deviceName != configFile.DeviceName)
                    {
                        throw new Exception(String.Format("Invalid device name ({0}<>{1})", deviceName, configFile.DeviceName));
                    }

                    // ServerApi.Settings is replaced before the remaining reads. If a later cast,
                    // the unprotect or LoadExtensions throws, the previous settings object is
                    // already gone.
                    ServerApi.Settings = new AgentSettings();
                    var tenantSettings = ServerApi.Settings.Tenant;
                    tenantSettings.Id = (int) reader["TenantId"];
                    tenantSettings.Name = (string) reader["TenantName"];
                    tenantSettings.SubscriptionType = (ESubscriptionType) (int) reader["SubscriptionType"];
                    tenantSettings.RemovableWatchLocked = (bool) reader["RemovableWatchLocked"];
                    tenantSettings.DriverAltitude = (int) reader["DriverAltitude"];
                    var encryptPasswordEncriptedBytes = (byte[]) reader["EncryptPassword"];
                    // Unprotect throws CryptographicException when run under a different Windows
                    // user from the one that saved the row.
                    var encryptPasswordDecryptedBytes = ProtectedData.Unprotect(encryptPasswordEncriptedBytes, null, DataProtectionScope.CurrentUser);
                    tenantSettings.EncryptPassword = Encoding.UTF8.GetString(encryptPasswordDecryptedBytes);

                    var deviceSettings = ServerApi.Settings.Device;
                    deviceSettings.Id = (int) reader["DeviceId"];
                    deviceSettings.AgentIconOn = (bool) reader["AgentIconOn"];
                    deviceSettings.DiscoveryEnabled = (bool) reader["DiscoveryEnabled"];
                    deviceSettings.StatisticEnabled = (bool) reader["StatisticEnabled"];
                    deviceSettings.EncryptionDisabled = (bool) reader["EncryptionDisabled"];
                    deviceSettings.IconShellExtensionEnabled = (bool) reader["IconShellExtensionEnabled"];
                    deviceSettings.MenuShellExtensionEnabled = (bool) reader["MenuShellExtensionEnabled"];
                    deviceSettings.BrowserExtensionEnabled = (bool) reader["BrowserExtensionEnabled"];
                    deviceSettings.StoreFileRequestSize = (int) reader["StoreFileRequestSize"];
                    deviceSettings.ContentSearchBatchSize = (int) reader["ContentSearchBatchSize"];
                    deviceSettings.DeviceSettings = (string) SQLLiteHelper.GetFieldNullableValue(reader["DeviceSettings"]);
                    deviceSettings.UpdateLastAccessed = (bool) reader["UpdateLastAccessed"];
                    deviceSettings.HandDecryptMaxCount = (int?) SQLLiteHelper.GetFieldNullableValue(reader["HandDecryptMaxCount"]);
                    ServerApi.Settings.ParseDeviceSettings();
                    ServerApi.DeviceId = deviceSettings.Id;
                }
            }
            // Runs after the reader and command are disposed, still on the caller's connection and
            // transaction.
            LoadExtensions(connection, transaction);
        }
    }
}
