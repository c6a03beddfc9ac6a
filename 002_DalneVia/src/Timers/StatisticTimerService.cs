using System;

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

        protected override void InternalDo()
        {
            throw new NotImplementedException("see issue 6");
        }
    }
}
