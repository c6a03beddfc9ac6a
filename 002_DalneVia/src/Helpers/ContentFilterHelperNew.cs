/*
 * Persists content filter definitions (AgentClassifier objects) in a SQLite database and reads
 * them back. Each filter is a header row in ContentFilters plus child rows for rules, file
 * extensions, compound groups with their member classifiers, and parse results. UpdateFilter is
 * the save entry point: it loads the stored copy through FindFilter and compares it with the
 * incoming filter using the Compare helpers. It then inserts, rewrites or leaves the rows alone,
 * and finally reports to AgentGlobal.EncryptionChangeBuilder. Deletion happens in two stages:
 * DeleteFilter only flags a row, and RemoveDeletedFilters later removes flagged rows. All database
 * work runs on the connection and transaction passed in, so commit and rollback stay with the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using System.Data.SQLite;
using AFAgentServiceCommon.Classes;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Stateless static methods. The state they share is the database reached through the caller's
    /// connection and transaction, plus ServerApi.DeviceId and AgentGlobal.EncryptionChangeBuilder,
    /// which are used while saving.
    /// </summary>
    public class ContentFilterHelperNew
    {
        /// <summary>
        /// Replaces filter.Rules with the ContentFilterRules rows whose FilterId equals filter.Id.
        /// It clears the list first, so calling it twice does not duplicate rules, and a filter
        /// with no rows ends with an empty list.
        /// </summary>
        public static void FillFilterRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            filter.Rules.Clear();

            using (var command = new SqlCePooledCommand("select FilterType, MinRepeat, Text, NearbyWords," +
                " EntryCounter, CaseSensitive, CheckMethod, CheckMethodScript, ContentFilterRuleScopeTypes from ContentFilterRules where FilterId=@FilterId",
                connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var rule = new AgentClassifierRule();
                        rule.RuleType = (EMonitorRuleFilterType)(int)reader["FilterType"];
                        rule.MinRepeat = (int)reader["MinRepeat"];
                        rule.Text = (string)SQLLiteHelper.GetFieldNullableValue(reader["Text"]);
                        rule.NearbyWords = (string)SQLLiteHelper.GetFieldNullableValue(reader["NearbyWords"]);
                        rule.EntryCounter = (bool)reader["EntryCounter"];
                        rule.CaseSensitive = (bool)reader["CaseSensitive"];
                        // CheckMethod is nullable in the table; the double cast turns a present
                        // value into the enum and keeps a null one as null.
                        rule.CheckMethod = (EMonitorRuleCheckMethod?)(int?)SQLLiteHelper.GetFieldNullableValue(reader["CheckMethod"]);
                        rule.CheckMethodScript = (string)SQLLiteHelper.GetFieldNullableValue(reader["CheckMethodScript"]);

                        // Scope types are stored as one comma-separated list of enum integers, the
                        // format InsertFilterRule writes. Example: "1,,3" gives [1, 3] because
                        // empty entries are dropped. A null or empty column gives an empty list
                        // rather than null, which CompareContentFilterRuleScopeTypes relies on
                        // when it reads Count. A non-numeric entry makes int.Parse throw
                        // FormatException.
                        var scopeTypesList = (string)SQLLiteHelper.GetFieldNullableValue(reader["ContentFilterRuleScopeTypes"]);
                        rule.ContentFilterRuleScopeTypes = !string.IsNullOrEmpty(scopeTypesList) ?
                            scopeTypesList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(i => (EContentFilterRuleScopeType)int.Parse(i)).ToList() :
                            new List<EContentFilterRuleScopeType>();


                        filter.Rules.Add(rule);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces filter.Extensions with every Extension value stored for filter.Id, in the order
        /// the reader returns them. CompareExtensions sorts before comparing, so that order does
        /// not affect change detection.
        /// </summary>
        private static void FillFilterExtensions(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            filter.Extensions.Clear();
            using (var command = new SqlCePooledCommand("select Extension from ContentFilterExtensions where FilterId=@FilterId",
                connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        filter.Extensions.Add((string)reader["Extension"]);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds filter.CompoundGroups from a join of groups with their member classifiers. Each
        /// result row is one (group, member) pair, and consecutive rows with the same group Id are
        /// folded into one AgentClassifierCompoundGroup.
        /// </summary>
        public static void FillFilterCompoundGroups(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            filter.CompoundGroups.Clear();

            using (var command = new SqlCePooledCommand(
                @"select g.Id, g.LogicalOperator, g.EntryCounter, f.FilterId
                  from ContentFilterCompoundGroups g
                  left join ContentFilterCompoundGroupFilters f on f.GroupId=g.Id
                  where g.FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                using (var reader = command.ExecuteReader())
                {
                    // currGroupId holds the group Id of the previous row. A new group object is
                    // created only when the current Id differs, so rows of one group are merged
                    // only while they arrive one after another.
                    int currGroupId = 0;
                    AgentClassifierCompoundGroup group = null;
                    while (reader.Read())
                    {
                        // The Id column arrives as a 64-bit integer and is narrowed to int before
                        // the comparison.
                        int groupId = (int)(long)reader["Id"];
                        if (groupId != currGroupId)
                        {
                            group = new AgentClassifierCompoundGroup();
                            group.LogicalOperator = (ECompoundLogicalOperator)(int)reader["LogicalOperator"];
                            group.EntryCounter = (bool)reader["EntryCounter"];
                            filter.CompoundGroups.Add(group);
                            currGroupId = groupId;
                        }
                        // Because of the left join, a group with no members still yields one row,
                        // whose FilterId is null. That row creates the group but adds no id, so
                        // ClassifierIds stays empty. This FilterId is the id of a member
                        // classifier, not of the owning filter.
                        int? classifierId = (int?)SQLLiteHelper.GetFieldNullableValue(reader["FilterId"]);
                        if (classifierId != null)
                        {
                            group.ClassifierIds.Add(classifierId.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces filter.ParseResults with the ParseResult values stored for filter.Id, cast from
        /// their integer form to EFileParseResult.
        /// </summary>
        private static void FillFilterParseResults(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            filter.ParseResults.Clear();
            using (var command = new SqlCePooledCommand("select ParseResult from ContentFilterParseResults where FilterId=@FilterId",
                connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        filter.ParseResults.Add((EFileParseResult)(int)reader["ParseResult"]);
                    }
                }
            }
        }

        /// <summary>
        /// Loads one filter by id with all its child lists, or returns null when no ContentFilters
        /// row has that id. The Deleted column has no AgentClassifier property, so it is returned
        /// through the out parameter; it stays false when no row is found.
        /// </summary>
        private static AgentClassifier FindFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int id, out bool deleted)
        {
            AgentClassifier filter = null;
            deleted = false;

            using (var command = new SqlCePooledCommand(
                @"select Name, Caption, FilterType, SourceType, Match, Deleted, DeviceId, FolderName, ChannelName, Active, SensitiveType,
                         CompoundRootLogicalOperator, CountUniqueEntries, IsTemplate, CostUSD, ParseResultSelection
                  from ContentFilters where Id=@Id", connection, transaction))
            {
                command.SetParamValue("@Id", id);
                // SingleRow asks the provider for at most one row, and only the first row is read
                // in any case.
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        filter = new AgentClassifier()
                        {
                            Id = id,
                            RulesMatch = (EMonitorFilterMatch)(int)reader["Match"],
                            Name = (string)reader["Name"],
                            Caption = (string)reader["Caption"],
                            Type = (EMonitorFilterType)(int)reader["FilterType"],
                            FileSourceType = (EFileSourceType)(int)reader["SourceType"],
                            FolderName = (string)SQLLiteHelper.GetFieldNullableValue(reader["FolderName"]),
                            ProcessObject = AgentChannelKey.FromString((string)SQLLiteHelper.GetFieldNullableValue(reader["ChannelName"])),
                            IsSensitive = (int)reader["SensitiveType"] == 1,
                            Active = (bool)reader["Active"],
                            CompoundRootLogicalOperator = (ECompoundLogicalOperator?)(int?)SQLLiteHelper.GetFieldNullableValue(reader["CompoundRootLogicalOperator"]),
                            CountUniqueEntries = (bool)reader["CountUniqueEntries"],
                            IsTemplate = (bool)reader["IsTemplate"],
                            CostUSD = (decimal)reader["CostUSD"],
                            ParseResultSelection = (EIncludeType)(int)reader["ParseResultSelection"]
                        };
                        deleted = (bool)reader["Deleted"];
                    }
                }
            }
            // Child lists are filled only for a found filter, after the header reader has been
            // disposed; each Fill method runs its own command on the same transaction. Unlike
            // LoadFilters, this loads all four lists whatever the filter type, so UpdateFilter can
            // compare any of them.
            if (filter != null)
            {
                FillFilterRules(connection, transaction, filter);
                FillFilterExtensions(connection, transaction, filter);
                FillFilterCompoundGroups(connection, transaction, filter);
                FillFilterParseResults(connection, transaction, filter);
            }
            return filter;
        }

        /// <summary>
        /// Order-insensitive equality of two scope-type lists, treated as multisets. The counts
        /// must match; then both lists are sorted and compared position by position. Example: [3,
        /// 1] and [1, 3] both sort to [1, 3] and are equal, while [1, 1] and [1, 3] differ at index
        /// 1. Neither list may be null.
        /// </summary>
        private static bool CompareContentFilterRuleScopeTypes(List<EContentFilterRuleScopeType> types1, List<EContentFilterRuleScopeType> types2)
        {
            if (types1.Count != types2.Count)
            {
                return false;
            }

            var ruleScopeTypes1 = types1.OrderBy(r => r).ToList();
            var ruleScopeTypes2 = types2.OrderBy(r => r).ToList();

            for (int i = 0; i < ruleScopeTypes1.Count; i++)
            {
                if (ruleScopeTypes1[i] != ruleScopeTypes2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares two rule lists field by field after sorting each by Text, so the same rules
        /// stored in a different order still compare equal. It returns false at the first differing
        /// field, and scope-type lists are compared order-insensitively.
        /// </summary>
        private static bool CompareRules(List<AgentClassifierRule> rules1, List<AgentClassifierRule> rules2)
        {
            if (rules1.Count != rules2.Count)
            {
                return false;
            }

            // OrderBy is a stable sort, so rules with equal Text keep their original relative
            // order in each sorted copy.
            var newRules1 = rules1.OrderBy(r => r.Text).ToList();
            var newRules2 = rules2.OrderBy(r => r.Text).ToList();

            for (int i = 0; i < newRules1.Count; i++)
            {
                if (newRules1[i].RuleType != newRules2[i].RuleType ||
                    newRules1[i].MinRepeat != newRules2[i].MinRepeat ||
                    newRules1[i].Text != newRules2[i].Text ||
                    newRules1[i].NearbyWords != newRules2[i].NearbyWords ||
                    newRules1[i].EntryCounter != newRules2[i].EntryCounter ||
                    newRules1[i].CaseSensitive != newRules2[i].CaseSensitive ||
                    newRules1[i].CheckMethod != newRules2[i].CheckMethod ||
                    newRules1[i].CheckMethodScript != newRules2[i].CheckMethodScript ||
                    !CompareContentFilterRuleScopeTypes(newRules1[i].ContentFilterRuleScopeTypes, newRules2[i].ContentFilterRuleScopeTypes))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Order-insensitive comparison of extension lists: the counts must match, then the strings
        /// must be equal at each index after sorting. The != operator on strings is ordinal and
        /// case-sensitive, so "PDF" against "pdf" counts as a change.
        /// </summary>
        private static bool CompareExtensions(List<string> extensions1, List<string> extensions2)
        {
            if (extensions1.Count != extensions2.Count)
            {
                return false;
            }

            var newExtensions1 = extensions1.OrderBy(r => r).ToList();
            var newExtensions2 = extensions2.OrderBy(r => r).ToList();
            for (int i = 0; i < newExtensions1.Count; i++)
            {
                if (newExtensions1[i] != newExtensions2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pairs up groups by sorting each list on the sum of its ClassifierIds, then compares
        /// LogicalOperator, EntryCounter and member lists at each index. Example: groups with
        /// members {3, 5} and {2} have sums 8 and 2, so both lists sort to {2}, {3, 5} whatever
        /// their stored order. SystemUtils.IsListEquals decides whether the member lists are equal.
        /// </summary>
        private static bool CompareCompoundGroups(List<AgentClassifierCompoundGroup> groups1, List<AgentClassifierCompoundGroup> groups2)
        {
            if (groups1.Count != groups2.Count)
            {
                return false;
            }

            var newGroups1 = groups1.OrderBy(r => r.ClassifierIds.Sum()).ToList();
            var newGroups2 = groups2.OrderBy(r => r.ClassifierIds.Sum()).ToList();
            for (int i = 0; i < newGroups1.Count; i++)
            {
                if (newGroups1[i].LogicalOperator != newGroups2[i].LogicalOperator ||
                    newGroups1[i].EntryCounter != newGroups2[i].EntryCounter ||
                    !SystemUtils.IsListEquals(newGroups1[i].ClassifierIds, newGroups2[i].ClassifierIds))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Order-insensitive comparison of parse-result lists: the counts must match, then the
        /// sorted values are compared index by index.
        /// </summary>
        private static bool CompareParseResults(List<EFileParseResult> parseResults1, List<EFileParseResult> parseResults2)
        {
            if (parseResults1.Count != parseResults2.Count)
            {
                return false;
            }

            var newParseResults1 = parseResults1.OrderBy(r => r).ToList();
            var newParseResults2 = parseResults2.OrderBy(r => r).ToList();
            for (int i = 0; i < newParseResults1.Count; i++)
            {
                if (newParseResults1[i] != newParseResults2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Binds every header parameter used by both DoInsertFilter and DoUpdateFilter, so both
        /// statements must use exactly these parameter names.
        /// </summary>
        private static void AddParamsToFilterCommand(SqlCePooledCommand command, AgentClassifier filter)
        {
            command.SetParamValue("@Id", filter.Id);
            command.SetParamValue("@Name", filter.Name);
            command.SetParamValue("@Caption", filter.Caption);
            command.SetParamValue("@FilterType", (int)filter.Type);
            command.SetParamValue("@SourceType", (int)filter.FileSourceType);
            command.SetParamValue("@Match", (int)filter.RulesMatch);
            // DeviceId comes from ServerApi.DeviceId, not from the filter, so each write stamps
            // the row with the current device.
            command.SetParamValue("@DeviceId", ServerApi.DeviceId);
            command.SetParamValue("@FolderName", SQLLiteHelper.GetParamNullableValue(filter.FolderName));
            // The ChannelName column is bound through the @ProcessName parameter. The channel key
            // is stored as its ToString() text and read back with AgentChannelKey.FromString; a
            // null ProcessObject is passed on as null.
            command.SetParamValue("@ProcessName", SQLLiteHelper.GetParamNullableValue(filter.ProcessObject?.ToString()));
            // SensitiveType is written as 1 for sensitive and 2 otherwise, and the readers treat
            // only 1 as sensitive.
            command.SetParamValue("@SensitiveType", filter.IsSensitive ? 1 : 2);
            command.SetParamValue("@Active", filter.Active ? 1 : 0);
            command.SetParamValue("@CompoundRootLogicalOperator", SQLLiteHelper.GetParamNullableValue((int?)filter.CompoundRootLogicalOperator));
            command.SetParamValue("@CountUniqueEntries", filter.CountUniqueEntries ? 1 : 0);
            command.SetParamValue("@IsTemplate", filter.IsTemplate ? 1 : 0);
            command.SetParamValue("@CostUSD", filter.CostUSD);
            // ParseResultSelection is read through .Value, so it must have a value before saving;
            // a null one throws InvalidOperationException here.
            command.SetParamValue("@ParseResultSelection", (int)filter.ParseResultSelection.Value);
        }

        /// <summary>
        /// Writes one ContentFilterRules row for filterId. Callers invoke it once per rule, after
        /// the filter's header row has been written or updated.
        /// </summary>
        private static void InsertFilterRule(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId, AgentClassifierRule rule)
        {
            using (var command = new SqlCePooledCommand(@"insert into ContentFilterRules(FilterId, FilterType, MinRepeat, Text, NearbyWords, 
                EntryCounter, CaseSensitive, CheckMethod, CheckMethodScript, ContentFilterRuleScopeTypes) values (
                @FilterId, @FilterType, @MinRepeat, @Text, @NearbyWords, @EntryCounter, @CaseSensitive, @CheckMethod, @CheckMethodScript, @ContentFilterRuleScopeTypes)", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);
                command.SetParamValue("@FilterType", (int)rule.RuleType);
                command.SetParamValue("@MinRepeat", rule.MinRepeat);
                command.SetParamValue("@Text", SQLLiteHelper.GetParamNullableValue(rule.Text));
                command.SetParamValue("@NearbyWords", SQLLiteHelper.GetParamNullableValue(rule.NearbyWords));
                command.SetParamValue("@EntryCounter", rule.EntryCounter);
                command.SetParamValue("@CaseSensitive", rule.CaseSensitive);
                command.SetParamValue("@CheckMethod", rule.CheckMethod);
                command.SetParamValue("@CheckMethodScript", SQLLiteHelper.GetParamNullableValue(rule.CheckMethodScript));

                // Scope types are joined as enum integers with commas, so [1, 3] becomes "1,3",
                // and an empty list is stored as null. FillFilterRules parses this format back and
                // turns null into an empty list.
                var scopeTypesList = rule.ContentFilterRuleScopeTypes.Count > 0 ? string.Join(",", rule.ContentFilterRuleScopeTypes.Select(i => ((int)i).ToString())) : null;
                command.SetParamValue("@ContentFilterRuleScopeTypes", SQLLiteHelper.GetParamNullableValue(scopeTypesList));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one extension row for filterId. Duplicate entries in filter.Extensions become
        /// separate rows.
        /// </summary>
        private static void InsertFilterExtension(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId, string extension)
        {
            using (var command = new SqlCePooledCommand(
                "insert into ContentFilterExtensions(FilterId, Extension) values (@FilterId, @Extension)", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);
                command.SetParamValue("@Extension", extension);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one group row, then one ContentFilterCompoundGroupFilters row per member
        /// classifier, linked by the group's generated id.
        /// </summary>
        private static void InsertFilterCompoundGroup(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId, AgentClassifierCompoundGroup group)
        {
            using (var command = new SqlCePooledCommand(
                "insert into ContentFilterCompoundGroups(FilterId, LogicalOperator, EntryCounter) values (@FilterId, @LogicalOperator, @EntryCounter)", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);
                command.SetParamValue("@LogicalOperator", (int)group.LogicalOperator);
                command.SetParamValue("@EntryCounter", group.EntryCounter);
                command.ExecuteNonQuery();
            }

            // The group id is read right after the group insert, before the member inserts below
            // add rows of their own.
            int groupId = SQLLiteHelper.GetLastInsertedId(connection, transaction);

            using (var command = new SqlCePooledCommand(
                "insert into ContentFilterCompoundGroupFilters(GroupId, FilterId) values (@GroupId, @FilterId)", connection, transaction))
            {
                command.SetParamValue("@GroupId", groupId);
                // One command is reused for all members: @GroupId stays bound and only @FilterId
                // is rebound on each pass. An empty ClassifierIds leaves the group with no member
                // rows.
                foreach (int classifierId in group.ClassifierIds)
                {
                    command.SetParamValue("@FilterId", classifierId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one ContentFilterParseResults row for filterId; the enum value is passed to the
        /// parameter unchanged.
        /// </summary>
        private static void InsertFilterParseResult(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId, EFileParseResult parseResult)
        {
            using (var command = new SqlCePooledCommand(
                "insert into ContentFilterParseResults(FilterId, ParseResult) values (@FilterId, @ParseResult)", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);
                command.SetParamValue("@ParseResult", parseResult);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a new filter using the caller's Id, with Deleted and Uncountable set to 0, then
        /// inserts every child list. The header is written before the child rows, which carry its
        /// Id as FilterId.
        /// </summary>
        private static void DoInsertFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            using (var command = new SqlCePooledCommand(
                @"insert into ContentFilters(Id, Name, Caption, FilterType, SourceType, Match, DeviceId, FolderName, ChannelName, SensitiveType,
                         Active, CompoundRootLogicalOperator, CountUniqueEntries, IsTemplate, CostUSD, ParseResultSelection, Deleted, Uncountable)
                  values (@Id, @Name, @Caption, @FilterType, @SourceType, @Match, @DeviceId, @FolderName, @ProcessName, @SensitiveType,
                          @Active, @CompoundRootLogicalOperator, @CountUniqueEntries, @IsTemplate, @CostUSD, @ParseResultSelection, 0, 0)",
                connection, transaction))
            {
                AddParamsToFilterCommand(command, filter);
                command.ExecuteNonQuery();
            }
            foreach (var rule in filter.Rules)
            {
                InsertFilterRule(connection, transaction, filter.Id, rule);
            }
            foreach (var extension in filter.Extensions)
            {
                InsertFilterExtension(connection, transaction, filter.Id, extension);
            }
            foreach (var group in filter.CompoundGroups)
            {
                InsertFilterCompoundGroup(connection, transaction, filter.Id, group);
            }
            foreach (var result in filter.ParseResults)
            {
                InsertFilterParseResult(connection, transaction, filter.Id, result);
            }
        }

        /// <summary>
        /// Rewrites an existing filter. The header row is updated in place. Each child list is
        /// replaced by deleting all of the filter's rows in the four child tables and inserting the
        /// current lists again. Deleted and Uncountable are reset to 0, so saving a soft-deleted
        /// filter brings it back.
        /// </summary>
        private static void DoUpdateFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            using (var command = new SqlCePooledCommand(
                @"update ContentFilters set
                  Name=@Name,
                  Caption=@Caption,
                  FilterType=@FilterType,
                  SourceType=@SourceType,
                  Match=@Match,
                  DeviceId=@DeviceId,
                  FolderName=@FolderName,
                  ChannelName=@ProcessName,
                  SensitiveType=@SensitiveType,
                  Active=@Active,
                  CompoundRootLogicalOperator=@CompoundRootLogicalOperator,
                  CountUniqueEntries=@CountUniqueEntries,
                  IsTemplate=@IsTemplate,
                  CostUSD=@CostUSD,
                  ParseResultSelection=@ParseResultSelection,
                  Deleted = 0,
                  Uncountable = 0 where Id=@Id", connection, transaction))
            {
                AddParamsToFilterCommand(command, filter);
                command.ExecuteNonQuery();
            }

            using (var command = new SqlCePooledCommand(
                "delete from ContentFilterRules where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                command.ExecuteNonQuery();
            }

            using (var command = new SqlCePooledCommand(
                "delete from ContentFilterExtensions where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                command.ExecuteNonQuery();
            }

            using (var command = new SqlCePooledCommand(
                "delete from ContentFilterCompoundGroups where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                command.ExecuteNonQuery();
            }

            using (var command = new SqlCePooledCommand(
                "delete from ContentFilterParseResults where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filter.Id);
                command.ExecuteNonQuery();
            }

            // Reinsertion must follow the deletes above; without them, each save would add another
            // copy of every child row.
            foreach (var rule in filter.Rules)
            {
                InsertFilterRule(connection, transaction, filter.Id, rule);
            }
            foreach (var extension in filter.Extensions)
            {
                InsertFilterExtension(connection, transaction, filter.Id, extension);
            }
            foreach (var group in filter.CompoundGroups)
            {
                InsertFilterCompoundGroup(connection, transaction, filter.Id, group);
            }
            foreach (var result in filter.ParseResults)
            {
                InsertFilterParseResult(connection, transaction, filter.Id, result);
            }
        }

        /// <summary>
        /// Saves a filter and reports whether it changed in a way that counts, as opposed to a
        /// caption or cost edit. If the id has no row, the filter is inserted and the method
        /// returns true. For an existing row, any difference in Name, Active, Type or IsSensitive,
        /// or a set Deleted flag, counts as a change. Otherwise only the fields that belong to the
        /// filter's type are compared.
        /// </summary>
        public static bool UpdateFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, AgentClassifier filter)
        {
            bool deleted;
            bool filterChanged = false;
            bool result;
            // modifiedFilter holds the copy now in the database; it is null when the id is new.
            var modifiedFilter = FindFilter(connection, transaction, filter.Id, out deleted);
            if (modifiedFilter != null)
            {
                // check changes
                if ((modifiedFilter.Name != filter.Name ||
                    modifiedFilter.Active != filter.Active ||
                    modifiedFilter.Type != filter.Type ||
                    modifiedFilter.IsSensitive != filter.IsSensitive ||
                    deleted))
                    filterChanged = true;

                // The type-specific checks run only when no common field changed, and they branch
                // on the incoming filter's Type; a change of type has already set the flag. Types
                // without a branch here add no further check.
                if (!filterChanged)
                {
                    if (filter.Type == EMonitorFilterType.ByContent)
                    {
                        if (modifiedFilter.RulesMatch != filter.RulesMatch ||
                            modifiedFilter.CountUniqueEntries != filter.CountUniqueEntries ||
                            !CompareRules(modifiedFilter.Rules, filter.Rules))
                            filterChanged = true;
                    }
                    else if (filter.Type == EMonitorFilterType.Folder)
                    {
                        if (modifiedFilter.FolderName != filter.FolderName)
                            filterChanged = true;
                    }
                    else if (filter.Type == EMonitorFilterType.Extension)
                    {
                        if (!CompareExtensions(modifiedFilter.Extensions, filter.Extensions))
                            filterChanged = true;
                    }
                    else if (filter.Type == EMonitorFilterType.ByChannels)
                    {
                        if (modifiedFilter.ProcessObject != filter.ProcessObject)
                            filterChanged = true;
                    }
                    else if (filter.Type == EMonitorFilterType.ByFileSource)
                    {
                        if (modifiedFilter.FileSourceType != filter.FileSourceType)
                            filterChanged = true;
                    }
                    else if (filter.Type == EMonitorFilterType.Compound)
                    {
                        if (modifiedFilter.CompoundRootLogicalOperator != filter.CompoundRootLogicalOperator ||
                            !CompareCompoundGroups(modifiedFilter.CompoundGroups, filter.CompoundGroups))
                            filterChanged = true;
                    }
                    else if (filter.Type == EMonitorFilterType.FileParseResult)
                    {
                        if (modifiedFilter.ParseResultSelection != filter.ParseResultSelection ||
                            !CompareParseResults(modifiedFilter.ParseResults, filter.ParseResults))
                            filterChanged = true;
                    }
                }

                // Caption and CostUSD edits still rewrite the row but leave filterChanged, and so
                // the return value, false. Example: if only Caption differs, DoUpdateFilter runs
                // and the method returns false; if nothing differs, nothing is written.
                if (filterChanged || modifiedFilter.CostUSD != filter.CostUSD || modifiedFilter.Caption != filter.Caption)
                {
                    DoUpdateFilter(connection, transaction, filter);
                }
                result = filterChanged;
            }
            else
            {
                DoInsertFilter(connection, transaction, filter);
                result = true;
            }

            // Runs on both paths. For a new filter it receives null as the stored copy and
            // filterChanged as false, even though the method returns true.
            AgentGlobal.EncryptionChangeBuilder.AddFilter(modifiedFilter, filter, filterChanged);
            return result;
        }

        /// <summary>
        /// Soft delete that only sets the Deleted flag on the header row; child rows stay.
        /// UpdateFilter treats a flagged row as changed, and DoUpdateFilter clears the flag.
        /// RemoveDeletedFilters removes flagged rows later.
        /// </summary>
        public static void DeleteFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int id)
        {
            using (var command = new SqlCePooledCommand(
                "update ContentFilters set Deleted=1 where Id=@Id", connection, transaction))
            {
                command.SetParamValue("@Id", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads filter headers, optionally narrowed by wherePredicate, then fills child lists
        /// according to loadMode. Rows flagged Deleted are returned too unless the predicate
        /// excludes them.
        /// </summary>
        public static List<AgentClassifier> LoadFilters(SqlCePooledConnection connection, SqlCePooledTransaction transaction, ContentFilterLoadMode loadMode, string wherePredicate = null)
        {
            var filters = new List<AgentClassifier>();

            string query = 
                @"select Id, Match, Name, Caption, FilterType, SourceType, Active, DeviceId, FolderName,
                  SensitiveType, ChannelName, CompoundRootLogicalOperator, CountUniqueEntries, IsTemplate, CostUSD, ParseResultSelection 
                  from ContentFilters ";
            // wherePredicate is appended verbatim after "where", so it must be a complete SQL
            // condition on ContentFilters columns with no parameters. A null or empty predicate
            // selects every row.
            if (!String.IsNullOrEmpty(wherePredicate))
            {
                query += $" where {wherePredicate}";
            }

            using (var command = new SqlCePooledCommand(query, connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var filter = new AgentClassifier();
                        filter.Id = (int)(long)reader["Id"];
                        filter.RulesMatch = (EMonitorFilterMatch)(int)reader["Match"];
                        filter.Name = (string)reader["Name"];
                        filter.Caption = (string)reader["Caption"];
                        filter.Type = (EMonitorFilterType)(int)reader["FilterType"];
                        filter.FileSourceType = (EFileSourceType)(int)reader["SourceType"];
                        filter.FolderName = (string)SQLLiteHelper.GetFieldNullableValue(reader["FolderName"]);
                        filter.IsSensitive = (int)reader["SensitiveType"] == 1;
                        filter.Active = (bool)reader["Active"];
                        filter.ProcessObject = AgentChannelKey.FromString((string)SQLLiteHelper.GetFieldNullableValue(reader["ChannelName"]));
                        filter.CompoundRootLogicalOperator = (ECompoundLogicalOperator?)(int?)SQLLiteHelper.GetFieldNullableValue(reader["CompoundRootLogicalOperator"]);
                        filter.CountUniqueEntries = (bool)reader["CountUniqueEntries"];
                        filter.IsTemplate = (bool)reader["IsTemplate"];
                        filter.CostUSD = (decimal)reader["CostUSD"];
                        filter.ParseResultSelection = (EIncludeType)(int)reader["ParseResultSelection"]; 
                        filters.Add(filter);
                    }
                }
            }

            // OnlyHeader skips every child query. Full fills the list that matches each filter's
            // type. WithOnFly fills only extensions and parse results, leaving rules and compound
            // groups empty. Folder, channel and file-source filters take the default branch in
            // every mode; the fields UpdateFilter compares for them are header columns.
            if (loadMode != ContentFilterLoadMode.OnlyHeader)
            {
                // Child queries run after the header reader has been disposed, with one command
                // per filter and list.
                foreach (var filter in filters)
                {
                    switch (filter.Type)
                    {
                        case EMonitorFilterType.ByContent:
                            if (loadMode == ContentFilterLoadMode.Full)
                            {
                                FillFilterRules(connection, transaction, filter);
                            }
                            break;
                        case EMonitorFilterType.Compound:
                            if (loadMode == ContentFilterLoadMode.Full)
                            {
                                FillFilterCompoundGroups(connection, transaction, filter);
                            }
                            break;
                        case EMonitorFilterType.Extension:
                            if (loadMode == ContentFilterLoadMode.Full || loadMode == ContentFilterLoadMode.WithOnFly)
                            {
                                FillFilterExtensions(connection, transaction, filter);
                            }
                            break;
                        case EMonitorFilterType.FileParseResult:
                            if (loadMode == ContentFilterLoadMode.Full || loadMode == ContentFilterLoadMode.WithOnFly)
                            {
                                FillFilterParseResults(connection, transaction, filter);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            return filters;
        }

        /// <summary>
        /// Physically removes every header row that DeleteFilter flagged; it runs no delete on the
        /// child tables.
        /// </summary>
        public static void RemoveDeletedFilters(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                @"delete from ContentFilters 
                  where Deleted=1", connection, transaction))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when ChangedContentFilters holds at least one row whose FilterId is null.
        /// With no such row, ExecuteScalar returns null, which Convert.ToInt32 maps to 0, giving
        /// false; a found row yields 1.
        /// </summary>
        public static bool IsChangedFiltersContainsAllFiltersRecord(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            bool isChanged = false;
            using (var command = new SqlCePooledCommand(
                @"select 1 FROM ChangedContentFilters
                  where FilterId is null
                  limit 1", connection, transaction))
            {
                isChanged = Convert.ToInt32(command.ExecuteScalar()) > 0;
            }

            return isChanged;
        }

    }
}
