using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DalneVia.Common;
using DalneVia.Helpers;
using Entities;

namespace DalneVia.Queues
{
    /// <summary>
    /// Files waiting to be classified against the content filters, and the found entries waiting
    /// to be uploaded.
    /// </summary>
    public class ContentSearchQueue
    {
        private const int DefaultBatchSize = 10;
        private const int DefaultRequestSize = 100;

        /// <summary>
        /// Files per upload or commit request: the device's StoreFileRequestSize, else the default.
        /// </summary>
        private static int RequestSize
        {
            get { return ServerApi.Settings.Device.StoreFileRequestSize > 0 ? ServerApi.Settings.Device.StoreFileRequestSize : DefaultRequestSize; }
        }
        private const int SearchTimeout = 5 * 60 * 1000;

        private const string UploadableFiles =
@"from ContentUploadQueue q
  join DeviceFiles f on f.Id=q.FileId
  left join UploadQueue u on u.FileId=f.Id and u.SendTime is not null
  where f.Deleted=0 and coalesce(f.AmazonId, u.AmazonId) is not null";

        private HashSet<int> duringProcessIds = new HashSet<int>();
        private HashSet<int> duringUploadIds = new HashSet<int>();
        private bool allFiltersBatch;

        public List<string> ChangedExtensions { get; private set; } = new List<string>();

        public int PendingCount
        {
            get
            {
                return Count(@"select count(distinct q.FileId) from ContentSearchQueue q
  join DeviceFiles f on f.Id=q.FileId
  where f.Deleted=0 and q.FileId not in (select FileId from ContentCrashes)");
            }
        }

        public int UploadPendingCount
        {
            get { return Count("select count(*) " + UploadableFiles + " and q.SendTime is null"); }
        }

        private static int Count(string sql)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            using (SqlCePooledCommand command = new SqlCePooledCommand(sql, connection, transaction))
            {
                int result = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();
                return result;
            }
        }

        private static List<AgentClassifier> SearchableFilters()
        {
            return AgentGlobal.ContentFilters.Values.Where(f => f.Type == EMonitorFilterType.ByContent || f.Type == EMonitorFilterType.Compound).ToList();
        }

        /// <summary>
        /// Stores the tenant's content filters from the server: new and changed ones are recorded in
        /// ChangedContentFilters for ProcessChangedFilters, filters the server no longer has are
        /// marked deleted and their entries dropped.
        /// </summary>
        public void GetContentFilters()
        {
            object logObject = new object();
            AgentGlobal.Log.AddIterationOperLine(logObject, false, "Get content filters ...", AgentGlobal.LogMainTag);
            List<AgentClassifier> filters = ServerApi.GetClassifiers();
            HashSet<int> ids = new HashSet<int>(filters.Select(f => f.Id));
            int changedCount = 0;

            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentClassifier stored in ContentFilterHelperNew.LoadFilters(connection, transaction, ContentFilterLoadMode.OnlyHeader, "Deleted=0"))
                {
                    if (!ids.Contains(stored.Id))
                    {
                        ContentFilterHelperNew.DeleteFilter(connection, transaction, stored.Id);
                        Execute(connection, transaction, "delete from ContentEntries where FilterId=@FilterId", "@FilterId", stored.Id);
                        Execute(connection, transaction, "delete from ContentSearchQueue where FilterId=@FilterId", "@FilterId", stored.Id);
                    }
                }

                foreach (AgentClassifier filter in filters)
                {
                    if (ContentFilterHelperNew.UpdateFilter(connection, transaction, filter))
                    {
                        Execute(connection, transaction, "insert into ChangedContentFilters(FilterId) values (@FilterId)", "@FilterId", filter.Id);
                        changedCount++;
                    }
                }
                transaction.Commit();
            }

