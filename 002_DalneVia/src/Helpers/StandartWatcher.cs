using System;
using DalneVia.EaseFilter;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Watches the discovery folders with the system watcher and hands the changed files on in
    /// batches.
    /// </summary>
    public class StandartWatcher
    {
        public EaseFilterSettings Settings { get; set; }

        public StandartWatcherHandler OnEvents { get; set; }

        public Action<Exception> OnException { get; set; }

        public void Start()
        {
            throw new NotImplementedException("see issue 7");
        }

        public void Stop()
        {
            throw new NotImplementedException("see issue 7");
        }
    }
}
