using System;
using System.Collections.Generic;
using DalneVia.EaseFilter;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Writes the watcher events that count as statistics to the statistic files in the log
    /// folder.
    /// </summary>
    public class FileStatisticLogger
    {
        public void AddWatcherEvent(EaseFilterEventInfo info)
        {
            throw new NotImplementedException("see issue 6");
        }

        public List<string> GetOldFiles(bool withCurrent)
        {
            throw new NotImplementedException("see issue 6");
        }

        public void DisposeFile()
        {
            throw new NotImplementedException("see issue 6");
        }
    }
}
