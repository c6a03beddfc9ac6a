/*
 * Evaluates compound classifiers against device files and returns a content entry for each file
 * and filter pair that matches. Calculate opens one pooled connection and a read-committed
 * transaction. For each file it collects content entries, made from stored ContentEntries rows
 * plus in-memory found entries, and looks up the file's parse result. It then runs every compound
 * filter over that file. A compound filter joins its groups with a root And/Or, and each group
 * joins classifiers taken from AgentGlobal.ContentFilters with its own And/Or. The transaction is
 * committed once, after all files are processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DalneVia.Common;
using DalneVia.Queues;
using Entities;

namespace DalneVia.Helpers
{
    public class CompoundCalculator
    {
        /// <summary>
        /// Stored rows are kept only for filter ids absent from allFilters; for filters in
        /// allFilters the file's entries come only from foundEntries matched on FileId. Stored rows
        /// are added first, so if an id appears in both sources, FirstOrDefault in
        /// IsFilterAppropriateForFile picks the stored one.
        /// </summary>
        private List<AgentFileContentEntry> BuildAllEntries(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId,
            List<AgentClassifier> allFilters, List<AgentFileContentEntry> foundEntries)
        {
            List<AgentFileContentEntry> result = new List<AgentFileContentEntry>();

            using (SqlCePooledCommand cmd = new SqlCePooledCommand(
                @"select FilterId,EntryCount,UniqueEntryCount   from ContentEntries   where FileId=@FileId",
                connection,
                transaction))
            {
                cmd.SetParamValue("@FileId", fileId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        int filterId = (int)rdr["FilterId"];
                        if (!allFilters.Any(f => f.Id == filterId))
                        {
                            AgentFileContentEntry newEntry = new AgentFileContentEntry
                            {
                                FileId = fileId,
                                FilterId = filterId,
                                EntryCount = (int)rdr["EntryCount"],
                                UniqueEntryCount = (int)rdr["UniqueEntryCount"],
                            };
                            result.Add(newEntry);
                        }
                    }
                }
            }

            foreach (AgentFileContentEntry entry in foundEntries)
            {
                if (entry.FileId == fileId)
                {
                    result.Add(entry);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks the id up only in the global ContentFilters dictionary and returns null for an
        /// unknown id, which CalculateCompoundGroup counts as a non-matching classifier.
        /// </summary>
        private AgentClassifier CheckFilterInCache(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int filterId)
        {
            AgentClassifier res = null;
            if (AgentGlobal.ContentFilters.ContainsKey(filterId))
            {
                res = AgentGlobal.ContentFilters[filterId];
            }
            return res;
        }

        /// <summary>
        /// A filter with no FileSourceType never matches, whatever the file.
        /// </summary>
        private static bool IsFileInCloud(string fileName, EFileSourceType? fileSourceType)
        {
            if (fileSourceType != null && AgentGlobal.CloudSourcesCache.IsCloudFile(fileName, fileSourceType.Value))
            {
                return true;
            }
            return false;
        }

        public static bool IsSimpleFilterAppropriateForFile(AgentClassifier filter, string fileName, EFileParseResult parseResult)
        {
            switch (filter.Type)
            {
                case EMonitorFilterType.ByFileSource:
                    return IsFileInCloud(fileName, filter.FileSourceType);

                case EMonitorFilterType.Extension:
                    // GetExtension keeps the leading dot and returns an empty string when there is
                    // none, e.g. "a.PDF" gives ".PDF"; how case and the dot are compared is left
                    // to ContainsExtension.
                    string fileExt = System.IO.Path.GetExtension(fileName);
                    return filter.ContainsExtension(fileExt);

                case EMonitorFilterType.Folder:
                    // An empty FolderName matches every file; otherwise forward slashes in the
                    // file name become backslashes and a lowercase prefix test is made, e.g.
                    // "C:/Docs/a.txt" becomes "c:\docs\a.txt" and matches FolderName "C:\Docs".
                    return string.IsNullOrEmpty(filter.FolderName) || fileName.Replace('/', '\\').ToLower().StartsWith(filter.FolderName.ToLower());

                case EMonitorFilterType.FileParseResult:
                    return OtherFunc.IsParseResultFilterMatched(filter, parseResult);
            }
            // ByContent and any other type fall through here as not matching, since content needs
            // the entry list that only IsFilterAppropriateForFile has.
            return false;
        }

        /// <summary>
        /// A content filter matches when the file has an entry for its id, reporting the unique or
        /// total count; the four simple types report a count of 1 on a match and 0 otherwise.
        /// </summary>
        private bool IsFilterAppropriateForFile(DeviceFile file, AgentClassifier filter, List<AgentFileContentEntry> allEntries, EFileParseResult parseResult, out int entryCount)
        {
            entryCount = 0;
            switch (filter.Type)
            {
                case EMonitorFilterType.ByContent:
                    AgentFileContentEntry contentEntry = allEntries.Where(e => e.FilterId == filter.Id).FirstOrDefault();
                    if (contentEntry != null)
                    {
                        if (filter.CountUniqueEntries)
                        {
                            entryCount = contentEntry.UniqueEntryCount;
                        }
                        else
                        {
                            entryCount = contentEntry.EntryCount;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case EMonitorFilterType.ByFileSource:
                case EMonitorFilterType.Extension:
                case EMonitorFilterType.Folder:
                case EMonitorFilterType.FileParseResult:
                    if (IsSimpleFilterAppropriateForFile(filter, file.FileName, parseResult))
                    {
                        entryCount = 1;
                        return true;
                    }
                    return false;
            }
            return false;
        }

        private bool CalculateCompoundGroup(SqlCePooledConnection connection, SqlCePooledTransaction transaction, DeviceFile file,
            AgentClassifierCompoundGroup group, List<AgentFileContentEntry> allEntries, EFileParseResult parseResult, out int entryCount)
        {
            // Seeding with true for And and false for Or makes an empty And group match and an
            // empty Or group fail; every classifier is still evaluated, with no early exit.
            bool result = group.LogicalOperator == ECompoundLogicalOperator.And;
            entryCount = 0;
            foreach (int filterId in group.ClassifierIds)
            {
                int innerEntryCount = 0;
                AgentClassifier filter = CheckFilterInCache(connection, transaction, filterId);
                bool lastResult = filter != null && IsFilterAppropriateForFile(file, filter, allEntries, parseResult, out innerEntryCount);

                if (group.LogicalOperator == ECompoundLogicalOperator.And)
                {
                    result = result && lastResult;
                }
                else
                {
                    result = result || lastResult;
                }

                // The highest count is taken only while the running result is true. In an Or group
                // with counts 0 (no match), 5, 3 the result is 5. An And group keeps a count
                // gathered before a later classifier turns it false.
                if (result && innerEntryCount > entryCount)
                {
                    entryCount = innerEntryCount;
                }
            }
            return result;
        }

        private void CalculateFilterForFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction, DeviceFile file,
            AgentClassifier filter, List<AgentFileContentEntry> allEntries, EFileParseResult parseResult, List<AgentFileContentEntry> result)
        {
            // Same seeding as in groups: with no groups, an And root matches and an Or root does
            // not.
            bool calcResult = filter.CompoundRootLogicalOperator == ECompoundLogicalOperator.And;
            // Stays 1 when no group is marked EntryCounter.
            int maxEntryCount = 1;
            foreach (AgentClassifierCompoundGroup group in filter.CompoundGroups)
            {
                int entryCount;
                bool groupResult = CalculateCompoundGroup(connection, transaction, file, group, allEntries, parseResult, out entryCount);

                if (filter.CompoundRootLogicalOperator == ECompoundLogicalOperator.And)
                {
                    calcResult = calcResult && groupResult;
                }
                else
                {
                    calcResult = calcResult || groupResult;
                }

                // The last EntryCounter group overwrites the value rather than taking a maximum,
                // and its count is used whether or not that group matched; groups with counts 3
                // then 2 give 2.
                if (group.EntryCounter)
                {
                    maxEntryCount = entryCount;
                }
            }

            if (calcResult)
            {
                // Both counts get the same group-derived value, so unique and total counts are not
                // told apart for compound results.
                AgentFileContentEntry entry = new AgentFileContentEntry
                {
                    FileId = file.Id,
                    FilterId = filter.Id,
                    EntryCount = maxEntryCount,
                    UniqueEntryCount = maxEntryCount,
                };
                result.Add(entry);
            }
        }

        /// <summary>
        /// A file's entry in the supplied dictionary takes precedence; only when the dictionary is
        /// null or lacks the id is DeviceFiles queried, and a missing row yields Unknown.
        /// </summary>
        private EFileParseResult FindParseResult(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId, Dictionary<int, FileParseResult> parseResults)
        {
            if (parseResults == null || !parseResults.ContainsKey(fileId))
            {
                using (SqlCePooledCommand cmd = new SqlCePooledCommand(
                    @"select ParseResult from DeviceFiles where Id=@FileId",
                    connection,
                    transaction))
                {
                    cmd.SetParamValue("@FileId", fileId);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            // The column is read as an int and cast to the enum without range
                            // checking.
                            return (EFileParseResult)(int)rdr["ParseResult"];
                        }
                    }
                }
                return EFileParseResult.Unknown;
            }
            else
            {
                return parseResults[fileId].ParseResult;
            }
        }

        /// <summary>
        /// Returns only matching pairs; files or filters that match nothing add no entry, and empty
        /// inputs give an empty list.
        /// </summary>
        public List<AgentFileContentEntry> Calculate(List<DeviceFile> files, List<AgentClassifier> compoundFilters,
            List<AgentClassifier> allFilters, Dictionary<int, FileParseResult> parseResults, List<AgentFileContentEntry> foundEntries)
        {
            List<AgentFileContentEntry> result = new List<AgentFileContentEntry>();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (DeviceFile file in files)
                {
                    // One ContentEntries query and possibly one DeviceFiles query are made per
                    // file, all inside the same transaction.
                    List<AgentFileContentEntry> allEntries = BuildAllEntries(connection, transaction, file.Id, allFilters, foundEntries);
                    EFileParseResult parseResult = FindParseResult(connection, transaction, file.Id, parseResults);
                    foreach (AgentClassifier filter in compoundFilters)
                    {
                        CalculateFilterForFile(connection, transaction, file, filter, allEntries, parseResult, result);
                    }
                }
                // Reached only if every file is processed; an exception earlier skips the commit.
                transaction.Commit();
            }

            return result;
        }
    }
}
