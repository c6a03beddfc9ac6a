/*
 * Runs content search over queued files in batches, and keeps taking batches until the queue
 * yields an empty one; it first waits for agent initialization and for discovery to be enabled.
 * Each pass takes a batch and the filters to apply from the shared content search queue. It
 * records the batch's file ids as a crash episode around parsing, then hands the entries and parse
 * results back to the queue to finish. Pending counts go to the shared progress sender, and each
 * pass is wrapped in a sub-action of the backup logger. A one-time-scan license that has already
 * scanned skips the batch work entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalneVia.Common;
using Entities;
using DalneVia.Helpers;
using System.Threading;

namespace DalneVia.Timers
{
    /// <summary>
    /// Covers periodic content search
    /// </summary>
    public class ContentTimerService : TimerServiceBase
    {

        /// <summary>
        /// Shortens counts above 1000 to whole thousands by integer division: 2500 gives "2K" and
        /// 1999 gives "1K", while 1000 itself stays "1000".
        /// </summary>
        private string FormatPendingCount(int value)
        {
            if (value > 1000) { return (value / 1000) + "K"; }
            return value.ToString();
        }

        /// <summary>
        /// Do it only one time!
        /// </summary>
        protected override void InternalDo()
        {
            if (AgentGlobal.InitializationPlace < AgentInitializationPlace.Initialized) { return; } // ждем пока произойдет инициализация
            if (!DiscoveryEnabled) { return; } // ждем пока стартует обработка фалов
            bool one_time_scan_license = ServerApi.Settings.IsOneTimeScanLicense();
            AgentDeviceSettings deviceSettings = ServerApi.Settings.Device;
            // A one-time-scan license that already has a scan date skips all content work and
            // only reports zero pending.
            bool scanLicenseDone = one_time_scan_license && deviceSettings.LastScanDate != null; // проверка перед процессом онлайн, т.к. при нормальной работе просто прерывается - потребляет ресурсы
            bool fastScan = scanLicenseDone;
            // Changed filters are applied once before the batch loop, and the Active callback lets
            // that work stop early; a finished one-time scan skips this step too.
            if ( !fastScan)
            AgentGlobal.ContentSearchQueue.ProcessChangedFilters(() => this.Active);
            while (true)
            {
                if (!Active) { return; }
                if (!fastScan)
                {
                    AgentGlobal.Logger(EActType.Backup)?.Clear();
                    try
                    {
                        AgentGlobal.Logger(EActType.Backup)?.StartSubAction("Processing content");
                        List<Queues.DeviceFile> files = AgentGlobal.ContentSearchQueue.GetFilesToProcess(out var filters);
                        // The count reported excludes the batch being taken: 1200 queued with 200
                        // taken reports 1000.
                        int pendingCount = AgentGlobal.ContentSearchQueue.PendingCount - files.Count;
                        AgentGlobal.ProgressSender.SetContentPendingCount(pendingCount);
                        // Breaking here still runs the outer finally, so the sub-action is
                        // committed and written to the log even when nothing was processed.
                        if (files.Count == 0) { break; }
                        AgentGlobal.Log.AddIterationOperLine(this, false, string.Format("Processing content of {0} files by {1} filters ({2} in queue) ....", files.Count, filters.Count, FormatPendingCount(pendingCount)), LogProcessName);
                        List<AgentFileContentEntry> entries;
                        Dictionary<int, FileParseResult> parseResults;

                        long crashEpisodeTime = DateTime.Now.Ticks;
                        // The batch's file ids are stored under this tick value before parsing and
                        // removed by the same value in the finally, so the record is dropped
                        // whether ProcessFiles returns or throws.
                        ContentCrashesHelper.PutContentCrashes(files.Select((f) => f.Id), crashEpisodeTime);
                        try
                        {
                            entries = AgentGlobal.ContentSearchQueue.ProcessFiles(files, filters, out parseResults, false);
                        }
                        finally
                        {
                            ContentCrashesHelper.RemoveContentCrashes(crashEpisodeTime);
                        }


                        // Finishing runs only after ProcessFiles has returned; an exception from
                        // it skips this step and leaves InternalDo through the outer finally.
                        AgentGlobal.ContentSearchQueue.ProcessFilesFinish(files, filters, entries, parseResults);
                        AgentGlobal.Log.AddIterationOperLine(this, true, string.Format("Processing content of {0} files by {1} filters Ok => found {2} entries, {3} files in queue", files.Count, filters.Count, entries.Count, FormatPendingCount(pendingCount)), LogProcessName);
                        // A short pause separates one batch from the next.
                        Thread.Sleep(500);
                    }
                    finally
                    {
                        AgentGlobal.Logger(EActType.Backup)?.CommitSubAction();
                        AgentGlobal.Logger(EActType.Backup)?.WriteToLog(AgentGlobal.Log);
                    }
                }
                else
                {
                    // A finished one-time scan reports no pending content and ends the call on its
                    // first pass.
                    AgentGlobal.ProgressSender.SetContentPendingCount(0);
                    break;
                }
            }

        }

        protected override string LogProcessName => "cntn";

    }
}
