using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using Entities;

namespace DalneVia.Queues
{
    /// <summary>
    /// On-the-fly content markers of new files, collected from watcher events.
    /// </summary>
    public class OnFlyFilterQueue
    {
        private List<AgentClassifier> filters = new List<AgentClassifier>();

        /// <summary>
        /// Loads the filters marked on the fly (by channel, by removable device); online, the
        /// markers the server keeps for the device's files are stored as their content entries.
        /// </summary>
        public void Prepare()
        {
            Dictionary<string, List<int>> serverEntries = AgentGlobal.OfflineMode ? null : ServerApi.GetAllFileOnFlyEntries();
            int restored = 0;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                filters = ContentFilterHelperNew.LoadFilters(connection, transaction, ContentFilterLoadMode.WithOnFly,
                    $"Deleted=0 and Active=1 and FilterType in ({(int)EMonitorFilterType.ByChannels},{(int)EMonitorFilterType.ByRemovableDevice})");
                if (serverEntries != null && serverEntries.Count > 0)
                {
                    using (SqlCePooledCommand command = new SqlCePooledCommand(
@"insert into ContentEntries(FileId, FilterId, EntryCount, UniqueEntryCount)
  select f.Id, @FilterId, 1, 1 from DeviceFiles f
  where f.AmazonId=@AmazonId and not exists (select 1 from ContentEntries e where e.FileId=f.Id and e.FilterId=@FilterId)",
                        connection, transaction))
                    {
                        foreach (KeyValuePair<string, List<int>> file in serverEntries)
                        {
                            foreach (int filterId in file.Value ?? new List<int>())
                            {
                                command.SetParamValue("@AmazonId", file.Key);
                                command.SetParamValue("@FilterId", filterId);
                                restored += command.ExecuteNonQuery();
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            AgentGlobal.Log.AddLine($"On-the-fly filters loaded: {filters.Count}, markers restored: {restored}", AgentGlobal.LogMainTag);
        }

        /// <summary>
        /// A file written by a channel's process, or brought from a removable device, is marked
        /// with the filter until its DeviceFiles row exists.
        /// </summary>
        public void ProcessWatcherEvent(EaseFilterEventInfo info)
        {
            if (!info.ExtensionInList)
                return;
            List<AgentClassifier> matched = filters.Where(f => IsMatched(f, info)).ToList();
            if (matched.Count == 0)
                return;

            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentClassifier filter in matched)
                {
                    using (SqlCePooledCommand command = new SqlCePooledCommand(
@"insert into OnFlyEntries(FileName, FilterId)
  select @FileName, @FilterId
  where not exists (select 1 from OnFlyEntries where FileName=@FileName and FilterId=@FilterId)", connection, transaction))
                    {
                        command.SetParamValue("@FileName", info.FileName);
                        command.SetParamValue("@FilterId", filter.Id);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        private static bool IsMatched(AgentClassifier filter, EaseFilterEventInfo info)
        {
            if (filter.Type == EMonitorFilterType.ByRemovableDevice)
            {
                return (info.EventKind == EaseFilterEventKind.Copy || info.EventKind == EaseFilterEventKind.Move || info.EventKind == EaseFilterEventKind.SaveAs) &&
                    info.OldDriveType == DriveType.Removable && info.DriveType != DriveType.Removable;
            }
            AgentChannelKey channel = filter.ProcessObject;
            if (channel == null || (info.EventKind != EaseFilterEventKind.Create && info.EventKind != EaseFilterEventKind.Change))
                return false;
            return channel.IsSubService ?
                !string.IsNullOrEmpty(info.SubService) && OtherFunc.CompareDomainNames(channel.Name, info.SubService) :
                string.Equals(channel.Name, info.ProcessName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Markers of files that now have their DeviceFiles row become the files' content entries:
        /// the files wait for upload and for the compound filters that use the marking filter.
        /// </summary>
        public void ProcessNewFiles()
        {
            List<Tuple<string, int>> markers = new List<Tuple<string, int>>();
            int applied = 0;
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand("select FileName, FilterId from OnFlyEntries", connection, transaction))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        markers.Add(Tuple.Create((string)reader["FileName"], (int)reader["FilterId"]));
                }

                using (DeviceFileReadingBatch batch = new DeviceFileReadingBatch(connection, transaction))
                {
                    foreach (Tuple<string, int> marker in markers)
                        batch.Add(marker.Item1.ToLower());

                    foreach (Tuple<string, int> marker in markers)
                    {
                        DeviceFile file = batch.FindValue(marker.Item1.ToLower());
                        if (file == null || file.Deleted)
                            continue;
                        ContentSearchQueue.InsertEntry(connection, transaction, file.Id, marker.Item2, 1, 1);
                        AgentGlobal.ContentSearchQueue.AddFileToUploadQueue(connection, transaction, file.Id);
                        foreach (AgentClassifier compound in ContentSearchQueue.DependentCompounds(new[] { marker.Item2 }))
                            AgentGlobal.ContentSearchQueue.AddFileToSearchQueue(connection, transaction, file.Id, compound.Id);
                        using (SqlCePooledCommand command = new SqlCePooledCommand(
                            "delete from OnFlyEntries where FileName=@FileName and FilterId=@FilterId", connection, transaction))
                        {
                            command.SetParamValue("@FileName", marker.Item1);
                            command.SetParamValue("@FilterId", marker.Item2);
                            command.ExecuteNonQuery();
                        }
                        applied++;
                    }
                }
                transaction.Commit();
            }
            if (applied > 0)
                AgentGlobal.Log.AddLine($"{applied} on-the-fly markers applied", "cntn");
        }
    }
}
