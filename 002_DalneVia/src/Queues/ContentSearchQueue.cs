using System;
using System.Collections.Generic;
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
        public List<string> ChangedExtensions { get; private set; } = new List<string>();

        public int PendingCount
        {
            get { throw new NotImplementedException("see issue 8"); }
        }

        public int UploadPendingCount
        {
            get { throw new NotImplementedException("see issue 8"); }
        }

        public void Prepare()
        {
            throw new NotImplementedException("see issue 8");
        }

        public void GetContentFilters()
        {
            throw new NotImplementedException("see issue 8");
        }

        public void ApplyNewCloudSources()
        {
            throw new NotImplementedException("see issue 8");
        }

        public void FileChanged(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId, bool isText)
        {
            throw new NotImplementedException("see issue 8");
        }

        public void ProcessChangedFilters(Func<bool> isActive)
        {
            throw new NotImplementedException("see issue 8");
        }

        public List<DeviceFile> GetFilesToProcess(out List<AgentClassifier> filters)
        {
            throw new NotImplementedException("see issue 8");
        }

        public List<AgentFileContentEntry> ProcessFiles(List<DeviceFile> files, List<AgentClassifier> filters,
            out Dictionary<int, FileParseResult> parseResults, bool allResults)
        {
            throw new NotImplementedException("see issue 8");
        }

        public void ProcessFilesFinish(List<DeviceFile> files, List<AgentClassifier> filters,
            List<AgentFileContentEntry> entries, Dictionary<int, FileParseResult> parseResults)
        {
            throw new NotImplementedException("see issue 8");
        }

        public List<AgentSendContentEntry> GetEntriesToUpload()
        {
            throw new NotImplementedException("see issue 8");
        }

        public void UploadEntriesFinish(List<AgentSendContentEntry> entries, DateTime? sendTime)
        {
            throw new NotImplementedException("see issue 8");
        }

        public List<PersistentQueueFile> GetUncommittedFiles()
        {
            throw new NotImplementedException("see issue 8");
        }

        public bool CommitFiles(List<PersistentQueueFile> files, List<AgentGetFilesItem> itemsInfo)
        {
            throw new NotImplementedException("see issue 8");
        }
    }
}
