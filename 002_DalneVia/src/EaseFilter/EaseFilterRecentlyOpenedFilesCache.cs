/*
 * Remembers recently opened file paths, grouped by lowercased leaf name, so Find can report a
 * different path with the same leaf name opened within the last OpenDelay milliseconds. Update
 * adds a path or refreshes its time. At most once per GarbageDelay milliseconds, Update also
 * prunes stale entries and empty groups. Update and Find lock on dict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DalneVia.EaseFilter
{
    public class EaseFilterRecentlyOpenedFilesCache
    {
        /// <summary>
        /// Both delays are in milliseconds.
        /// </summary>
        public const int OpenDelay = 1000;
        public const int GarbageDelay = 5000;

        private Dictionary<string, LinkedList<EaseFilterRecentlyOpenedFile>> dict;
        private DateTime garbageTime;

        public EaseFilterRecentlyOpenedFilesCache()
        {
            dict = new Dictionary<string, LinkedList<EaseFilterRecentlyOpenedFile>>();
            // MinValue makes the first Update run a prune immediately.
            garbageTime = DateTime.MinValue;
        }

        private void Garbage()
        {
            if (dict.Count == 0)
            {
                return;
            }

            DateTime garbageTimeThreshhold = DateTime.Now;
            List<string> removeKeys = new List<string>();

            foreach(var item in dict)
            {
                // Prunes from the front and stops at the first entry still within OpenDelay. A
                // refreshed entry keeps its position, so any entries behind it stay until it
                // expires.
                while(item.Value.First != null && item.Value.First.Value.OpenTime.AddMilliseconds(OpenDelay) < garbageTimeThreshhold)
                {
                    item.Value.RemoveFirst();
                }
                if (item.Value.First == null)
                {
                    removeKeys.Add(item.Key);
                }
            }

            foreach(string key in removeKeys)
            {
                dict.Remove(key);
            }
        }

        public void Update(string fileName)
        {
            string key = Path.GetFileName(fileName).ToLower();
            
            lock (dict)
            {
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new LinkedList<EaseFilterRecentlyOpenedFile>());
                }

                // Matches the full path case-insensitively, so "C:\A\x.txt" and "c:\a\X.TXT" share
                // one entry.
                EaseFilterRecentlyOpenedFile item = dict[key].Where(i => i.FileName.ToLower() == fileName.ToLower()).FirstOrDefault();
                if (item == null)
                {
                    item = new EaseFilterRecentlyOpenedFile { FileName = fileName };
                    dict[key].AddLast(item);
                }
                item.OpenTime = DateTime.Now;
                if (garbageTime.AddMilliseconds(GarbageDelay) < DateTime.Now)
                {
                    Garbage();
                    garbageTime = DateTime.Now;
                }
            }
        }

        public bool Find(string fileName, out string oldFileName)
        {
            oldFileName = null;
            string key = Path.GetFileName(fileName).ToLower();

            DateTime now = DateTime.Now;

            lock (dict)
            {
                if (dict.ContainsKey(key))
                {
                    LinkedListNode<EaseFilterRecentlyOpenedFile> node = dict[key].Last;
                    while (node != null)
                    {
                        if (node.Value.OpenTime.AddMilliseconds(OpenDelay) > now && 
                            node.Value.FileName.ToLower() != fileName.ToLower())
                        {
                            oldFileName = node.Value.FileName;
                            return true;
                        }
                        node = node.Previous;
                    }
                }
                return false;
            }
        }
    }
}
