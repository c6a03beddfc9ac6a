using System.Collections.Generic;
using System.Diagnostics;

namespace DalneVia.Helpers
{
    public delegate void StandartWatcherHandler(List<StandartWatcherEvent> events);

    /// <summary>
    /// A file reported by the standard watcher: changed, or deleted when DeleteKey is set.
    /// </summary>
    [DebuggerDisplay("FileName={FileName}, DeleteKey={DeleteKey}")]
    public class StandartWatcherEvent
    {
        public StandartWatcherEvent(string fileName, bool deleteKey)
        {
            FileName = fileName;
            DeleteKey = deleteKey;
        }

        public string FileName { get; set; }
        public bool DeleteKey { get; set; }
    }
}
