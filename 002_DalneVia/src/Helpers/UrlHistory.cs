using System;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Browser URL history reported by the driver service, kept for the watcher's events.
    /// </summary>
    public class UrlHistory : IDisposable
    {
        public UrlHistory(int delay)
        {
            throw new NotImplementedException("see issue 6");
        }

        public void OnUrlChanged(string browser, uint sessionId, long time, string url)
        {
            throw new NotImplementedException("see issue 6");
        }

        public void Dispose()
        {
            throw new NotImplementedException("see issue 6");
        }
    }
}
