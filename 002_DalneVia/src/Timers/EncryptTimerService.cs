/*
 * Encrypts or decrypts queued files in batches until the encryption queue hands out an empty batch
 * or the service stops being active. Each batch's results, errors and per-file states go back to
 * the queue to finish. A summary line is logged only when something changed. Under a one-time-scan
 * license no files are taken, and only a zero pending count is reported.
 */
using System.Collections.Generic;
using DalneVia.Queues;
using DalneVia.Common;
using DalneVia.Helpers;

namespace DalneVia.Timers
{
    /// <summary>
    /// Covers periodic encryption processing
    /// </summary>
    public class EncryptTimerService : TimerServiceBase
    {
        public EncryptTimerService()
        {
            // Starting at -1 makes the first batch count as a change, as long as PendingCount does
            // not itself report -1.
            lastPendingCount = -1;
        }

        private int lastPendingCount;

        /// <summary>
        /// Do it only one time!
        /// </summary>
        protected override void InternalDo()
        {
            AgentGlobal.EncryptionQueue.ClearProcessErrors();
            while (true)
            {
                if (!Active) { return; }
                // The one-time-scan branch does not leave the loop, so in that case only Active
                // turning false ends the call.
                if (!ServerApi.Settings.IsOneTimeScanLicense())
                {
                    List<EncryptionQueueFile> files = AgentGlobal.EncryptionQueue.GetFilesToProcess();
                    int pendingCount = AgentGlobal.EncryptionQueue.PendingCount - files.Count;
                    AgentGlobal.ProgressSender.SetEncryptPendingCount(pendingCount);
                    if (files.Count == 0) { break; }
                    Dictionary<string, string> errorFiles = new Dictionary<string, string>();
                    int successEncrypted, successDecrypted;
                    // Keyed by queue file id; the value records whether the file was handled by
                    // encryption or not.
                    Dictionary<int, bool> successFilesState = new Dictionary<int, bool>(); // было или не было шифрованием
                    AgentGlobal.EncryptionQueue.ProcessFiles(files, errorFiles, successFilesState, out successEncrypted, out successDecrypted);
                    AgentGlobal.EncryptionQueue.ProcessFilesFinish(files, errorFiles, successFilesState);
                    // Skips the summary for a batch that encrypted and decrypted nothing and left
                    // the queue size unchanged since the last batch, so repeated identical batches
                    // are not logged again.
                    if (successEncrypted > 0 || successDecrypted > 0 || AgentGlobal.EncryptionQueue.PendingCount != lastPendingCount)
                    {
                        AgentGlobal.Log.AddLine(string.Format("ENCRYPTION. Processing {0} files Ok => {1} encrypted, {2} decrypted, {3} errors, {4} in queue", files.Count, successEncrypted, successDecrypted, errorFiles.Count, pendingCount), LogProcessName);
                    }
                    lastPendingCount = AgentGlobal.EncryptionQueue.PendingCount;
                }
                else
                    AgentGlobal.ProgressSender.SetEncryptPendingCount(0);
            }
        }

        protected override string LogProcessName => "encr";

    }
}
