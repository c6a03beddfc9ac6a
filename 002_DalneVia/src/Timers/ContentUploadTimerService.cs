/*
 * Uploads content search results to the server and confirms earlier uploads, repeating while
 * either step makes progress. Each call first lets the on-the-fly filter queue take new files,
 * then loops. When the shared server lock time has passed, it takes a batch of entries from the
 * content search queue and sends them in one request. It then finishes them with the server send
 * time, or pushes the lock time back by the error code. After that it asks the server about
 * uncommitted files and commits them. The loop ends once a pass does neither an upload nor a
 * successful commit, or when the service goes inactive or offline.
 */
using DalneVia.Common;
using DalneVia.Helpers;
using DalneVia.Queues;
using Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalneVia.Timers
{
    /// <summary>
    /// Covers periodic content entries uploading
    /// </summary>
    public class ContentUploadTimerService : TimerServiceBase
    {

        /// <summary>
        /// Flattens each file's per-filter entries into one request and returns the server error
        /// code. Only 0 counts as success and logs the success line; sendTime stays null until the
        /// server call sets it.
        /// </summary>
        private int UploadEntries(List<AgentSendContentEntry> entries, int pendingCount, out DateTime? sendTime)
        {
            sendTime = null;
            AgentGlobal.Log.AddIterationOperLine(this, false, string.Format("Upload content entries for {0} files ({1} in queue) ...", entries.Count, pendingCount), LogProcessName);
            AgentSendContentEntryRequest request = new AgentSendContentEntryRequest { DeviceId = ServerApi.DeviceId };
            foreach (AgentSendContentEntry contentEntry in entries)
            {
                AgentContentEntryFile fileEntry = new AgentContentEntryFile { AmazonFileId = contentEntry.AmazonFileId, ParseResult = contentEntry.ParseResult, BrokenDescription = contentEntry.BrokenDescription, ExtractedTextSize = contentEntry.ExtractedTextSize};
                foreach (AgentFileContentEntry filterEntry in contentEntry.Entries)
                {
                    fileEntry.Entries.Add(new AgentContentEntryItem { FilterId = filterEntry.FilterId, EntryCount = filterEntry.EntryCount, UniqueEntryCount = filterEntry.UniqueEntryCount });
                }
                request.Files.Add(fileEntry);
            }
            int errCode = ServerApi.UploadFileContentEntries(request, out sendTime);
            if (errCode == 0)
            {
                AgentGlobal.Log.AddIterationOperLine(this, true, string.Format("Upload content entries for {0} files Ok, {1} files in queue", entries.Count, pendingCount), LogProcessName);
                return errCode;
            }
            // Any non-zero code is logged under the same timeout message, whatever its value.
            AgentGlobal.Log.PublishErrorMessage("UploadFileContentEntries timeout", true, "main");
            return errCode;
        }

        /// <summary>
        /// Asks the server about the given files in a single request that carries only their
        /// AmazonIds.
        /// </summary>
        private List<AgentGetFilesItem> SendGetFilesInfoRequest(List<PersistentQueueFile> queueFiles)
        {
            AgentGetFilesInfoRequest request = new AgentGetFilesInfoRequest();
            request.DeviceId = ServerApi.DeviceId;
            foreach (PersistentQueueFile queueFile in queueFiles) { request.AmazonIds.Add(queueFile.AmazonId); }
            return ServerApi.SendGetFilesInfo(request);
        }

        /// <summary>
        /// Do it every period
        /// </summary>
        protected override void InternalDo()
        {
            if (AgentGlobal.InitializationPlace < AgentInitializationPlace.Initialized) { return; } // ждем пока произойдет инициализация
            if (!DiscoveryEnabled) { return; } // ждем пока стартует обработка фалов
            // Runs once per call, before the offline check inside the loop, so it also happens
            // while offline.
            AgentGlobal.OnFlyFilterQueue.ProcessNewFiles(); // выбираем on-the-fly маркеры

            bool needBreak;
            do
            {
                if (!Active) { return; }
                if (AgentGlobal.OfflineMode) { return; }
                needBreak = true;
                // Uploads are held back until the lock time set after a failed upload has passed;
                // the commit step below still runs in the meantime.
                if (DateTime.Now >= ServerApi.FilesLockTime)
                {
                    List<AgentSendContentEntry> entries = AgentGlobal.ContentSearchQueue.GetEntriesToUpload();
                    if (entries.Count > 0)
                    {
                        // The pending count excludes the batch being sent: 50 queued with 20 taken
                        // reports 30.
                        int pendingCount = AgentGlobal.ContentSearchQueue.UploadPendingCount - entries.Count;
                        AgentGlobal.ProgressSender.SetContentUploadPendingCount(pendingCount);
                        DateTime? sendTime;
                        int uploadError = UploadEntries(entries, pendingCount, out sendTime);
                        // Entries are finished only on error code 0; any other code goes to
                        // SetFilesLockTime instead.
                        if (uploadError == 0)
                            AgentGlobal.ContentSearchQueue.UploadEntriesFinish(entries, sendTime);
                        else
                            ServerApi.SetFilesLockTime(uploadError);
                        Thread.Sleep(500);
                        // Another pass follows any attempted upload, whether it succeeded or not.
                        needBreak = false;
                    }
                }
                List<PersistentQueueFile> commitFiles = AgentGlobal.ContentSearchQueue.GetUncommittedFiles();
                if (commitFiles.Count > 0)
                {
                    AgentGlobal.Log.AddIterationOperLine(this, false, string.Format("{0} content commits are asking ...", commitFiles.Count), BackupLogName);
                    var itemsInfo = SendGetFilesInfoRequest(commitFiles);
                    bool success = AgentGlobal.ContentSearchQueue.CommitFiles(commitFiles, itemsInfo);
                    AgentGlobal.Log.AddIterationOperLine(this, false, string.Format("{0} content commits were asked {1}", commitFiles.Count, success ? "succ" : "fail"), BackupLogName);
                    // A failed commit does not by itself force another pass.
                    if (success) { needBreak = false; }
                }
            }
            while (!needBreak);
        }

        protected override string LogProcessName => "cntn";

    }
}
