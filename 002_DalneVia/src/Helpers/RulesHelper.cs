/*
 * Persists statistic channels and rules in SQLite through pooled connection, transaction and
 * command objects, running every statement in the caller's transaction. Upserts look up the stored
 * row, compare it field by field with the incoming object, and write only when something differs
 * or the Deleted flag is set, returning whether they wrote. Deletion has two steps: a Delete
 * method sets the flag, an upsert clears it, and a RemoveDeleted method removes rows still
 * flagged. Rules own child rows for triggers, their process names and decrypt processes; each rule
 * write rebuilds these rows and the Fill methods read them back.
 */
using DalneVia.Common;
using AFAgentServiceCommon.Classes;
using Entities;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace DalneVia.Helpers
{
    public class RulesHelper
    {
        /// <summary>
        /// Looks up one channel by the key pair of sub-service flag and process name, returning
        /// null when no row matches. The Deleted flag comes back separately through the out
        /// parameter, and is false when nothing is found. Soft-deleted rows therefore still return
        /// a channel, and callers decide what to do with them.
        /// </summary>
        private static AgentStatisticChannel FindChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            bool isSubService, string processName, out bool deleted)
        {
            AgentStatisticChannel result = null;
            deleted = false;

            using (var command = new SqlCePooledCommand(
@"select HumanName, ProcessType, SubServicePattern, IsSharedService, DecryptPattern, DataUploadPermission, IgnoreEvents, Deleted from StatisticChannels
 where IsSubservice=@IsSubservice and ProcessName=@ProcessName", connection, transaction))
            {
                command.SetParamValue("@IsSubservice", isSubService ? 1 : 0);
                command.SetParamValue("@ProcessName", processName);

                // Only the first matching row is read, since a single Read is done for the key
                // pair.
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        // The key fields are copied from the arguments rather than read from the
                        // row, because the where clause guarantees they match.
                        result = new AgentStatisticChannel()
                        {
                            IsSubService = isSubService,
                            ProcessName = processName,
                        };

                        result.HumanName = (string)reader["HumanName"];
                        // ProcessType may be null in the table, so it goes through the nullable
                        // helper and is kept as int?.
                        result.ProcessType = (int?)SQLLiteHelper.GetFieldNullableValue(reader["ProcessType"]);
                        result.DecryptPattern = (EAppDecryptPattern)reader["DecryptPattern"];
                        result.DataUploadPermission = (ApplicationDataUploadPermission)reader["DataUploadPermission"];
                        result.IsSharedService = (bool)reader["IsSharedService"];
                        result.IgnoreEvents = (bool)reader["IgnoreEvents"];
                        deleted = (bool)reader["Deleted"];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Binds all nine parameters named by both the insert and the update statement, so adding a
        /// column means changing both SQL texts and this method. Booleans are stored as 1 or 0.
        /// </summary>
        private static void SetParamsToChannelCommand(SqlCePooledCommand command, AgentStatisticChannel channel)
        {
            command.SetParamValue("@IsSubservice", channel.IsSubService ? 1 : 0);
            command.SetParamValue("@ProcessName", channel.ProcessName);
            command.SetParamValue("@HumanName", channel.HumanName);
            command.SetParamValue("@ProcessType", (int)channel.ProcessType);
            // SubServicePattern is written from the IsSubService flag, as the text "1" or "0".
            command.SetParamValue("@SubServicePattern", channel.IsSubService ? "1" : "0");
            command.SetParamValue("@DecryptPattern", (int)channel.DecryptPattern);
            command.SetParamValue("@DataUploadPermission", (int)channel.DataUploadPermission);
            command.SetParamValue("@IsSharedService", channel.IsSharedService ? 1 : 0);
            command.SetParamValue("@IgnoreEvents", channel.IgnoreEvents ? 1 : 0);
        }

        /// <summary>
        /// Inserts a new row with Deleted fixed at 0, so a freshly inserted channel is live.
        /// </summary>
        private static void DoInsertChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentStatisticChannel channel)
        {
            using (var command = new SqlCePooledCommand(
@"insert into StatisticChannels(IsSubservice, HumanName, ProcessType, ProcessName, SubServicePattern, IsSharedService, DecryptPattern, DataUploadPermission, IgnoreEvents, Deleted)
   values (@IsSubservice, @HumanName, @ProcessType, @ProcessName, @SubServicePattern, @IsSharedService, @DecryptPattern, @DataUploadPermission, @IgnoreEvents, 0)", connection, transaction))
            {
                SetParamsToChannelCommand(command, channel);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overwrites the non-key columns of the row matching the key and sets Deleted to 0, which
        /// is how a soft-deleted channel comes back.
        /// </summary>
        private static void DoUpdateChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentStatisticChannel channel)
        {
            using (var command = new SqlCePooledCommand(
@"update StatisticChannels set 
   HumanName=@HumanName, 
   ProcessType=@ProcessType, 
   SubServicePattern=@SubServicePattern, 
   IsSharedService=@IsSharedService, 
   DecryptPattern=@DecryptPattern, 
   DataUploadPermission=@DataUploadPermission, 
   IgnoreEvents=@IgnoreEvents, 
   Deleted = 0
 where IsSubservice=@IsSubservice and ProcessName=@ProcessName", connection, transaction))
            {
                SetParamsToChannelCommand(command, channel);

                command.ExecuteNonQuery();
            }
        }

        /// <returns>Returns true if updated.</returns>
        public static bool UpdateChannel(
            SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentStatisticChannel channel)
        {
            // A missing row is inserted; an existing row is rewritten only when one of the six
            // compared fields differs or the row is flagged deleted. For example, a row that
            // matches on every field but has Deleted=1 is still rewritten, and the method returns
            // true. A live, identical row causes no write, and the method returns false.
            bool updated = false;

            bool isDeleted;
            var oldChannel = FindChannel(connection, transaction, channel.IsSubService, channel.ProcessName, out isDeleted);
            if (oldChannel != null)
            {
                if (oldChannel.HumanName != channel.HumanName
                    || oldChannel.ProcessType != channel.ProcessType
                    || oldChannel.DecryptPattern != channel.DecryptPattern
                    || oldChannel.DataUploadPermission != channel.DataUploadPermission
                    || oldChannel.IgnoreEvents != channel.IgnoreEvents
                    || oldChannel.IsSharedService != channel.IsSharedService
                    || isDeleted)
                {
                    DoUpdateChannel(connection, transaction, channel);
                    updated = true;
                }
            }
            else
            {
                DoInsertChannel(connection, transaction, channel);
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Only sets the Deleted flag for the channel's key; the row stays until
        /// RemoveDeletedChannels runs, and a later UpdateChannel for the same key revives it. A key
        /// with no row changes nothing.
        /// </summary>
        public static void DeleteChannel(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentStatisticChannel channel)
        {
            using (var command = new SqlCePooledCommand(
@"update StatisticChannels set Deleted=1 where IsSubservice=@IsSubservice and ProcessName=@ProcessName", connection, transaction))
            {
                command.SetParamValue("@IsSubservice", channel.IsSubService ? 1 : 0);
                command.SetParamValue("@ProcessName", channel.ProcessName);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Physically deletes every channel still flagged; after that, UpdateChannel treats those
        /// keys as new and inserts them.
        /// </summary>
        public static void RemoveDeletedChannels(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (var command = new SqlCePooledCommand(@"delete from StatisticChannels where Deleted=1", connection, transaction))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns all channels, or only those matching wherePredicate. The predicate is appended
        /// verbatim after where, so it must be valid SQL over the StatisticChannels columns.
        /// Deleted is not filtered here, so flagged rows are included unless the predicate excludes
        /// them. A null or empty predicate loads the whole table, and an empty table gives an empty
        /// list.
        /// </summary>
        public static List<AgentStatisticChannel> LoadChannels(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string wherePredicate = null)
        {
            var result = new List<AgentStatisticChannel>();

            string wholeQuery =
  @"select IsSubservice, HumanName, ProcessType, ProcessName, SubServicePattern, DecryptPattern, DataUploadPermission, IgnoreEvents
   from StatisticChannels ";
            if (!string.IsNullOrEmpty(wherePredicate))
            {
                wholeQuery += @"  where " + wherePredicate;
            }

            using (var command = new SqlCePooledCommand(wholeQuery, connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var channel = new AgentStatisticChannel();

                        channel.IsSubService = (bool)reader["IsSubservice"];
                        channel.HumanName = (string)reader["HumanName"];
                        channel.ProcessType = (int?)SQLLiteHelper.GetFieldNullableValue(reader["ProcessType"]);
                        channel.ProcessName = (string)reader["ProcessName"];
                        channel.DecryptPattern = (EAppDecryptPattern)reader["DecryptPattern"];
                        channel.DataUploadPermission = (ApplicationDataUploadPermission)reader["DataUploadPermission"];
                        channel.IgnoreEvents = (bool)reader["IgnoreEvents"];

                        result.Add(channel);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the rule row for a filter id; when there is none, it returns null with ruleId
        /// -1 and deleted false. ruleId is the table's own row id, not the filter id, and is the
        /// key the child tables use. When a row is found, its triggers are loaded after the reader
        /// is disposed, and so are its decrypt processes if the rule is encrypted.
        /// </summary>
        private static AgentRule FindRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            int filterId, out bool deleted, out int ruleId)
        {
            AgentRule result = null;
            deleted = false;
            ruleId = -1;

            using (var command = new SqlCePooledCommand(
@"select Id, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules, Deleted
   from Rules
   where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        result = new AgentRule()
                        {
                            ClassifierId = filterId,
                        };

                        // The Id column arrives boxed as a 64-bit integer, so it must be unboxed
                        // as long before narrowing to int; unboxing straight to int would throw.
                        ruleId = ((int)(long)reader["Id"]);

                        result.Name = (string)reader["Name"];
                        result.OverrideOtherEncryptionRules = (bool)reader["OverrideOtherEncryptionRules"];

                        // Encryption settings are created only when the flag is set; otherwise
                        // they are not created here and the stored delay is not read.
                        if ((bool)reader["EncryptionIsEnabled"])
                        {
                            result.EncryptionSettings = new AgentRuleEncryptionSettings();
                            result.EncryptionSettings.DelayDays = (int)reader["EncryptionDelayDays"];
                        }

                        deleted = (bool)reader["Deleted"];
                    }
                }
            }

            if (result != null)
            {
                FillRuleTriggers(connection, transaction, ruleId, result);
                if (result.IsEncrypted)
                {
                    FillRuleDecryptProcesses(connection, transaction, ruleId, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Counts the lists as equal when, after each is sorted by trigger type, they have the same
        /// length and every pair matches on all six fields, including server id and process list.
        /// Sorting makes list order irrelevant. OrderBy is stable, though, so triggers that share a
        /// type must appear in the same relative order in both lists. The sorted copies are new
        /// lists, so the callers' lists are not reordered.
        /// </summary>
        private static bool CompareRuleTriggers(List<AgentRuleTrigger> triggers1, List<AgentRuleTrigger> triggers2)
        {
            triggers1 = triggers1.OrderBy(r => r.Trigger).ToList();
            triggers2 = triggers2.OrderBy(r => r.Trigger).ToList();

            if (triggers1.Count != triggers2.Count)
            {
                return false;
            }

            for (int i = 0; i < triggers1.Count; i++)
            {
                if (!(triggers1[i].Trigger == triggers2[i].Trigger
                  && triggers1[i].UploadFileProcessesSelection == triggers2[i].UploadFileProcessesSelection
                  && triggers1[i].Prevent == triggers2[i].Prevent
                  && SystemUtils.IsListEquals(triggers1[i].UploadFileProcessObjects, triggers2[i].UploadFileProcessObjects)
                  && triggers1[i].Id == triggers2[i].Id
                  && triggers1[i].Active == triggers2[i].Active))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two null settings are equal, and a null paired with a non-null differs. Two non-null
        /// settings must agree on delay days and on the decrypt process list.
        /// </summary>
        private static bool CompareRuleEncryptionSettings(AgentRuleEncryptionSettings settings1, AgentRuleEncryptionSettings settings2)
        {
            if (settings1 == null && settings2 == null)
            {
                return true;
            }
            if (settings1 != null && settings2 != null)
            {
                return settings1.DelayDays == settings2.DelayDays
                    && SystemUtils.IsListEquals(settings1.DecryptProcessObjects, settings2.DecryptProcessObjects);
            }

            return false;
        }

        /// <summary>
        /// Binds the rule header parameters. When the rule is not encrypted, the delay is stored as
        /// 0; FindRule and LoadRules never read it back, because they read the delay only when
        /// EncryptionIsEnabled is set. The update statement uses FilterId only in its where clause.
        /// </summary>
        private static void SetParamsToRuleCommand(SqlCePooledCommand command, AgentRule rule)
        {
            command.SetParamValue("@FilterId", rule.ClassifierId);
            command.SetParamValue("@Name", rule.Name);
            command.SetParamValue("@OverrideOtherEncryptionRules", rule.OverrideOtherEncryptionRules ? 1 : 0);
            command.SetParamValue("@EncryptionIsEnabled", rule.IsEncrypted ? 1 : 0);
            command.SetParamValue("@EncryptionDelayDays", (rule.IsEncrypted ? rule.EncryptionSettings.DelayDays : 0));
        }

        /// <summary>
        /// Writes one trigger row under the given rule row id and, unless its selection is All, one
        /// linked row per upload process object. A null selection also counts as not All, so its
        /// process list is stored.
        /// </summary>
        private static void InsertRuleTrigger(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            int ruleId, AgentRuleTrigger trigger)
        {
            using (var command = new SqlCePooledCommand(
@"insert into RuleTriggers(RuleId, ServerId, TriggerType, UploadFileProcessesSelection, Prevent, Active)
   values (@RuleId, @ServerId, @TriggerType, @UploadFileProcessesSelection, @Prevent, @Active)", connection, transaction))
            {
                command.SetParamValue("@RuleId", ruleId);
                command.SetParamValue("@ServerId", trigger.Id);
                command.SetParamValue("@TriggerType", (int)trigger.Trigger);
                command.SetParamValue("@UploadFileProcessesSelection", SQLLiteHelper.GetParamNullableValue(((int?)trigger.UploadFileProcessesSelection)));
                command.SetParamValue("@Prevent", trigger.Prevent ? 1 : 0);
                command.SetParamValue("@Active", trigger.Active ? 1 : 0);

                command.ExecuteNonQuery();
            }

            if (trigger.UploadFileProcessesSelection != EIncludeType.All)
            {
                // Must run straight after the trigger insert and before the process inserts, so
                // that the last inserted id is the trigger row's id.
                int triggerId = SQLLiteHelper.GetLastInsertedId(connection, transaction);

                using (var command = new SqlCePooledCommand(
@"insert into RuleTriggerUploadFileProcesses(TriggerId, ProcessName)
 values (@TriggerId, @ProcessName)", connection, transaction))
                {
                    // One command is reused, with both parameters rebound for each process; an
                    // empty list inserts nothing.
                    foreach (var processObject in trigger.UploadFileProcessObjects)
                    {
                        command.SetParamValue("@TriggerId", triggerId);
                        command.SetParamValue("@ProcessName", processObject.ToString());

                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Links one decrypt process to a rule row id, storing the key in string form, which
        /// FillRuleDecryptProcesses parses back with AgentChannelKey.FromString.
        /// </summary>
        private static void InsertRuleDecryptProcess(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            int ruleId, AgentChannelKey processObject)
        {
            using (var command = new SqlCePooledCommand(
@"insert into RuleDecryptProcesses(RuleId, ProcessName)
 values (@RuleId, @ProcessName)", connection, transaction))
            {
                command.SetParamValue("@RuleId", ruleId);
                command.SetParamValue("@ProcessName", processObject.ToString());

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts the rule header as live, then uses the new row id to insert every trigger and,
        /// for encrypted rules, every decrypt process. The id has to be read before any child
        /// insert, because each child insert changes the last inserted id.
        /// </summary>
        private static void DoInsertFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentRule rule)
        {
            using (var command = new SqlCePooledCommand(
@"insert into Rules(FilterId, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules, Deleted)
   values (@FilterId, @Name, @EncryptionIsEnabled, @EncryptionDelayDays, @OverrideOtherEncryptionRules, 0)",
connection, transaction))
            {
                SetParamsToRuleCommand(command, rule);

                command.ExecuteNonQuery();
            }

            int ruleId = SQLLiteHelper.GetLastInsertedId(connection, transaction);

            foreach (var trigger in rule.Triggers)
            {
                InsertRuleTrigger(connection, transaction, ruleId, trigger);
            }

            if (rule.IsEncrypted)
            {
                foreach (var processObject in rule.EncryptionSettings.DecryptProcessObjects)
                {
                    InsertRuleDecryptProcess(connection, transaction, ruleId, processObject);
                }
            }
        }

        /// <summary>
        /// Rewrites the header found by filter id and clears its Deleted flag. It then replaces the
        /// child rows: every trigger and decrypt process under the row id is deleted, and the
        /// rule's current ones are inserted again. Because the children are rebuilt rather than
        /// diffed, trigger row ids change on each update.
        /// </summary>
        private static void DoUpdateRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentRule rule, int ruleId)
        {
            using (var command = new SqlCePooledCommand(
@"update Rules set 
   Name=@Name, 
   EncryptionIsEnabled=@EncryptionIsEnabled, 
   EncryptionDelayDays=@EncryptionDelayDays, 
   OverrideOtherEncryptionRules=@OverrideOtherEncryptionRules, 
   Deleted = 0
 where FilterId=@FilterId", connection, transaction))
            {
                SetParamsToRuleCommand(command, rule);

                command.ExecuteNonQuery();
            }

            using (var command = new SqlCePooledCommand(@"delete from RuleTriggers where RuleId=@RuleId", connection, transaction))
            {
                command.SetParamValue("@RuleId", ruleId);

                command.ExecuteNonQuery();
            }

            using (var command = new SqlCePooledCommand(@"delete from RuleDecryptProcesses where RuleId=@RuleId", connection, transaction))
            {
                command.SetParamValue("@RuleId", ruleId);

                command.ExecuteNonQuery();
            }

            foreach (var trigger in rule.Triggers)
            {
                InsertRuleTrigger(connection, transaction, ruleId, trigger);
            }

            if (rule.IsEncrypted)
            {
                foreach (var processObject in rule.EncryptionSettings.DecryptProcessObjects)
                {
                    InsertRuleDecryptProcess(connection, transaction, ruleId, processObject);
                }
            }
        }

        /// <returns>Returns true if updated.</returns>
        public static bool UpdateRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentRule rule)
        {
            // Upserts a rule keyed by ClassifierId: a missing rule is inserted, and an existing
            // one is rewritten when its name, override flag, triggers or encryption settings
            // differ, or when it is flagged deleted. The stored rule is loaded with its children
            // first, so the comparison also covers triggers and decrypt processes.
            bool updated = false;
            bool isDeleted;
            int ruleId;
            var existedRule = FindRule(connection, transaction, rule.ClassifierId, out isDeleted, out ruleId);
            if (existedRule != null)
            {
                if (existedRule.Name != rule.Name
                    || existedRule.OverrideOtherEncryptionRules != rule.OverrideOtherEncryptionRules
                    || !CompareRuleTriggers(existedRule.Triggers, rule.Triggers)
                    || !CompareRuleEncryptionSettings(existedRule.EncryptionSettings, rule.EncryptionSettings)
                    || isDeleted)
                {
                    DoUpdateRule(connection, transaction, rule, ruleId);
                    updated = true;
                }
            }
            else
            {
                DoInsertFilter(connection, transaction, rule);
                updated = true;
            }

            // Runs on every call, whether or not anything was written. existedRule is null when
            // the rule was just inserted; otherwise it holds the state read before any write.
            AgentGlobal.EncryptionChangeBuilder.AddRule(existedRule, rule);

            return updated;
        }

        /// <summary>
        /// Flags the rule row only; its triggers and decrypt processes stay, and UpdateRule for the
        /// same filter id revives the row and rebuilds them.
        /// </summary>
        public static void DeleteRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId)
        {
            using (var command = new SqlCePooledCommand(
@"update Rules set Deleted=1 where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Physically deletes every rule row still flagged by DeleteRule.
        /// </summary>
        public static void RemoveDeletedRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (var command = new SqlCePooledCommand(@"delete from Rules where Deleted=1", connection, transaction))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces the rule's trigger list with the rows stored under ruleId, in two passes. The
        /// first pass reads trigger rows into a dictionary keyed by local row id. The second reads
        /// process names for each trigger whose selection is not All, and it runs only after the
        /// first reader is disposed. Its results are attached to the right trigger through the
        /// dictionary keys.
        /// </summary>
        private static void FillRuleTriggers(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int ruleId, AgentRule rule)
        {
            rule.Triggers.Clear();
            var triggers = new Dictionary<int, AgentRuleTrigger>();

            using (var command = new SqlCePooledCommand(
@"select Id, ServerId, TriggerType, UploadFileProcessesSelection, Prevent, Active
  from RuleTriggers
  where RuleId=@RuleId", connection, transaction))
            {
                command.SetParamValue("@RuleId", ruleId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var trigger = new AgentRuleTrigger();
                        int triggerId = (int)(long)reader["Id"];
                        // The object's Id is the ServerId column; the local row id is kept only as
                        // the dictionary key.
                        trigger.Id = (int)reader["ServerId"];
                        trigger.Trigger = (EUserActionType)(int)reader["TriggerType"];
                        trigger.UploadFileProcessesSelection = (EIncludeType?)(int?)SQLLiteHelper.GetFieldNullableValue(reader["UploadFileProcessesSelection"]);

                        // A stored Prevent bit becomes a Prevent entry in Actions; a false bit
                        // adds nothing.
                        if ((bool)reader["Prevent"])
                        {
                            trigger.Actions.Add(ERuleTriggerAction.Prevent);
                        }

                        trigger.Active = (bool)reader["Active"];

                        triggers.Add(triggerId, trigger);
                    }
                }
            }

            using (var command = new SqlCePooledCommand(
@"select ProcessName
  from RuleTriggerUploadFileProcesses
  where TriggerId=@TriggerId", connection, transaction))
            {
                // Mirrors InsertRuleTrigger, which wrote process rows only when the selection is
                // not All, null included, so only those triggers are queried. One command is
                // reused with a new TriggerId each time.
                foreach (var pair in triggers.Where(t => t.Value.UploadFileProcessesSelection != EIncludeType.All))
                {
                    command.SetParamValue("@TriggerId", pair.Key);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = (string)reader["ProcessName"];
                            pair.Value.UploadFileProcessObjects.Add(AgentChannelKey.FromString(key));
                        }
                    }
                }
            }

            rule.Triggers.AddRange(triggers.Select(t => t.Value));
        }

        /// <summary>
        /// Clears and refills the decrypt process list, so EncryptionSettings must already exist;
        /// its callers reach it only for rules reporting IsEncrypted.
        /// </summary>
        private static void FillRuleDecryptProcesses(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int ruleId, AgentRule rule)
        {
            rule.EncryptionSettings.DecryptProcessObjects.Clear();

            using (var command = new SqlCePooledCommand(
@"select ProcessName
    from RuleDecryptProcesses where RuleId=@RuleId", connection, transaction))
            {
                command.SetParamValue("@RuleId", ruleId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string key = (string)reader["ProcessName"];
                        rule.EncryptionSettings.DecryptProcessObjects.Add(AgentChannelKey.FromString(key));
                    }
                }
            }
        }

        /// <summary>
        /// Loads rule headers keyed by local row id, optionally filtered by wherePredicate, which
        /// is appended verbatim after where. Deleted is not filtered, so flagged rules are included
        /// unless the predicate excludes them. With RuleLoadMode.OnlyHeader, triggers and decrypt
        /// processes stay unloaded. Any other mode fills them per rule after the header reader is
        /// closed: one trigger query, one process query per trigger not set to All, and one decrypt
        /// query for each encrypted rule.
        /// </summary>
        public static List<AgentRule> LoadRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            RuleLoadMode loadMode, string wherePredicate = null)
        {
            Dictionary<int, AgentRule> ruleDict = new Dictionary<int, AgentRule>();

            string wholeQuery =
  @"select Id, FilterId, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules
   from Rules ";
            if (!string.IsNullOrEmpty(wherePredicate))
            {
                wholeQuery += @"  where " + wherePredicate;
            }

            using (var command = new SqlCePooledCommand(wholeQuery, connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var rule = new AgentRule();
                        int ruleId = ((int)(long)reader["Id"]);

                        rule.ClassifierId = (int)reader["FilterId"];
                        rule.Name = (string)reader["Name"];
                        rule.OverrideOtherEncryptionRules = (bool)reader["OverrideOtherEncryptionRules"];

                        if ((bool)reader["EncryptionIsEnabled"])
                        {
                            rule.EncryptionSettings = new AgentRuleEncryptionSettings();
                            rule.EncryptionSettings.DelayDays = (int)reader["EncryptionDelayDays"];
                        }

                        ruleDict.Add(ruleId, rule);
                    }
                }
            }

            if (loadMode != RuleLoadMode.OnlyHeader)
            {
                foreach (var pair in ruleDict)
                {
                    FillRuleTriggers(connection, transaction, pair.Key, pair.Value);
                    if (pair.Value.IsEncrypted)
                    {
                        FillRuleDecryptProcesses(connection, transaction, pair.Key, pair.Value);
                    }
                }
            }

            // Only the rule objects are returned; the local row ids used as keys are dropped.
            return ruleDict.Select(r => r.Value).ToList();
        }
    }
}
