/*
 * Dictionary key that pairs a process name with a session id. Two keys are equal when both parts
 * match, and the name comparison is case-sensitive. The hash XORs both parts, so equal keys hash
 * alike.
 */
using System.Diagnostics;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("ProcessName={ProcessName}, SessionId={SessionId}")]
    public class EaseFilterProcessNameCacheKey
    {
        public EaseFilterProcessNameCacheKey()
        {
            ProcessName = "";
            SessionId = -1;
        }
        public override bool Equals(object obj)
        {
            EaseFilterProcessNameCacheKey i = (obj as EaseFilterProcessNameCacheKey);
            return (i.ProcessName == ProcessName) && (i.SessionId == SessionId);
        }

        public override int GetHashCode()
        {
            return ProcessName.GetHashCode() ^ SessionId.GetHashCode();
        }

        public string ProcessName { get; set; }
        public int SessionId { get; set; }
    }
}
