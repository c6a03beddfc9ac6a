using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using DalneVia.Common;
using Entities;
using Entities.Encryption;
using TaldaLin;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The agent's stored information about one file, for the shell's properties form: its
    /// DeviceFiles row and the queues it waits in, the classifiers that flag it (its content entries,
    /// and the simple filters of encryption rules that match its name, as the encryption queue
    /// counts them) with their rules, and its actual encryption state.
    /// </summary>
    public static class ShellPropertyHelper
    {
        public static AgentDataFileInfo GetFileInfo(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string fileName)
        {
            AgentDataFileInfo info = new AgentDataFileInfo { FileName = fileName };
            int fileId = ReadDeviceFile(connection, transaction, info);
            if (info.Found)
            {
                info.InUploadQueue = IsQueued(connection, transaction, "UploadQueue", fileId);
                info.InContentSearchQueue = IsQueued(connection, transaction, "ContentSearchQueue", fileId);
                info.InContentUploadQueue = IsQueued(connection, transaction, "ContentUploadQueue", fileId);
                info.InEncryptionQueue = IsQueued(connection, transaction, "EncryptionQueue", fileId);
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "select min(SessionId) from ContentCrashes where FileId=@FileId", connection, transaction))
                {
                    command.SetParamValue("@FileId", fileId);
                    object crashTime = command.ExecuteScalar();
                    if (!(crashTime is DBNull))
                        info.BlackListDate = new DateTime(Convert.ToInt64(crashTime));
                }
                FillContentEntries(connection, transaction, info, fileId);
            }

            info.EncryptionDisabled = ServerApi.Settings.Device.EncryptionDisabled;
            info.DecryptForDelay = AgentGlobal.EncryptionQueue.GetDecryptForTimeLeft(fileName).Ticks;
            try
            {
                info.RealIsEncrypted = AgentGlobal.EncryptionQueue.CheckIsFileEncryptedByFooter(fileName, 0);
            }
            catch (EEncrDyDiffCustomerException ex)
            {
                info.RealIsEncrypted = true;
                info.EncryptionErrorKey = AgentDataEncryptionErrorKey.EncryptedDiffCustomer;
                info.EncryptionErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                info.EncryptionErrorKey = AgentDataEncryptionErrorKey.CheckFailed;
                info.EncryptionErrorMessage = ex.Message;
            }
            return info;
        }

        private static int ReadDeviceFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentDataFileInfo info)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                @"select Id, IsText, AmazonId, LastModified, ParseResult, BrokenDescription
                  from DeviceFiles
                  where FileNameHash=@FileNameHash and FileName=@FileName and Deleted=0", connection, transaction))
            {
                command.SetParamValue("@FileNameHash", info.FileName.ToLower().GetHashCode());
                command.SetParamValue("@FileName", info.FileName);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        return 0;
                    info.Found = true;
                    info.IsText = (int)reader["IsText"] == 1;
                    info.AmazonId = (string)SQLLiteHelper.GetFieldNullableValue(reader["AmazonId"]);
                    info.LastModified = DateTime.SpecifyKind((DateTime)reader["LastModified"], DateTimeKind.Utc).ToLocalTime();
                    info.ParseResult = (AgentDataContentParseResult)(int)reader["ParseResult"];
                    info.BrokenDescription = (string)SQLLiteHelper.GetFieldNullableValue(reader["BrokenDescription"]);
                    return (int)(long)reader["Id"];
                }
            }
        }

        private static bool IsQueued(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string queueTable, int fileId)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                $"select count(*) from {queueTable} where FileId=@FileId", connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        private static void FillContentEntries(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentDataFileInfo info, int fileId)
        {
            Dictionary<int, AgentDataContentEntry> entries = new Dictionary<int, AgentDataContentEntry>();
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select FilterId, EntryCount, UniqueEntryCount from ContentEntries where FileId=@FileId", connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        entries[(int)reader["FilterId"]] = new AgentDataContentEntry { EntryCount = (int)reader["EntryCount"], UniqueEntryCount = (int)reader["UniqueEntryCount"] };
                }
            }

            List<AgentRule> rules = RulesHelper.LoadRules(connection, transaction, RuleLoadMode.OnlyHeader, "Deleted=0");
            foreach (AgentClassifier filter in ContentFilterHelperNew.LoadFilters(connection, transaction, ContentFilterLoadMode.WithOnFly, "Deleted=0"))
            {
                List<AgentRule> filterRules = rules.Where(r => r.ClassifierId == filter.Id).ToList();
                AgentDataContentEntry entry;
                if (!entries.TryGetValue(filter.Id, out entry))
                {
                    if (!filterRules.Any(r => r.IsEncrypted || r.OverrideOtherEncryptionRules)
                        || !CompoundCalculator.IsSimpleFilterAppropriateForFile(filter, info.FileName, (EFileParseResult)info.ParseResult))
                        continue;
                    entry = new AgentDataContentEntry();
                }
                entry.Caption = string.IsNullOrEmpty(filter.Caption) ? filter.Name : filter.Caption;
                entry.IsSensetive = filter.IsSensitive;
                entry.CountUniqueEntries = filter.CountUniqueEntries;
                entry.CostUSD = filter.CostUSD;
                entry.IsEncrypted = filterRules.Any(r => r.IsEncrypted);
                entry.DelayDays = entry.IsEncrypted ? filterRules.Where(r => r.IsEncrypted).Min(r => r.EncryptionSettings.DelayDays) : 0;
                entry.OverrideOther = filterRules.Any(r => r.OverrideOtherEncryptionRules);
                info.ContentEntries.Add(entry);
            }
        }
    }
}
