/*
 * Dictionary key that pairs a process id with a thread id. Equality needs both ids to match, and
 * the hash XORs them, so (1,2) and (2,1) share a hash but stay unequal.
 */
using System.Diagnostics;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("ProcessId={ProcessId}, ThreadId={ThreadId}")]
    public class EaseFilterProcessThreadKey
    {
        public EaseFilterProcessThreadKey()
        {
            ProcessId = 0;
            ThreadId = 0;
        }
        public override bool Equals(object obj)
        {
            EaseFilterProcessThreadKey i = (EaseFilterProcessThreadKey)obj;
            return (ProcessId == i.ProcessId) && (ThreadId == i.ThreadId);
        }

        public override int GetHashCode()
        {
            return ProcessId.GetHashCode() ^ ThreadId.GetHashCode();
        }

        public uint ProcessId { get; set; }
        public uint ThreadId { get; set; }
    }
}
