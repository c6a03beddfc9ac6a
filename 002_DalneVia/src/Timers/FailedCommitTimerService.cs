/*
 * Sends one batch of failed-commit details to the server per call, then tells the failed-commit
 * queue that the batch is done. It does this only once the agent is initialized, discovery is
 * enabled and the agent is not offline.
 */
using System.Collections.Generic;
using DalneVia.Common;
using DalneVia.Helpers;
using Entities;

namespace DalneVia.Timers
{
    /// <summary>
    /// Covers periodic "failed commit" uploading
    /// </summary>
    public class FailedCommitTimerService : TimerServiceBase
    {
        /// <summary>
        /// All details go in a single request; the pending count is used only in the log line.
        /// </summary>
        private void UploadFiles(List<AgentSendFailedCommitDetail> files, int pendingCount)
        {
            AgentGlobal.Log.AddIterationOperLine(this, false, string.Format("Sending failed commits for {0} files ...", files.Count), BackupLogName);
            AgentSendFailedCommitRequest request = new AgentSendFailedCommitRequest { DeviceId = ServerApi.DeviceId, OperationsDetails = files };
            ServerApi.SendFailedCommit(request);
            AgentGlobal.Log.AddIterationOperLine(this, true, string.Format("Sending failed commits for {0} files Ok, {1} files in queue", files.Count, pendingCount), BackupLogName);
        }

        /// <summary>
        /// Do it every period
        /// </summary>
        protected override void InternalDo()
        {
            if (AgentGlobal.InitializationPlace < AgentInitializationPlace.Initialized) { return; } // ждем пока произойдет инициализация
            if (!DiscoveryEnabled) { return; } // ждем пока стартует обработка фалов
            if (AgentGlobal.OfflineMode) { return; }
            // Only one batch is taken per call, unlike the looping services; anything left waits
            // for the next period.
            List<AgentSendFailedCommitDetail> files = AgentGlobal.FailedCommitUploadQueue.GetFilesToUpload();
            if (files.Count > 0)
            {
                // The count excludes the batch being sent: 30 queued with 10 taken gives 20.
                int pendingCount = AgentGlobal.FailedCommitUploadQueue.PendingCount - files.Count;
                UploadFiles(files, pendingCount);
                AgentGlobal.FailedCommitUploadQueue.UploadFilesFinish(files);
            }
        }

        protected override string LogProcessName => BackupLogName;

    }
}
