/*
 * Keeps a local SQLite copy of the statistic channels and protection rules in step with the
 * server, and feeds them to one shared ProtectionRuleCache that the public lookup members query.
 * In online mode GetStatisticChannels and GetStatisticRules fetch lists from ServerApi and write
 * them in one ReadCommitted transaction. New rows are inserted, changed or soft-deleted rows are
 * rewritten, and rows the server no longer sends get Deleted=1. In offline mode the same methods
 * read back only the rows with Deleted=0. Either way the resulting list replaces the cache's
 * Channels or Rules and the cache is told to Unprepare. Rule changes are also reported to
 * AgentGlobal.EncryptionChangeBuilder as old/new pairs, and soft-deleted rows stay until the
 * RemoveDeleted methods purge them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using AFAgentServiceCommon.Classes;
using DalneVia.Common;
using DalneVia.EaseFilter;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Every member is static and works either on the pooled SQLite connection or on the shared
    /// ruleCache, so the class is used without creating instances.
    /// </summary>
    public class ProtectionRuleHelper
    {
        /// <summary>
        /// Value key for a StatisticChannels row, made of the IsSubservice and ServerId pair that
        /// every channel query filters on. Because equality is by value, StoreStatisticChannels can
        /// compare keys built from server data with keys read from the database inside a HashSet.
        /// </summary>
        class StatisticChannelKey
        {
            public bool IsSubService { get; set; }
            public int ServerId { get; set; }

            /// <summary>
            /// Two keys are equal when both fields match. The callers here only ever compare
            /// StatisticChannelKey instances with each other.
            /// </summary>
            public override bool Equals(object obj)
            {
                StatisticChannelKey key = obj as StatisticChannelKey;
                return IsSubService == key.IsSubService && ServerId == key.ServerId;
            }

            /// <summary>
            /// XOR of the two field hashes, so equal keys always give equal hashes, as HashSet
            /// requires. Example: IsSubService false (hash 0) with ServerId 5 gives 0 ^ 5 = 5.
            /// </summary>
            public override int GetHashCode()
            {
                return IsSubService.GetHashCode() ^ ServerId.GetHashCode();
            }
        }
            
        /// <summary>
        /// The single cache behind every public lookup. GetStatisticChannels and GetStatisticRules
        /// are the only code here that assigns its Channels and Rules.
        /// </summary>
        private static ProtectionRuleCache ruleCache;

        /// <summary>
        /// The static constructor runs once before the class is first used, so lookups work against
        /// a freshly built cache even before any sync has run.
        /// </summary>
        static ProtectionRuleHelper()
        {
            ruleCache = new ProtectionRuleCache();
        }

        /// <summary>
        /// Loads the channel row for one IsSubservice/ServerId pair, or returns null with deleted
        /// false when no row exists. Soft-deleted rows are still returned, with deleted set to
        /// true, so the caller revives the row through UpdateChannel instead of inserting a second
        /// row with the same key.
        /// </summary>
        private static AgentStatisticChannel FindChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, bool isSubService, int serverId, out bool deleted)
        {
            AgentStatisticChannel channel = null;
            deleted = false;
            using (var selectCommand = new SqlCePooledCommand("select HumanName, ProcessType, ProcessName, SubServicePattern, IsSharedService, DecryptPattern, DataUploadPermission, Deleted " +
                "from StatisticChannels where IsSubservice=@IsSubservice and ServerId=@ServerId", connection, transaction))
            {
                // Booleans are stored as the integers 1 and 0, the same encoding that
                // InsertChannel, UpdateChannel and MarkChannelDeleted use.
                selectCommand.SetParamValue("@IsSubservice", isSubService ? 1 : 0);
                selectCommand.SetParamValue("@ServerId", serverId);
                // SingleRow is enough because at most one row is expected per key pair; only the
                // first row is read.
                using (SQLiteDataReader reader = selectCommand.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                    if (reader.Read())
                    {
                        channel = new AgentStatisticChannel { IsSubService = isSubService, ServerId = serverId };
                        channel.HumanName = (string)reader["HumanName"];
                        channel.ProcessType = (int?)SQLLiteHelper.GetFieldNullableValue(reader["ProcessType"]);
                        channel.ProcessName = (string)SQLLiteHelper.GetFieldNullableValue(reader["ProcessName"]);
                        // IsSubService is overwritten from the SubServicePattern text.
                        // InsertChannel and UpdateChannel write that column as "1" or "0" from
                        // IsSubService, so for rows they wrote both sources agree.
                        channel.IsSubService = (string)SQLLiteHelper.GetFieldNullableValue(reader["SubServicePattern"]) == "1";
                        channel.DecryptPattern = (EAppDecryptPattern)reader["DecryptPattern"];
                        channel.DataUploadPermission = (ApplicationDataUploadPermission)reader["DataUploadPermission"];
                        channel.IsSharedService = (bool)reader["IsSharedService"];
                        // Handed back separately rather than dropped, because
                        // StoreStatisticChannels must rewrite a soft-deleted row even when all its
                        // fields are unchanged.
                        deleted = (bool)reader["Deleted"];
                    }
            }
            return channel;
        }

        /// <summary>
        /// Adds a new live row, with Deleted written as the literal 0. It is only called after
        /// FindChannel found no row for the key, so the pair is not already in the table.
        /// </summary>
        private static void InsertChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentStatisticChannel channel)
        {
            using (var insertCommand = new SqlCePooledCommand("insert into StatisticChannels(IsSubservice, ServerId, HumanName, ProcessType, " +
                    "ProcessName, SubServicePattern, IsSharedService, DecryptPattern, DataUploadPermission, Deleted) values (@IsSubservice, @ServerId, @HumanName, @ProcessType, " +
                    "@ProcessName, @SubServicePattern, @IsSharedService, @DecryptPattern, @DataUploadPermission, 0)", connection, transaction))
            {
                insertCommand.SetParamValue("@IsSubservice", channel.IsSubService ? 1 : 0);
                insertCommand.SetParamValue("@ServerId", channel.ServerId);
                insertCommand.SetParamValue("@HumanName", channel.HumanName);
                // Null ProcessType and ProcessName values go through GetParamNullableValue before
                // binding, the counterpart of GetFieldNullableValue used when reading.
                insertCommand.SetParamValue("@ProcessType", SQLLiteHelper.GetParamNullableValue(channel.ProcessType));
                insertCommand.SetParamValue("@ProcessName", SQLLiteHelper.GetParamNullableValue(channel.ProcessName));
                insertCommand.SetParamValue("@SubServicePattern", channel.IsSubService ? "1" : "0");
                insertCommand.SetParamValue("@DecryptPattern", (int)channel.DecryptPattern);
                insertCommand.SetParamValue("@DataUploadPermission", (int)channel.DataUploadPermission);
                insertCommand.SetParamValue("@IsSharedService", channel.IsSharedService ? 1 : 0);
                insertCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overwrites every stored field of the row that has this key pair and always resets
        /// Deleted to 0. This is how a channel the server sends again comes back from soft
        /// deletion.
        /// </summary>
        private static void UpdateChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentStatisticChannel channel)
        {
            using (var updateCommand = new SqlCePooledCommand("update StatisticChannels " +
                "set " +
                "  HumanName=@HumanName, " +
                "  ProcessType=@ProcessType, " +
                "  ProcessName=@ProcessName, " +
                "  SubServicePattern=@SubServicePattern, " +
                "  IsSharedService=@IsSharedService, " +
                "  DecryptPattern=@DecryptPattern, " +
                "  DataUploadPermission=@DataUploadPermission, " +
                "  Deleted = 0 " +
                "where IsSubservice=@IsSubservice and ServerId=@ServerId", connection, transaction))
            {
                updateCommand.SetParamValue("@IsSubservice", channel.IsSubService ? 1 : 0);
                updateCommand.SetParamValue("@ServerId", channel.ServerId);
                updateCommand.SetParamValue("@HumanName", channel.HumanName);
                updateCommand.SetParamValue("@ProcessType", SQLLiteHelper.GetParamNullableValue(channel.ProcessType));
                updateCommand.SetParamValue("@ProcessName", SQLLiteHelper.GetParamNullableValue(channel.ProcessName));
                updateCommand.SetParamValue("@SubServicePattern", channel.IsSubService ? "1" : "0");
                updateCommand.SetParamValue("@DecryptPattern", (int)channel.DecryptPattern);
                updateCommand.SetParamValue("@DataUploadPermission", (int)channel.DataUploadPermission);
                updateCommand.SetParamValue("@IsSharedService", channel.IsSharedService ? 1 : 0);
                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keys of all live rows (Deleted=0). Soft-deleted rows are left out, so the second pass of
        /// StoreStatisticChannels never marks them a second time.
        /// </summary>
        private static List<StatisticChannelKey> GetExistChannels(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            List<StatisticChannelKey> result = new List<StatisticChannelKey>();
            using (var getCommand = new SqlCePooledCommand("select IsSubservice, ServerId from StatisticChannels where Deleted=0", connection, transaction))
            using (SQLiteDataReader reader = getCommand.ExecuteReader())
                while (reader.Read())
                {
                    StatisticChannelKey key = new StatisticChannelKey();
                    key.IsSubService = (bool)reader["IsSubservice"];
                    key.ServerId = (int)reader["ServerId"];
                    result.Add(key);
                }
            return result;
        }

        /// <summary>
        /// Soft delete: sets Deleted=1 but keeps the row, so a later FindChannel can still find and
        /// revive it. The row is only removed by RemoveDeletedStatisticChannels.
        /// </summary>
        private static void MarkChannelDeleted(SqlCePooledConnection connection, SqlCePooledTransaction transaction, StatisticChannelKey id)
        {
            using (var markCommand = new SqlCePooledCommand("update StatisticChannels set Deleted=1 where IsSubservice=@IsSubservice and ServerId=@ServerId", connection, transaction))
            {
                markCommand.SetParamValue("@IsSubservice", id.IsSubService ? 1 : 0);
                markCommand.SetParamValue("@ServerId", id.ServerId);
                markCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reconciles the StatisticChannels table with the complete list from the server, all on
        /// the caller's transaction, so the caller decides when the whole set of changes is
        /// committed.
        /// </summary>
        private static void StoreStatisticChannels(SqlCePooledConnection connection, SqlCePooledTransaction transaction, List<AgentStatisticChannel> channels)
        {
            // Keys of every incoming channel. Duplicate channels in the list collapse to one
            // entry.
            HashSet<StatisticChannelKey> unaccountedChannels = new HashSet<StatisticChannelKey>(channels.Select(
                (c) => new StatisticChannelKey { IsSubService = c.IsSubService, ServerId = c.ServerId }));
            // The first pass inserts or updates. The second pass below runs after it, so rows just
            // inserted or revived are live, and because they are in the incoming set they stay
            // untouched. Example: the server sends (false,5) while the live rows are (false,5) and
            // (true,7), so only (true,7) gets Deleted=1.
            foreach (AgentStatisticChannel channel in channels)
            {
                bool deleted;
                AgentStatisticChannel dbChannel = FindChannel(connection, transaction, channel.IsSubService, channel.ServerId, out deleted);
                if (dbChannel != null)
                {
                    // A write happens only when some compared field differs or the row is
                    // soft-deleted, so an unchanged live channel costs a single select.
                    if (dbChannel.HumanName != channel.HumanName || dbChannel.ProcessType != channel.ProcessType || dbChannel.ProcessName != channel.ProcessName ||
                            dbChannel.IsSubService != channel.IsSubService || dbChannel.DecryptPattern != channel.DecryptPattern ||
                            dbChannel.DataUploadPermission != channel.DataUploadPermission || dbChannel.IsSharedService != channel.IsSharedService || deleted)
                        UpdateChannel(connection, transaction, channel);
                }
                else
                    InsertChannel(connection, transaction, channel);
            }
            // Found deleted channels
            foreach (StatisticChannelKey channelKey in GetExistChannels(connection, transaction))
                if (!unaccountedChannels.Contains(channelKey))
                    MarkChannelDeleted(connection, transaction, channelKey);
        }

        /// <summary>
        /// Refreshes the channel list. Online, the list comes from ServerApi and is persisted;
        /// offline, it is read from the local table only. Without a pooled connection the method
        /// returns before touching the cache or logging the Ok line, so the cache keeps its
        /// previous Channels.
        /// </summary>
        public static void GetStatisticChannels()
        {
            // A fresh object that serves only to pair this iteration's start and Ok log lines.
            object id = new object();
            AgentGlobal.Log.AddIterationOperLine(id, false, "Get statistic channels ....", "rule");
            List<AgentStatisticChannel> channels;
            if (!AgentGlobal.OfflineMode)
            {
                // The server list is fetched before a connection is taken. If no connection is
                // available, the fetched list is discarded.
                channels = ServerApi.GetStatisticChannels();
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                if (connection == null)
                    return;
                using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    // Inserts, updates and soft deletes of this sync are committed together by the
                    // Commit that follows.
                    StoreStatisticChannels(connection, t, channels);
                    t.Commit();
                }
            }
            else
            {
                // The empty list is filled in place by FillChannelsFromDatabase.
                channels = new List<AgentStatisticChannel>();
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                if (connection == null)
                    return;
                using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    FillChannelsFromDatabase(connection, t, channels);
                    t.Commit();
                }
            }
            // The same list that was stored or read is handed to the cache, and Unprepare is then
            // called on every successful refresh, in either mode.
            ruleCache.Channels = channels;
            ruleCache.Unprepare();
            AgentGlobal.Log.AddIterationOperLine(id, true, "Get statistic channels Ok", "rule");
        }

        /// <summary>
        /// Offline read of the live channels. Only the selected columns are set, so DecryptPattern,
        /// DataUploadPermission and IsSharedService keep the values a new AgentStatisticChannel
        /// starts with.
        /// </summary>
        private static void FillChannelsFromDatabase(SqlCePooledConnection connection, SqlCePooledTransaction transaction, List<AgentStatisticChannel> channels)
        {
            using (var selectCommand = new SqlCePooledCommand("select IsSubservice,ServerId,HumanName,ProcessType,ProcessName,SubservicePattern " +
                "  from StatisticChannels " +
                "  where Deleted=0", connection, transaction))
            using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                while (reader.Read())
                {
                    AgentStatisticChannel channel = new AgentStatisticChannel();
                    channel.IsSubService = (bool)reader["IsSubservice"];
                    channel.ServerId = (int)reader["ServerId"];
                    channel.HumanName = (string)reader["HumanName"];
                    channel.ProcessType = (int?)SQLLiteHelper.GetFieldNullableValue(reader["ProcessType"]);
                    channel.ProcessName = (string)SQLLiteHelper.GetFieldNullableValue(reader["ProcessName"]);
                    // As in FindChannel, IsSubService is first read from IsSubservice and then
                    // overwritten from the SubservicePattern text.
                    channel.IsSubService = (string)SQLLiteHelper.GetFieldNullableValue(reader["SubservicePattern"]) == "1";
                    channels.Add(channel);
                }
        }

        /// <summary>
        /// Hard-deletes every row whose Deleted flag is 1.
        /// </summary>
        private static void DoRemoveDeletedStatisticChannels(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand removeCommand = new SqlCePooledCommand("delete from StatisticChannels where Deleted=1", connection, transaction))
                removeCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Purges soft-deleted channels in a transaction of its own. It returns quietly when no
        /// connection is available. On any failure it rolls back and rethrows, so a partial delete
        /// is never committed.
        /// </summary>
        public static void RemoveDeletedStatisticChannels()
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            if (connection == null)
                return;
            using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    DoRemoveDeletedStatisticChannels(connection, t);
                    t.Commit();
                }
                catch
                {
                    t.Rollback();
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Rebuilds rule.Triggers from the RuleTriggers rows of the local rule row id, not the
        /// FilterId. Each trigger's Id takes the ServerId column. The local row Id is kept only as
        /// the dictionary key, which is later used to find the trigger's process names.
        /// </summary>
        private static void FillRuleTriggers(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentRule rule, int ruleId)
        {
            rule.Triggers.Clear();
            Dictionary<int, AgentRuleTrigger> triggerDict = new Dictionary<int, AgentRuleTrigger>();

            using (var selectCommand = new SqlCePooledCommand("select Id, ServerId, TriggerType, UploadFileProcessesSelection, Prevent, Active from RuleTriggers where " +
                "RuleId=@RuleId", connection, transaction))
            {
                selectCommand.SetParamValue("@RuleId", ruleId);
                using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                    while (reader.Read())
                    {
                        AgentRuleTrigger trigger = new AgentRuleTrigger();
                        // SQLite returns integer primary keys as long, hence the double cast.
                        int id = (int)(long)reader["Id"];
                        trigger.Id = (int)reader["ServerId"];
                        trigger.Trigger = (EUserActionType)reader["TriggerType"];
                        // A NULL column gives a null selection. Such a selection is not equal to
                        // All, so the process query below also runs for it.
                        trigger.UploadFileProcessesSelection = (EIncludeType?)(int?)SQLLiteHelper.GetFieldNullableValue(reader["UploadFileProcessesSelection"]);
                        // The stored Prevent flag turns back into a Prevent entry in Actions,
                        // mirroring InsertRuleTrigger, which writes trigger.Prevent as 1 or 0.
                        if ((bool)reader["Prevent"])
                            trigger.Actions.Add(ERuleTriggerAction.Prevent);
                        trigger.Active = (bool)reader["Active"];
                        triggerDict.Add(id, trigger);
                    }
            }

            // Upload trigger processes selection
            using (var selectCommand = new SqlCePooledCommand("select ProcessName from RuleTriggerUploadFileProcesses where TriggerId=@TriggerId", connection, transaction))
                foreach (KeyValuePair<int, AgentRuleTrigger> pair in triggerDict.Where((t) => t.Value.UploadFileProcessesSelection != EIncludeType.All))
                {
                    // One command serves every trigger whose selection is not All, and only
                    // @TriggerId changes between executions. These queries run after the first
                    // reader has been disposed.
                    selectCommand.SetParamValue("@TriggerId", pair.Key);
                    using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                        while (reader.Read())
                            pair.Value.UploadFileProcesses.Add((string)reader["ProcessName"]);
                }

            // The triggers are appended only after their process lists are filled, and the earlier
            // Clear keeps a reused rule from collecting duplicate triggers.
            rule.Triggers.AddRange(triggerDict.Select((t) => t.Value));
        }

        /// <summary>
        /// Replaces the rule's decrypt process list. EncryptionSettings must already exist, and the
        /// callers ensure this by calling the method only when rule.IsEncrypted is true.
        /// </summary>
        private static void FillRuleDecryptProcesses(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentRule rule, int ruleId)
        {
            rule.EncryptionSettings.DecryptProcesses.Clear();
            using (var selectCommand = new SqlCePooledCommand("select ProcessName from RuleDecryptProcesses where RuleId=@RuleId", connection, transaction))
            {
                selectCommand.SetParamValue("@RuleId", ruleId);
                using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                    while (reader.Read())
                        rule.EncryptionSettings.DecryptProcesses.Add((string)reader["ProcessName"]);
            }
        }

        /// <summary>
        /// Loads the Rules row for one FilterId, together with its triggers and, for encrypted
        /// rules, its decrypt processes. With no row it returns null, deleted false and ruleId -1.
        /// Soft-deleted rows are returned with deleted set. ruleId is the local Rules.Id that the
        /// child tables reference.
        /// </summary>
        private static AgentRule FindRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId, out bool deleted, out int ruleId)
        {
            AgentRule rule = null;
            deleted = false;
            ruleId = -1;
            using (var selectCommand = new SqlCePooledCommand("select Id, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules, Deleted from Rules " +
                "where FilterId=@FilterId", connection, transaction))
            {
                selectCommand.SetParamValue("@FilterId", filterId);
                using (SQLiteDataReader reader = selectCommand.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                    if (reader.Read())
                    {
                        rule = new AgentRule { ClassifierId = filterId };
                        ruleId = (int)(long)reader["Id"];
                        rule.Name = (string)reader["Name"];
                        rule.OverrideOtherEncryptionRules = (bool)reader["OverrideOtherEncryptionRules"];
                        // EncryptionSettings stays null when encryption is disabled.
                        // CompareRuleEncryptionSettings treats two null settings as equal, so a
                        // rule that stays unencrypted is not rewritten for that reason.
                        if ((bool)reader["EncryptionIsEnabled"])
                        {
                            rule.EncryptionSettings = new AgentRuleEncryptionSettings();
                            // EncryptionDelayDays is only read for encrypted rules. For the others
                            // SetParamsToRuleCommand stores 0, and that value is ignored here.
                            rule.EncryptionSettings.DelayDays = (int)reader["EncryptionDelayDays"];
                        }

                        deleted = (bool)reader["Deleted"];
                    }
            }
            // Child rows are loaded only after the Rules reader has been disposed.
            if (rule != null)
            {
                FillRuleTriggers(connection, transaction, rule, ruleId);
                if (rule.IsEncrypted)
                    FillRuleDecryptProcesses(connection, transaction, rule, ruleId);
            }
            return rule;
        }

        /// <summary>
        /// Returns true when both lists hold the same triggers, regardless of their order. Sorted
        /// copies are compared, so the callers' lists keep their order. OrderBy is stable, so
        /// triggers with equal Trigger values keep their relative order and must appear in the same
        /// sequence in both lists to match.
        /// </summary>
        private static bool CompareRuleTriggers(List<AgentRuleTrigger> triggers1, List<AgentRuleTrigger> triggers2)
        {
            triggers1 = triggers1.OrderBy((r) => r.Trigger).ToList();
            triggers2 = triggers2.OrderBy((r) => r.Trigger).ToList();

            // Lists of different lengths never match. Example: two stored triggers against three
            // from the server makes StoreStatisticRules rewrite the rule.
            if (triggers1.Count != triggers2.Count)
                return false;
            // After sorting, the triggers are paired by position. Example: types B, A and A, B
            // both become A, B, and each pair must then agree on selection, Prevent, process
            // names, Id and Active.
            for (int i = 0; i < triggers1.Count; i++)
                if (triggers1[i].Trigger != triggers2[i].Trigger || triggers1[i].UploadFileProcessesSelection != triggers2[i].UploadFileProcessesSelection ||
                        triggers1[i].Prevent != triggers2[i].Prevent || !SystemUtils.IsListEquals(triggers1[i].UploadFileProcesses, triggers2[i].UploadFileProcesses) ||
                        triggers1[i].Id != triggers2[i].Id || triggers1[i].Active != triggers2[i].Active)
                    return false;
            return true;
        }

        /// <summary>
        /// Two null settings (both rules unencrypted) count as equal, and a single null counts as a
        /// difference. Otherwise the delay days and the decrypt process lists are compared.
        /// </summary>
        private static bool CompareRuleEncryptionSettings(AgentRuleEncryptionSettings settings1, AgentRuleEncryptionSettings settings2)
        {
            if (settings1 == null && settings2 == null)
                return true;
            if (settings1 == null || settings2 == null)
                return false;
            return settings1.DelayDays == settings2.DelayDays && SystemUtils.IsListEquals(settings1.DecryptProcesses, settings2.DecryptProcesses);
        }

        /// <summary>
        /// Writes one RuleTriggers row for the local rule id. Unless its selection is All (a null
        /// selection also counts as not All), it then writes one RuleTriggerUploadFileProcesses row
        /// per process name.
        /// </summary>
        private static void InsertRuleTrigger(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
                int ruleId, AgentRuleTrigger trigger)
        {
            using (var insertCommand = new SqlCePooledCommand("insert into RuleTriggers(RuleId, ServerId, TriggerType, UploadFileProcessesSelection, Prevent, Active) " +
                    "values (@RuleId, @ServerId, @TriggerType, @UploadFileProcessesSelection, @Prevent, @Active)", connection, transaction))
            {
                insertCommand.SetParamValue("@RuleId", ruleId);
                insertCommand.SetParamValue("@ServerId", trigger.Id);
                insertCommand.SetParamValue("@TriggerType", (int)trigger.Trigger);
                // The nullable selection is cast to int? so a null value is stored as NULL and
                // read back as null by FillRuleTriggers.
                insertCommand.SetParamValue("@UploadFileProcessesSelection", SQLLiteHelper.GetParamNullableValue((int?)trigger.UploadFileProcessesSelection));
                insertCommand.SetParamValue("@Prevent", trigger.Prevent ? 1 : 0);
                insertCommand.SetParamValue("@Active", trigger.Active ? 1 : 0);
                insertCommand.ExecuteNonQuery();
            }
            if (trigger.UploadFileProcessesSelection != EIncludeType.All)
            {
                // Read right after the trigger insert and before any process row is written, so
                // TriggerId links the names to this trigger. FillRuleTriggers later looks them up
                // by the same local id.
                int triggerId = SQLLiteHelper.GetLastInsertedId(connection, transaction);
                using (var insertCommand = new SqlCePooledCommand("insert into RuleTriggerUploadFileProcesses(TriggerId, ProcessName) values (@TriggerId, @ProcessName)", 
                        connection, transaction))
                {
                    // An empty process list writes no rows. The command is reused, and only its
                    // parameter values change on each pass.
                    foreach (string processName in trigger.UploadFileProcesses)
                    {
                        insertCommand.SetParamValue("@TriggerId", triggerId);
                        insertCommand.SetParamValue("@ProcessName", processName);
                        insertCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Writes one decrypt process name for the local rule id. It is called once per name by
        /// InsertRule and UpdateRule.
        /// </summary>
        private static void InsertRuleDecryptProcess(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int ruleId, string processName)
        {
            using (var insertCommand = new SqlCePooledCommand("insert into RuleDecryptProcesses(RuleId, ProcessName) " +
                    "values (@RuleId, @ProcessName)", connection, transaction))
            {
                insertCommand.SetParamValue("@RuleId", ruleId);
                insertCommand.SetParamValue("@ProcessName", processName);
                insertCommand.ExecuteNonQuery();
            }
        }

        private static void SetParamsToRuleCommand(SqlCePooledCommand command, AgentRule rule)
        {
            command.SetParamValue("@FilterId", rule.ClassifierId);
            command.SetParamValue("@Name", rule.Name);
            command.SetParamValue("@OverrideOtherEncryptionRules", rule.OverrideOtherEncryptionRules ? 1 : 0);
            command.SetParamValue("@EncryptionIsEnabled", rule.IsEncrypted ? 1 : 0);
            command.SetParamValue("@EncryptionDelayDays", rule.IsEncrypted ? rule.EncryptionSettings.DelayDays : 0);
        }

        /// <summary>
        /// Inserts a live Rules row, then writes its triggers and, for encrypted rules, its decrypt
        /// processes under the new local id.
        /// </summary>
        private static void InsertRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
                AgentRule rule)
        {
            int ruleId;
            using (var insertCommand = new SqlCePooledCommand("insert into Rules(FilterId, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules, Deleted) " +
                "values (@FilterId, @Name, @EncryptionIsEnabled, @EncryptionDelayDays, @OverrideOtherEncryptionRules, 0)", connection, transaction))
            {
                SetParamsToRuleCommand(insertCommand, rule);
                insertCommand.ExecuteNonQuery();
            }
            // Read right after the Rules insert and before any trigger row is written, so the
            // child rows point at this rule.
            ruleId = SQLLiteHelper.GetLastInsertedId(connection, transaction);
            foreach (AgentRuleTrigger trigger in rule.Triggers)
                InsertRuleTrigger(connection, transaction, ruleId, trigger);
            if (rule.IsEncrypted)
                foreach (string decryptProcess in rule.EncryptionSettings.DecryptProcesses)
                    InsertRuleDecryptProcess(connection, transaction, ruleId, decryptProcess);
        }

        /// <summary>
        /// Rewrites the rule row selected by FilterId and resets Deleted to 0. It then replaces the
        /// children: all RuleTriggers and RuleDecryptProcesses rows of ruleId are deleted and the
        /// current lists are inserted again, so no per-trigger diff is needed. ruleId must be the
        /// value FindRule returned for the same FilterId.
        /// </summary>
        private static void UpdateRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
                AgentRule rule, int ruleId)
        {
            using (var updateCommand = new SqlCePooledCommand("update Rules " +
                "set " +
                "  Name=@Name, " +
                "  EncryptionIsEnabled=@EncryptionIsEnabled, " +
                "  EncryptionDelayDays=@EncryptionDelayDays, " +
                "  OverrideOtherEncryptionRules=@OverrideOtherEncryptionRules, " +
                "  Deleted = 0 " +
                "where FilterId=@FilterId", connection, transaction))
            {
                SetParamsToRuleCommand(updateCommand, rule);
                updateCommand.ExecuteNonQuery();
            }
            using (var deleteCommand = new SqlCePooledCommand("delete from RuleTriggers where RuleId=@RuleId", connection, transaction))
            {
                deleteCommand.SetParamValue("@RuleId", ruleId);
                deleteCommand.ExecuteNonQuery();
            }
            using (var deleteCommand = new SqlCePooledCommand("delete from RuleDecryptProcesses where RuleId=@RuleId", connection, transaction))
            {
                deleteCommand.SetParamValue("@RuleId", ruleId);
                deleteCommand.ExecuteNonQuery();
            }
            // The reinsert runs after both deletes, so the new trigger and process rows are not
            // removed again.
            foreach (AgentRuleTrigger trigger in rule.Triggers)
                InsertRuleTrigger(connection, transaction, ruleId, trigger);
            if (rule.IsEncrypted)
                foreach (string decryptProcess in rule.EncryptionSettings.DecryptProcesses)
                    InsertRuleDecryptProcess(connection, transaction, ruleId, decryptProcess);
        }

        /// <summary>
        /// FilterIds of all live rules. Soft-deleted rules are left out.
        /// </summary>
        private static List<int> GetExistRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            List<int> result = new List<int>();
            using (var getCommand = new SqlCePooledCommand("select FilterId from Rules where Deleted=0", connection, transaction))
            using (SQLiteDataReader reader = getCommand.ExecuteReader())
                while (reader.Read())
                    result.Add((int)reader["FilterId"]);
            return result;
        }

        /// <summary>
        /// Soft delete by FilterId. The row and its child rows stay in place, so FindRule can still
        /// load and revive the rule.
        /// </summary>
        private static void MarkRuleDeleted(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId)
        {
            using (var markCommand = new SqlCePooledCommand("update Rules set Deleted=1 where FilterId=@FilterId", connection, transaction))
            {
                markCommand.SetParamValue("@FilterId", filterId);
                markCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when a live ContentFilters row has this Id. Only the presence of a first
        /// row is checked.
        /// </summary>
        private static bool ContentFilterExists(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId)
        {
            using (var selectCommand = new SqlCePooledCommand("select Id from ContentFilters where Id=@Id and Deleted=0", connection, transaction))
            {
                selectCommand.SetParamValue("@Id", filterId);
                using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                    return reader.Read();
            }
        }

        /// <summary>
        /// Reconciles Rules with the server list in the same two passes StoreStatisticChannels
        /// uses, keyed by ClassifierId (stored as FilterId). It also reports every incoming and
        /// every removed rule to EncryptionChangeBuilder.
        /// </summary>
        private static void StoreStatisticRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
                List<AgentRule> rules)
        {
            HashSet<int> unaccountedRules = new HashSet<int>();
            foreach (AgentRule rule in rules)
            {
                // The id is recorded before the lookup. A ClassifierId that appears twice in the
                // list finds the row written for its first occurrence.
                unaccountedRules.Add(rule.ClassifierId);
                bool deleted;
                int ruleId;
                AgentRule dbRule = FindRule(connection, transaction, rule.ClassifierId, out deleted, out ruleId);
                if (dbRule != null)
                {
                    // Name, override flag, triggers and encryption settings are compared. A
                    // soft-deleted row is rewritten even when everything matches, and that rewrite
                    // revives it.
                    if (dbRule.Name != rule.Name || dbRule.OverrideOtherEncryptionRules != rule.OverrideOtherEncryptionRules ||
                            !CompareRuleTriggers(dbRule.Triggers, rule.Triggers) ||
                            !CompareRuleEncryptionSettings(dbRule.EncryptionSettings, rule.EncryptionSettings) || deleted)
                        UpdateRule(connection, transaction, rule, ruleId);
                }
                else
                    InsertRule(connection, transaction, rule);
                // Called for every incoming rule, changed or not. dbRule is null for a rule that
                // was just inserted; otherwise it holds the stored state as read before any
                // update.
                AgentGlobal.EncryptionChangeBuilder.AddRule(dbRule, rule);
            }
            // Found deleted rules
            foreach (int ruleFilterId in GetExistRules(connection, transaction))
                if (!unaccountedRules.Contains(ruleFilterId))
                {
                    bool deleted;
                    int ruleId;
                    // The rule is loaded before it is marked, so the builder receives its full
                    // stored state paired with null as the new state.
                    AgentRule dbRule = FindRule(connection, transaction, ruleFilterId, out deleted, out ruleId);
                    AgentGlobal.EncryptionChangeBuilder.AddRule(dbRule, null);
                    MarkRuleDeleted(connection, transaction, ruleFilterId);
                }
        }

        /// <summary>
        /// Drops, in place, every rule whose ClassifierId has no live ContentFilters row, and logs
        /// each one. i only advances when a rule is kept, because RemoveAt shifts the next rule
        /// into slot i. Example: [A ok, B missing, C ok] gives i 0→1, then B is removed, C moves to
        /// 1 and is kept, and the result is [A, C].
        /// </summary>
        private static void RemoveRulesWithNonExistFilters(SqlCePooledConnection connection, SqlCePooledTransaction transaction, List<AgentRule> rules)
        {
            for (int i = 0; i < rules.Count; )
                if (!ContentFilterExists(connection, transaction, rules[i].ClassifierId))
                {
                    AgentGlobal.Log.AddLine(string.Format("Rule {0} depends on nonexisting filter with Id {1}", rules[i].Name, rules[i].ClassifierId), "main");
                    rules.RemoveAt(i);
                }
                else
                    i++;
        }

        /// <summary>
        /// Refreshes the rule list the same way GetStatisticChannels refreshes channels: online
        /// from ServerApi with persistence, offline from the local tables. It returns without
        /// touching the cache when no pooled connection is available.
        /// </summary>
        public static void GetStatisticRules()
        {
            object id = new object();
            AgentGlobal.Log.AddIterationOperLine(id, false, "Get statistic rules ....", "rule");
            List<AgentRule> rules;
            if (!AgentGlobal.OfflineMode)
            {
                rules = ServerApi.GetRules();
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                if (connection == null)
                    return;
                using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    // The filtering runs first, so a dropped rule is neither stored nor in the
                    // incoming set, and any live row for it is marked deleted. The filtered list
                    // is also the one the cache receives.
                    RemoveRulesWithNonExistFilters(connection, t, rules);
                    StoreStatisticRules(connection, t, rules);
                    t.Commit();
                }
            }
            else
            {
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                if (connection == null)
                    return;
                using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    // Offline mode never contacts the server and reads only live rules.
                    rules = FillRulesFromDatabase(connection, t);
                    t.Commit();
                }
            }
            // As with channels, the list is assigned and Unprepare is called on every successful
            // refresh.
            ruleCache.Rules = rules;
            ruleCache.Unprepare();
            AgentGlobal.Log.AddIterationOperLine(id, true, "Get statistic rules Ok", "rule");
        }

        /// <summary>
        /// Offline read of the live rules with their triggers and decrypt processes. Rows are first
        /// collected into a dictionary keyed by the local Id, and the child rows are loaded only
        /// after the reader has been disposed.
        /// </summary>
        private static List<AgentRule> FillRulesFromDatabase(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            Dictionary<int, AgentRule> rules = new Dictionary<int, AgentRule>();
            using (var selectCommand = new SqlCePooledCommand("select Id, FilterId, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules " +
                "  from Rules " +
                "  where Deleted=0", connection, transaction))
            using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                while (reader.Read())
                {
                    AgentRule rule = new AgentRule();
                    // Long-to-int cast as in FillRuleTriggers. This local Id is what the child
                    // tables reference, while ClassifierId takes the FilterId column.
                    int id = (int)(long)reader["Id"];
                    rule.ClassifierId = (int)reader["FilterId"];
                    rule.Name = (string)reader["Name"];
                    rule.OverrideOtherEncryptionRules = (bool)reader["OverrideOtherEncryptionRules"];
                    if ((bool)reader["EncryptionIsEnabled"])
                    {
                        rule.EncryptionSettings = new AgentRuleEncryptionSettings();
                        rule.EncryptionSettings.DelayDays = (int)reader["EncryptionDelayDays"];
                    }
                    rules.Add(id, rule);
                }
            foreach (KeyValuePair<int, AgentRule> pair in rules)
            {
                FillRuleTriggers(connection, transaction, pair.Value, pair.Key);
                if (pair.Value.IsEncrypted)
                    FillRuleDecryptProcesses(connection, transaction, pair.Value, pair.Key);
            }
            // Only the rules leave this method. The local ids served only to load the child rows.
            return rules.Select((r) => r.Value).ToList();
        }

        /// <summary>
        /// Hard-deletes every Rules row whose Deleted flag is 1.
        /// </summary>
        private static void DoRemoveDeletedStatisticRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand removeCommand = new SqlCePooledCommand("delete from Rules where Deleted=1", connection, transaction))
                removeCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Purges soft-deleted rules in a transaction of its own. It returns quietly without a
        /// connection, and on failure it rolls back and rethrows.
        /// </summary>
        public static void RemoveDeletedStatisticRules()
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            if (connection == null)
                return;
            using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    DoRemoveDeletedStatisticRules(connection, t);
                    t.Commit();
                }
                catch
                {
                    t.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Appends the ProcessName of every live channel that is flagged as a shared service,
        /// adding to whatever the list already holds.
        /// </summary>
        private static void FillSharedServices(SqlCePooledConnection connection, SqlCePooledTransaction transaction, List<string> services)
        {
            using (var selectCommand = new SqlCePooledCommand("select ProcessName from StatisticChannels where IsSharedService=1 and Deleted=0", connection, transaction))
                using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                    while (reader.Read())
                        services.Add((string)reader["ProcessName"]);

        }

        /// <summary>
        /// Returns an empty list, not null, when no pooled connection is available. Otherwise it
        /// returns the names read inside a short transaction.
        /// </summary>
        public static List<string> GetSharedServices()
        {
            List<string> services = new List<string>();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            if (connection == null)
                return services;
            using (SqlCePooledTransaction t = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                FillSharedServices(connection, t, services);
                t.Commit();
            }
            return services;
        }

        /// <summary>
        /// This wrapper and the ones after it forward straight to the shared ruleCache. They work
        /// on whatever Rules and Channels GetStatisticRules and GetStatisticChannels last assigned,
        /// or on the freshly built cache before either has run.
        /// </summary>
        public static ProtectionRuleInformation FindProtectionRule(EaseFilterEventInfo info)
        {
            return ruleCache.FindRule(info);
        }

        public static ProtectionRuleInformation FindPreventProtectionRule(EaseFilterEventInfo info)
        {
            return ruleCache.FindPreventRule(info);
        }
        
        public static AgentRule FindRuleByFilterId(int filterId)
        {
            return ruleCache.FindRuleByFilterId(filterId);
        }

        public static Entities.EMonitorFilterSensitiveType GetSensitiveType(EaseFilterEventInfo info)
        {
            return ruleCache.GetSensitiveType(info);
        }

        public static void ClearContentFiltersCache()
        {
            ruleCache.ClearContentFiltersCache();
        }

        public static void DeleteFromContentFiltersCache(string fileName)
        {
            ruleCache.DeleteFromContentFiltersCache(fileName);
        }

        public static Dictionary<string, ProtectionRuleChannelInfo> GetChannelDictionary()
        {
            return ruleCache.GetChannelDictionary();
        }

        public static bool IsSystemProcess(string processName)
        {
            return ruleCache.IsSystemProcess(processName);
        }

        public static void GetFileParams(string fileName, out Dictionary<int, FileStatisticFilterEntry> filters, out bool isEncrypted)
        {
            ruleCache.GetFileParams(fileName, out filters, out isEncrypted);
        }

        public static Dictionary<int, FileStatisticFilterEntry> GetFileContentFilters(string fileName)
        {
            return ruleCache.GetFileContentFilters(fileName);
        }

        /// <summary>
        /// Read from the cache on each access. Nothing is stored here.
        /// </summary>
        public static bool PreventionNeed { get {return ruleCache.PreventionNeed; } }

        public static bool SubservicePreventionNeed { get { return ruleCache.SubservicePreventionNeed; } }

        public static bool SaveAsPreventionNeed { get { return ruleCache.SaveAsPreventionNeed; } }

        /// <summary>
        /// Reads ruleCache.Rules on each access, the property that GetStatisticRules assigns.
        /// </summary>
        public static List<AgentRule> Rules { get { return ruleCache.Rules; } }
    }
}
