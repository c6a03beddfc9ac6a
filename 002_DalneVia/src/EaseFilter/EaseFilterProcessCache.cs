/*
 * Caches process name and session id per process id, so the process list is enumerated only the
 * first time an id is requested. An id with no running process still gets an entry with an empty
 * name and session -1, and later calls return that same entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("ProcessName={ProcessName}, SessionId={SessionId}")]
    public class EaseFilterProcessData
    {
        public EaseFilterProcessData()
        {
            ProcessName = "";
            SessionId = -1;
        }
        public string ProcessName { get; set; }
        public int SessionId { get; set; }
    }

    public class EaseFilterProcessCache
    {
        private Dictionary<uint, EaseFilterProcessData> items;

        public EaseFilterProcessCache()
        {
            items = new Dictionary<uint, EaseFilterProcessData>();
        }

        public void Clear()
        {
            items.Clear();
        }

        public EaseFilterProcessData GetProcessData(uint id)
        {
            if (items.ContainsKey(id) == false)
            {
                EaseFilterProcessData p = new EaseFilterProcessData();
                // Enumerates every process and compares each id with the requested id cast to int.
                Process process = Process.GetProcesses().Where(_ => _.Id == (int)id).FirstOrDefault();
                if (process != null)
                {
                    p.ProcessName = process.ProcessName;
                    p.SessionId = process.SessionId;
                }
                items.Add(id, p);
                return p;
            }
            return items[id];
        }
    }
}
