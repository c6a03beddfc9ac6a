/*
 * Caches a string value per lower-cased process name and session id, and treats each entry as
 * valid for half a second after it was stored. GetSubservice returns false with a null value when
 * an entry is missing or older than that. UpdateSubservice stores or refreshes the value and
 * resets its timestamp to now.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("Value={Value}, GettingTime={GettingTime}")]
    public class EaseFilterSubserviceCacheItem
    {
        public EaseFilterSubserviceCacheItem()
        {
            Value = "";
            GettingTime = new DateTime();
        }
        public string Value { get; set; }
        public DateTime GettingTime { get; set; }
    }

    public class EaseFilterSubserviceCache
    {
        private Dictionary<EaseFilterProcessNameCacheKey, EaseFilterSubserviceCacheItem> items;

        public EaseFilterSubserviceCache()
        {
            items = new Dictionary<EaseFilterProcessNameCacheKey, EaseFilterSubserviceCacheItem>();
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool GetSubservice(string processName, int sessionId, out string value)
        {
            // Lower-casing the name here and in UpdateSubservice makes lookups ignore the case of
            // the process name.
            EaseFilterProcessNameCacheKey key = new EaseFilterProcessNameCacheKey() { ProcessName = processName.ToLower(), SessionId = sessionId };
            // An entry stored at 10:00:00.000 is returned up to 10:00:00.500 inclusive and misses
            // after that until refreshed. Stale entries stay in the dictionary.
            if (items.ContainsKey(key) && (items[key].GettingTime.AddMilliseconds(500) >= DateTime.Now))
            {
                value = items[key].Value;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public void UpdateSubservice(string processName, int sessionId, string value)
        {
            EaseFilterProcessNameCacheKey key = new EaseFilterProcessNameCacheKey() { ProcessName = processName.ToLower(), SessionId = sessionId };
            if (items.ContainsKey(key))
            {
                items[key].Value = value;
                items[key].GettingTime = DateTime.Now;
            }
            else
            {
                items.Add(key, new EaseFilterSubserviceCacheItem() { Value = value, GettingTime = DateTime.Now });
            }
        }
    }
}