            AgentGlobal.Log.AddIterationOperLine(logObject, true, $"Get content filters Ok: {filters.Count} filters, {changedCount} changed", AgentGlobal.LogMainTag);
        }

        private static int Execute(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string sql, string name, object value)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(sql, connection, transaction))
            {
                command.SetParamValue(name, SQLLiteHelper.GetParamNullableValue(value));
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads the active content filters into AgentGlobal.ContentFilters and queues the files of
        /// the extensions whose parse settings changed.
        /// </summary>
        public void Prepare()
        {
            lock (duringProcessIds)
                duringProcessIds.Clear();
            lock (duringUploadIds)
                duringUploadIds.Clear();

            List<AgentClassifier> filters;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                filters = ContentFilterHelperNew.LoadFilters(connection, transaction, ContentFilterLoadMode.Full, "Deleted=0 and Active=1");

                foreach (string changedExtension in ChangedExtensions)
                {
                    string extension = changedExtension.TrimStart('.');
                    bool isText = OtherFunc.IsTextDocument(extension);
                    using (SqlCePooledCommand command = new SqlCePooledCommand(
                        "update DeviceFiles set IsText=@IsText where Extension=@Extension collate nocase", connection, transaction))
                    {
                        command.SetParamValue("@IsText", isText ? 1 : 0);
                        command.SetParamValue("@Extension", extension);
                        command.ExecuteNonQuery();
                    }
                    if (isText)
                    {
                        Execute(connection, transaction,
@"insert into ContentSearchQueue(FileId, FilterId)
  select f.Id, null from DeviceFiles f
  where f.Extension=@Extension collate nocase and f.Deleted=0
    and not exists (select 1 from ContentSearchQueue q where q.FileId=f.Id and q.FilterId is null)", "@Extension", extension);
                    }
                }
                transaction.Commit();
            }
            ChangedExtensions.Clear();

            AgentGlobal.ContentFilters.Clear();
            foreach (AgentClassifier filter in filters)
            {
                AgentGlobal.ContentFilters[filter.Id] = filter;
            }
            AgentGlobal.Log.AddLine($"Content filters loaded: {filters.Count}", AgentGlobal.LogMainTag);
        }

        /// <summary>
        /// Cloud folders changed: the filters by file source are evaluated again.
        /// </summary>
        public void ApplyNewCloudSources()
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentClassifier filter in AgentGlobal.ContentFilters.Values.Where(f => f.Type == EMonitorFilterType.ByFileSource))
                {
                    Execute(connection, transaction, "insert into ChangedContentFilters(FilterId) values (@FilterId)", "@FilterId", filter.Id);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// A new or changed file waits for classification by all filters; a file that changes while
        /// its batch is being classified keeps its place in the queue.
        /// </summary>
        public void FileChanged(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId, bool isText)
        {
            lock (duringProcessIds)
                duringProcessIds.Add(fileId);
            if (isText)
            {
                AddFileToSearchQueue(connection, transaction, fileId, null);
            }
        }

        internal void AddFileToSearchQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId, int? filterId)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
