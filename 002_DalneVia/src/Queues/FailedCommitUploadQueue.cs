using System;
using System.Collections.Generic;
using DalneVia.Helpers;
using Entities;

namespace DalneVia.Queues
{
    /// <summary>
    /// Files whose upload the backend never confirmed, reported to it as failed commits.
    /// </summary>
    public class FailedCommitUploadQueue
    {
        public int PendingCount
        {
            get { throw new NotImplementedException("see issue 7"); }
        }

        public void AddFileToQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            AgentSendFailedCommitOperation operation, string fileName, string amazonId, DateTime? sendTime)
        {
            throw new NotImplementedException("see issue 7");
        }

        public List<AgentSendFailedCommitDetail> GetFilesToUpload()
        {
            throw new NotImplementedException("see issue 7");
        }

        public void UploadFilesFinish(List<AgentSendFailedCommitDetail> files)
        {
            throw new NotImplementedException("see issue 7");
        }
    }
}
