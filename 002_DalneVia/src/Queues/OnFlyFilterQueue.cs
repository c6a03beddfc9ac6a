using System;
using DalneVia.EaseFilter;

namespace DalneVia.Queues
{
    /// <summary>
    /// On-the-fly content markers of new files, collected from watcher events.
    /// </summary>
    public class OnFlyFilterQueue
    {
        public void Prepare()
        {
            throw new NotImplementedException("see issue 8");
        }

        public void ProcessNewFiles()
        {
            throw new NotImplementedException("see issue 8");
        }

        public void ProcessWatcherEvent(EaseFilterEventInfo info)
        {
            throw new NotImplementedException("see issue 8");
        }
    }
}
