using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using DalneVia.Common;
using DalneVia.EaseFilter;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Writes the watcher events that count as statistics to the statistic files in the log folder
    /// beside the program, one binary record per event; a file is closed when it is taken for upload
    /// or holds MaxRecords records.
    /// </summary>
    public class FileStatisticLogger
    {
        public const string FilePrefix = "stat_";
        public const string FileExtension = ".stat";
        private const int MaxRecords = 1000;

        private readonly string folder;
        private BinaryWriter writer;
        private string currentFile;
        private int recordCount;

        public FileStatisticLogger()
        {
            folder = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
        }

        /// <summary>
        /// The file's content filters and sensitivity come from the rules processor.
        /// </summary>
        public void AddWatcherEvent(EaseFilterEventInfo info)
        {
            Dictionary<int, FileStatisticFilterEntry> filters;
            bool isEncrypted;
            AgentGlobal.RulesProcessor.GetFileParams(info.FileName, out filters, out isEncrypted);
            AddWatcherEvent(info, AgentGlobal.RulesProcessor.GetSensitiveType(info), filters, isEncrypted);
        }

        /// <summary>
        /// Record: time (UTC file time), event kind, file and old file name, their drive types,
        /// process, sub-service, session, user SID, prevented, sensitivity, encrypted, the content
        /// filters (id, entries, unique entries) and the prevention rule when there is one.
        /// </summary>
        public void AddWatcherEvent(EaseFilterEventInfo info, EMonitorFilterSensitiveType sensitiveType,
            Dictionary<int, FileStatisticFilterEntry> contentFilters, bool isEncrypted)
        {
            lock (this)
            {
                if (writer == null)
                {
                    Directory.CreateDirectory(folder);
                    currentFile = FilePrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + FileExtension;
                    writer = new BinaryWriter(new FileStream(Path.Combine(folder, currentFile), FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8);
                    recordCount = 0;
                }
                writer.Write(info.TransactionTime.ToFileTimeUtc());
                writer.Write((int)info.EventKind);
                writer.Write(info.FileName);
                writer.Write(info.OldFileName);
                writer.Write((int)info.DriveType);
                writer.Write((int)info.OldDriveType);
                writer.Write(info.ProcessName);
                writer.Write(info.SubService);
                writer.Write(info.SessionId);
                writer.Write(info.UserSid != null ? new SecurityIdentifier(info.UserSid, 0).Value : "");
                writer.Write(info.Prevented);
                writer.Write((int)sensitiveType);
                writer.Write(isEncrypted);
                writer.Write(contentFilters.Count);
                foreach (KeyValuePair<int, FileStatisticFilterEntry> filter in contentFilters)
                {
                    writer.Write(filter.Key);
                    writer.Write(filter.Value.EntryCount);
                    writer.Write(filter.Value.UniqueEntryCount);
                }
                writer.Write(info.PreventionInfo != null);
                if (info.PreventionInfo != null)
                {
                    info.PreventionInfo.WriteToStream(writer);
                }
                writer.Flush();
                if (++recordCount >= MaxRecords)
                {
                    DisposeFile();
                }
            }
        }

        /// <summary>
        /// The names of the closed statistic files, oldest first; withCurrent closes the file
        /// being written and lists it too.
        /// </summary>
        public List<string> GetOldFiles(bool withCurrent)
        {
            lock (this)
            {
                if (withCurrent)
                {
                    DisposeFile();
                }
                if (!Directory.Exists(folder))
                {
                    return new List<string>();
                }
                return Directory.GetFiles(folder, FilePrefix + "*" + FileExtension).Select(f => Path.GetFileName(f))
                    .Where(f => f != currentFile).OrderBy(f => f, StringComparer.Ordinal).ToList();
            }
        }

        public void DisposeFile()
        {
            lock (this)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                    currentFile = null;
                }
            }
        }
    }
}