@"insert into ContentSearchQueue(FileId, FilterId)
  select @FileId, @FilterId
  where not exists (select 1 from ContentSearchQueue where FileId=@FileId and (FilterId=@FilterId or FilterId is null))",
                connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                command.SetParamValue("@FilterId", SQLLiteHelper.GetParamNullableValue(filterId));
                command.ExecuteNonQuery();
            }
        }

        internal void AddFileToUploadQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
        {
            lock (duringUploadIds)
                duringUploadIds.Add(fileId);
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "update ContentUploadQueue set PutTime=@PutTime, SendTime=null, AskingCount=0 where FileId=@FileId", connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                command.SetParamValue("@PutTime", DateTime.UtcNow);
                if (command.ExecuteNonQuery() > 0)
                    return;
            }
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "insert into ContentUploadQueue(FileId, PutTime) values (@FileId, @PutTime)", connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                command.SetParamValue("@PutTime", DateTime.UtcNow);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Compound filters that use one of the given filters.
        /// </summary>
        internal static IEnumerable<AgentClassifier> DependentCompounds(IEnumerable<int> filterIds)
        {
            return AgentGlobal.ContentFilters.Values.Where(f => f.Type == EMonitorFilterType.Compound &&
                f.CompoundGroups.Any(g => g.ClassifierIds.Any(filterIds.Contains)));
        }

        /// <summary>
        /// Queues the text files for the filters recorded in ChangedContentFilters (a null FilterId
        /// stands for all of them), in batches of AddFilterToQueueBatchSize files; a change of a
        /// filter that is not searched reaches the compound filters that use it. Stops when
        /// isActive turns false, leaving the rest recorded for the next call.
        /// </summary>
        public void ProcessChangedFilters(Func<bool> isActive)
        {
            List<int?> changed = new List<int?>();
            int maxFileId = 0;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand("select distinct FilterId from ChangedContentFilters", connection, transaction))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        changed.Add((int?)SQLLiteHelper.GetFieldNullableValue(reader["FilterId"]));
                }
                using (SqlCePooledCommand command = new SqlCePooledCommand("select coalesce(max(Id), 0) from DeviceFiles", connection, transaction))
                    maxFileId = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();
            }
            if (changed.Count == 0)
                return;

            List<int?> targets;
            if (changed.Contains(null))
            {
                targets = new List<int?> { null };
            }
            else
            {
                List<int> changedIds = changed.Select(id => id.Value).ToList();
                targets = SearchableFilters().Where(f => changedIds.Contains(f.Id)).Select(f => f.Id)
                    .Union(DependentCompounds(changedIds).Select(f => f.Id)).Select(id => (int?)id).ToList();
            }

            int batchSize = Math.Max(1, ServerApi.Settings?.ParsedSettings?.AddFilterToQueueBatchSize ?? 100000);
            foreach (int? filterId in targets)
            {
                for (int fromId = 0; fromId < maxFileId; fromId += batchSize)
                {
                    if (!isActive())
                        return;
                    using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    using (SqlCePooledCommand command = new SqlCePooledCommand(
@"insert into ContentSearchQueue(FileId, FilterId)
  select f.Id, @FilterId from DeviceFiles f
  where f.Id>@FromId and f.Id<=@ToId and f.Deleted=0 and f.IsText=1
    and not exists (select 1 from ContentSearchQueue q where q.FileId=f.Id and (q.FilterId=@FilterId or q.FilterId is null))",
                        connection, transaction))
                    {
                        command.SetParamValue("@FilterId", SQLLiteHelper.GetParamNullableValue(filterId));
                        command.SetParamValue("@FromId", fromId);
                        command.SetParamValue("@ToId", fromId + batchSize);
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
                AgentGlobal.Log.AddLine($"Content filter {(filterId.HasValue ? filterId.ToString() : "(all)")} changed: files are queued", "cntn");
            }

            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (int? filterId in changed)
                {
                    Execute(connection, transaction, filterId.HasValue ? "delete from ChangedContentFilters where FilterId=@FilterId" :
                        "delete from ChangedContentFilters where FilterId is null", "@FilterId", filterId);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// The next batch of ContentSearchBatchSize files and the filters to classify them by:
        /// files waiting for all filters come first, then the files of one changed filter. Files
        /// that crashed the parser are left out.
        /// </summary>
        public List<DeviceFile> GetFilesToProcess(out List<AgentClassifier> filters)
        {
            lock (duringProcessIds)
                duringProcessIds.Clear();
            List<AgentClassifier> searchable = SearchableFilters();
            int batchSize = ServerApi.Settings?.Device?.ContentSearchBatchSize ?? 0;
            if (batchSize <= 0)
                batchSize = DefaultBatchSize;

            List<DeviceFile> result = new List<DeviceFile>();
            int? group = null;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "delete from ContentSearchQueue where FileId in (select Id from DeviceFiles where Deleted=1)", connection, transaction))
                    command.ExecuteNonQuery();

                bool found = false;
                while (!found)
                {
                    using (SqlCePooledCommand command = new SqlCePooledCommand(
@"select q.FilterId from ContentSearchQueue q
  where q.FileId not in (select FileId from ContentCrashes)
  order by q.FilterId is not null, q.FilterId
  limit 1", connection, transaction))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            break;
                        group = (int?)SQLLiteHelper.GetFieldNullableValue(reader["FilterId"]);
                    }
                    found = !group.HasValue || searchable.Any(f => f.Id == group.Value);
                    if (!found)
                        Execute(connection, transaction, "delete from ContentSearchQueue where FilterId=@FilterId", "@FilterId", group);
                }

                if (found)
                {
                    using (SqlCePooledCommand command = new SqlCePooledCommand(
@"select f.Id, f.FileName, f.Size, f.LastModified, f.AmazonId, f.Deleted
  from ContentSearchQueue q
  join DeviceFiles f on f.Id=q.FileId
  where " + (group.HasValue ? "q.FilterId=@FilterId" : "q.FilterId is null") + @"
    and q.FileId not in (select FileId from ContentCrashes)
  order by f.Id
  limit " + batchSize.ToString(), connection, transaction))
                    {
                        command.SetParamValue("@FilterId", SQLLiteHelper.GetParamNullableValue(group));
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                DeviceFile file = new DeviceFile();
                                PersistentQueue.FillDeviceFileFromReader(file, reader);
                                result.Add(file);
                            }
                        }
                    }
                }
                transaction.Commit();
            }

            allFiltersBatch = !group.HasValue;
            filters = group.HasValue ? searchable.Where(f => f.Id == group.Value).ToList() : searchable;
            return result;
        }

        /// <summary>
        /// Searches the files' text for the content filters (through EventsFilterSearcher), then
        /// evaluates the compound filters over the found and the stored entries.
        /// </summary>
        public List<AgentFileContentEntry> ProcessFiles(List<DeviceFile> files, List<AgentClassifier> filters,
            out Dictionary<int, FileParseResult> parseResults, bool allResults)
        {
            List<AgentClassifier> contentFilters = filters.Where(f => f.Type == EMonitorFilterType.ByContent).ToList();
            List<AgentClassifier> compoundFilters = filters.Where(f => f.Type == EMonitorFilterType.Compound).ToList();
            List<AgentFileContentEntry> entries = new List<AgentFileContentEntry>();
            parseResults = null;
            if (contentFilters.Count > 0)
            {
                using (EventsFilterSearcher searcher = new EventsFilterSearcher(contentFilters))
                {
                    entries = searcher.Search(files, contentFilters.Select(f => f.Id).ToArray(), SearchTimeout, allResults, out parseResults);
                }
            }
            if (compoundFilters.Count > 0)
            {
                entries.AddRange(new CompoundCalculator().Calculate(files, compoundFilters, filters, parseResults, entries));
            }
            return entries;
        }

        /// <summary>
        /// Stores the batch's entries and parse results and takes its files out of the queue; a
        /// file whose entries or parse result changed waits for upload.
        /// </summary>
        public void ProcessFilesFinish(List<DeviceFile> files, List<AgentClassifier> filters,
            List<AgentFileContentEntry> entries, Dictionary<int, FileParseResult> parseResults)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (DeviceFile file in files)
                {
                    lock (duringProcessIds)
                    {
                        if (duringProcessIds.Contains(file.Id))
                            continue;
                    }
                    bool changed = ReplaceEntries(connection, transaction, file.Id, filters, entries.Where(e => e.FileId == file.Id).ToList());
                    FileParseResult parseResult;
                    if (parseResults != null && parseResults.TryGetValue(file.Id, out parseResult))
                    {
                        changed = UpdateParseResult(connection, transaction, file, parseResult) || changed;
                    }
                    if (changed)
                    {
                        AddFileToUploadQueue(connection, transaction, file.Id);
                    }

                    if (allFiltersBatch)
                    {
                        Execute(connection, transaction, "delete from ContentSearchQueue where FileId=@FileId", "@FileId", file.Id);
                    }
                    foreach (AgentClassifier filter in filters)
                    {
                        using (SqlCePooledCommand command = new SqlCePooledCommand(
                            "delete from ContentSearchQueue where FileId=@FileId and FilterId=@FilterId", connection, transaction))
                        {
                            command.SetParamValue("@FileId", file.Id);
                            command.SetParamValue("@FilterId", filter.Id);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Replaces the file's entries of the given filters; true when they differ from the stored
        /// ones.
        /// </summary>
        private bool ReplaceEntries(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId,
            List<AgentClassifier> filters, List<AgentFileContentEntry> fileEntries)
        {
            Dictionary<int, AgentFileContentEntry> stored = ReadEntries(connection, transaction, fileId).ToDictionary(e => e.FilterId);
            bool changed = false;
            foreach (AgentClassifier filter in filters)
            {
                AgentFileContentEntry oldEntry;
                stored.TryGetValue(filter.Id, out oldEntry);
                AgentFileContentEntry newEntry = fileEntries.FirstOrDefault(e => e.FilterId == filter.Id);
                if (oldEntry == null && newEntry == null)
                    continue;
                if (oldEntry != null && newEntry != null && oldEntry.EntryCount == newEntry.EntryCount && oldEntry.UniqueEntryCount == newEntry.UniqueEntryCount)
                    continue;

                changed = true;
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "delete from ContentEntries where FileId=@FileId and FilterId=@FilterId", connection, transaction))
                {
                    command.SetParamValue("@FileId", fileId);
                    command.SetParamValue("@FilterId", filter.Id);
                    command.ExecuteNonQuery();
                }
                if (newEntry != null)
                {
                    InsertEntry(connection, transaction, fileId, filter.Id, newEntry.EntryCount, newEntry.UniqueEntryCount);
                }
            }
            return changed;
        }

        internal static void InsertEntry(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId, int filterId, int entryCount, int uniqueEntryCount)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "insert or replace into ContentEntries(FileId, FilterId, EntryCount, UniqueEntryCount) values (@FileId, @FilterId, @EntryCount, @UniqueEntryCount)",
                connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                command.SetParamValue("@FilterId", filterId);
                command.SetParamValue("@EntryCount", entryCount);
                command.SetParamValue("@UniqueEntryCount", uniqueEntryCount);
                command.ExecuteNonQuery();
            }
        }

        private static List<AgentFileContentEntry> ReadEntries(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
        {
            List<AgentFileContentEntry> result = new List<AgentFileContentEntry>();
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select FilterId, EntryCount, UniqueEntryCount from ContentEntries where FileId=@FileId", connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new AgentFileContentEntry
                        {
                            FileId = fileId,
                            FilterId = (int)reader["FilterId"],
                            EntryCount = (int)reader["EntryCount"],
                            UniqueEntryCount = (int)reader["UniqueEntryCount"]
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the parse result (the extracted text size only for the extensions that collect
        /// it); true when the result or its description changed.
        /// </summary>
        private static bool UpdateParseResult(SqlCePooledConnection connection, SqlCePooledTransaction transaction, DeviceFile file, FileParseResult parseResult)
        {
            int? textSize = ServerApi.Settings != null && ServerApi.Settings.IsExtractedTextSizeExtension(Path.GetExtension(file.FileName)) ? parseResult.ExtractedTextSize : null;
            bool changed = true;
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select ParseResult, BrokenDescription, ExtractedTextSize from DeviceFiles where Id=@Id", connection, transaction))
            {
                command.SetParamValue("@Id", file.Id);
                using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        changed = (EFileParseResult)(int)reader["ParseResult"] != parseResult.ParseResult ||
                            (string)SQLLiteHelper.GetFieldNullableValue(reader["BrokenDescription"]) != parseResult.BrokenDescription ||
                            (int?)SQLLiteHelper.GetFieldNullableValue(reader["ExtractedTextSize"]) != textSize;
                    }
                }
            }
            if (changed)
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "update DeviceFiles set ParseResult=@ParseResult, BrokenDescription=@BrokenDescription, ExtractedTextSize=@ExtractedTextSize where Id=@Id",
                    connection, transaction))
                {
                    command.SetParamValue("@Id", file.Id);
                    command.SetParamValue("@ParseResult", (int)parseResult.ParseResult);
                    command.SetParamValue("@BrokenDescription", SQLLiteHelper.GetParamNullableValue(parseResult.BrokenDescription));
                    command.SetParamValue("@ExtractedTextSize", SQLLiteHelper.GetParamNullableValue(textSize));
                    command.ExecuteNonQuery();
                }
            }
            return changed;
        }

        /// <summary>
        /// Files whose entries wait for upload and whose file the server already has (stored, or
        /// sent and not yet confirmed), with all their entries.
        /// </summary>
        public List<AgentSendContentEntry> GetEntriesToUpload()
        {
            lock (duringUploadIds)
                duringUploadIds.Clear();

            List<AgentSendContentEntry> result = new List<AgentSendContentEntry>();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "select f.Id, coalesce(f.AmazonId, u.AmazonId) AmazonId, f.ParseResult, f.BrokenDescription, f.ExtractedTextSize " +
                    UploadableFiles + " and q.SendTime is null order by q.PutTime limit " + RequestSize.ToString(), connection, transaction))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new AgentSendContentEntry
                        {
                            FileId = (int)(long)reader["Id"],
                            AmazonFileId = (string)reader["AmazonId"],
                            ParseResult = (EFileParseResult)(int)reader["ParseResult"],
                            BrokenDescription = (string)SQLLiteHelper.GetFieldNullableValue(reader["BrokenDescription"]),
                            ExtractedTextSize = (int?)SQLLiteHelper.GetFieldNullableValue(reader["ExtractedTextSize"])
                        });
                    }
                }
                foreach (AgentSendContentEntry entry in result)
                {
                    entry.Entries = ReadEntries(connection, transaction, entry.FileId);
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// The uploaded files wait for the server to confirm them; files classified again meanwhile
        /// stay waiting for upload.
        /// </summary>
        public void UploadEntriesFinish(List<AgentSendContentEntry> entries, DateTime? sendTime)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentSendContentEntry entry in entries)
                {
                    lock (duringUploadIds)
                    {
                        if (duringUploadIds.Contains(entry.FileId))
                            continue;
                    }
                    using (SqlCePooledCommand command = new SqlCePooledCommand(sendTime.HasValue ?
                        "update ContentUploadQueue set SendTime=@SendTime where FileId=@FileId" :
                        "delete from ContentUploadQueue where FileId=@FileId", connection, transaction))
                    {
                        command.SetParamValue("@FileId", entry.FileId);
                        command.SetParamValue("@SendTime", SQLLiteHelper.GetParamNullableValue(sendTime));
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Uploaded files to ask the server about, each after PersistentQueue.AskingDelay seconds
        /// per earlier asking.
        /// </summary>
        public List<PersistentQueueFile> GetUncommittedFiles()
        {
            lock (duringUploadIds)
                duringUploadIds.Clear();

            List<PersistentQueueFile> result = new List<PersistentQueueFile>();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "select f.Id, f.FileName, f.Size, f.LastModified, coalesce(f.AmazonId, u.AmazonId) AmazonId, f.Deleted, q.SendTime, q.AskingCount " +
                    UploadableFiles + " and q.SendTime is not null and q.SendTime<@SendTime order by q.SendTime limit " + RequestSize.ToString(),
                    connection, transaction))
                {
                    command.SetParamValue("@SendTime", DateTime.UtcNow.AddSeconds(-PersistentQueue.AskingDelay));
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PersistentQueueFile file = new PersistentQueueFile();
                            PersistentQueue.FillDeviceFileFromReader(file, reader);
                            file.SendTime = (DateTime)reader["SendTime"];
                            file.AskingCount = (int)reader["AskingCount"];
                            if (file.SendTime.Value < DateTime.UtcNow.AddSeconds(-PersistentQueue.AskingDelay * (file.AskingCount + 1)))
                                result.Add(file);
                        }
                    }
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// A file is settled when the server shows its entries uploaded at the send time; after
        /// PersistentQueue.MaxAskingCount askings it is given up and reported as a failed commit,
        /// otherwise its entries are sent again.
        /// </summary>
        public bool CommitFiles(List<PersistentQueueFile> files, List<AgentGetFilesItem> itemsInfo)
        {
            bool result = false;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (PersistentQueueFile file in files)
                {
                    lock (duringUploadIds)
                    {
                        if (duringUploadIds.Contains(file.Id))
                            continue;
                    }
                    AgentGetFilesItem item = itemsInfo.FirstOrDefault(i => i.AmazonId == file.AmazonId);
                    bool processed = item != null && (item.IsDeleted ||
                        (item.MonitorEntriesUploadedTime.HasValue && OtherFunc.CompareSendTime(item.MonitorEntriesUploadedTime.Value, file.SendTime.Value)));
                    if (processed || file.AskingCount >= PersistentQueue.MaxAskingCount)
                    {
                        Execute(connection, transaction, "delete from ContentUploadQueue where FileId=@FileId", "@FileId", file.Id);
                        if (!processed)
                        {
                            AgentGlobal.FailedCommitUploadQueue.AddFileToQueue(connection, transaction,
                                AgentSendFailedCommitOperation.StoreFilesMonitorEntries, file.FileName, file.AmazonId, file.SendTime);
                        }
                        result = true;
                    }
                    else
                    {
                        using (SqlCePooledCommand command = new SqlCePooledCommand(
                            "update ContentUploadQueue set SendTime=null, AskingCount=@AskingCount where FileId=@FileId", connection, transaction))
                        {
                            command.SetParamValue("@FileId", file.Id);
                            command.SetParamValue("@AskingCount", file.AskingCount + 1);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                transaction.Commit();
            }
            return result;
        }
    }
}
