using System;
using System.IO;
using System.Net;
using DalneVia.Common;
using DalneVia.Helpers;
using Entities;

namespace DalneVia.Timers
{
    /// <summary>
    /// Uploads the statistic files written by FileStatisticLogger.
    /// </summary>
    public class StatisticTimerService : TimerServiceBase
    {
        private string folder;

        public StatisticTimerService(string folder)
        {
            this.folder = folder;
        }

        protected override string LogProcessName
        {
            get { return "stat"; }
        }

        /// <summary>
        /// Each uploaded file is deleted. Offline, or while the server has asked to wait, the
        /// files stay; a server that declines for its queue sets that wait.
        /// </summary>
        protected override void InternalDo()
        {
            if (AgentGlobal.OfflineMode || DateTime.Now < ServerApi.StatisticLockTime)
            {
                return;
            }
            foreach (string fileName in AgentGlobal.StatisticLogger.GetOldFiles(true))
            {
                if (!Active)
                {
                    return;
                }
                string path = Path.Combine(folder, fileName);
                var request = new AgentSendStatisticRequest { DeviceId = ServerApi.DeviceId, FileName = fileName, Data = File.ReadAllBytes(path) };
                try
                {
                    ServerApi.UploadFileStatistic(request);
                }
                catch (WebException ex)
                {
                    int lockDuration;
                    if (!ServerApi.IsQueueDecline(ex, out lockDuration))
                    {
                        throw;
                    }
                    ServerApi.SetStatisticLockTime(lockDuration);
                    AgentGlobal.Log.AddLine($"Statistic upload declined by the server, next attempt in {lockDuration} s", LogProcessName);
                    return;
                }
                File.Delete(path);
                AgentGlobal.Log.AddLine($"Statistic file {fileName} uploaded, {request.Data.Length} bytes", LogProcessName);
            }
        }
    }
}
