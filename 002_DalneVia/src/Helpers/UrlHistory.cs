using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Browser URL history reported by the driver service, kept for the watcher's events: per
    /// browser and session the pages in the order they were shown. A report may reach the agent up
    /// to delay milliseconds after the file event it belongs to.
    /// </summary>
    public class UrlHistory : IDisposable
    {
        private class UrlItem
        {
            public DateTime Time;
            public string Url;
        }

        private static readonly TimeSpan KeepTime = TimeSpan.FromMinutes(10);

        private readonly int delay;
        private readonly Dictionary<string, List<UrlItem>> items = new Dictionary<string, List<UrlItem>>();
        private Timer cleanTimer;

        public UrlHistory(int delay)
        {
            this.delay = delay;
            cleanTimer = new Timer(state => RemoveOld(), null, 60000, 60000);
        }

        private static string GetKey(string browser, long sessionId)
        {
            return Path.GetFileNameWithoutExtension(browser).ToLower() + "|" + sessionId;
        }

        /// <summary>
        /// time is a Windows file time.
        /// </summary>
        public void OnUrlChanged(string browser, uint sessionId, long time, string url)
        {
            var item = new UrlItem { Time = DateTime.FromFileTime(time), Url = url };
            lock (items)
            {
                List<UrlItem> list;
                if (!items.TryGetValue(GetKey(browser, sessionId), out list))
                {
                    list = new List<UrlItem>();
                    items.Add(GetKey(browser, sessionId), list);
                }
                int index = list.FindLastIndex(i => i.Time <= item.Time) + 1;
                list.Insert(index, item);
            }
        }

        /// <summary>
        /// The page the browser showed at the given time, null when none is known.
        /// </summary>
        public string FindUrl(string browser, int sessionId, DateTime time)
        {
            DateTime latest = time.AddMilliseconds(delay);
            lock (items)
            {
                List<UrlItem> list;
                if (!items.TryGetValue(GetKey(browser, sessionId), out list))
                {
                    return null;
                }
                UrlItem item = list.LastOrDefault(i => i.Time <= latest);
                return item != null ? item.Url : null;
            }
        }

        /// <summary>
        /// Pages older than KeepTime go, but the last one of each browser stays.
        /// </summary>
        private void RemoveOld()
        {
            DateTime oldest = DateTime.Now - KeepTime;
            lock (items)
            {
                foreach (List<UrlItem> list in items.Values)
                {
                    UrlItem last = list[list.Count - 1];
                    list.RemoveAll(i => i != last && i.Time < oldest);
                }
            }
        }

        public void Dispose()
        {
            if (cleanTimer != null)
            {
                cleanTimer.Dispose();
                cleanTimer = null;
            }
            lock (items)
            {
                items.Clear();
            }
        }
    }
}
