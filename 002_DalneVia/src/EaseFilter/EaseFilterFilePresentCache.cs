/*
 * Tracks, for each file path, whether the file existed before and after a series of observed
 * operations, keyed by the lower-cased path while the item keeps the original spelling. Create,
 * change, delete, move and copy calls set the before and after flags. The first call for a path
 * decides PresentBefore, and later calls only change PresentAfter. Open calls add placeholder
 * entries, and any later create, change or delete replaces them with a real entry.
 * RemoveNonPresent prunes entries with no flag set, and GetItem returns null for unknown paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("FileName={FileName}, PresentBefore={PresentBefore}, PresentAfter={PresentAfter}")]
    public class EaseFilterFilePresentCacheItem
    {
        public EaseFilterFilePresentCacheItem()
        {
            FileName = "";
            ForOpen = false;
            PresentBefore = false;
            PresentAfter = false;
        }

        public string FileName { get; set; }
        public bool ForOpen { get; set; }
        public bool PresentBefore { get; set; }
        public bool PresentAfter { get; set; }
    }

    public class EaseFilterFilePresentCache
    {
        /// <summary>
        /// Keys are lower-cased paths, so lookups ignore case.
        /// </summary>
        private Dictionary<string, EaseFilterFilePresentCacheItem> items;

        public EaseFilterFilePresentCache()
        {
            items = new Dictionary<string, EaseFilterFilePresentCacheItem>();
        }

        public void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Builds a new dictionary because removing entries while enumerating the old one would
        /// throw. An entry survives if it is an open placeholder or existed before or after; for
        /// example, a file created and then deleted holds (false, false) and is dropped.
        /// </summary>
        public void RemoveNonPresent()
        {
            Dictionary<string, EaseFilterFilePresentCacheItem> newItems = new Dictionary<string, EaseFilterFilePresentCacheItem>();
            foreach (KeyValuePair<string, EaseFilterFilePresentCacheItem> kv in items)
            {
                if (kv.Value.ForOpen || kv.Value.PresentBefore || kv.Value.PresentAfter)
                {
                    newItems.Add(kv.Key, kv.Value);
                }
            }
            items = newItems;
        }

        /// <summary>
        /// Drops the key only when it is an open placeholder, so the caller's following lookup
        /// treats the path as unseen and records a fresh entry.
        /// </summary>
        private void RemoveForOpen(string key)
        {
            if (items.ContainsKey(key) && items[key].ForOpen)
            {
                items.Remove(key);
            }
        }
        
        /// <summary>
        /// An unseen path is recorded as absent before and present after. A known path keeps its
        /// PresentBefore and is marked present again, so delete followed by create gives (true,
        /// true).
        /// </summary>
        public void PutCreate(string fileName, bool canBeExist)
        {
            string fileNameLower = fileName.ToLower();
            RemoveForOpen(fileNameLower);
            if (items.ContainsKey(fileNameLower))
            {
                items[fileNameLower].PresentAfter = true;
            }
            else
            {
                items.Add(fileNameLower, new EaseFilterFilePresentCacheItem() { FileName = fileName, PresentBefore = false, PresentAfter = true });
            }
        }

        /// <summary>
        /// An unseen path is taken to have existed already, so both flags are set. A known path is
        /// only marked present after.
        /// </summary>
        public void PutChange(string fileName)
        {
            string fileNameLower = fileName.ToLower();
            RemoveForOpen(fileNameLower);
            if (items.ContainsKey(fileNameLower))
            {
                if (!items[fileNameLower].PresentAfter)
                {
                    items[fileNameLower].PresentAfter = true;
                }
            }
            else
            {
                items.Add(fileNameLower, new EaseFilterFilePresentCacheItem() { FileName = fileName, PresentBefore = true, PresentAfter = true });
            }
        }

        /// <summary>
        /// An unseen path is recorded as existing before and gone after. Create followed by delete
        /// leaves (false, false), which RemoveNonPresent later prunes.
        /// </summary>
        public void PutDelete(string fileName)
        {
            string fileNameLower = fileName.ToLower();
            RemoveForOpen(fileNameLower);
            if (items.ContainsKey(fileNameLower))
            {
                items[fileNameLower].PresentAfter = false;
            }
            else
            {
                items.Add(fileNameLower, new EaseFilterFilePresentCacheItem() { FileName = fileName, PresentBefore = true, PresentAfter = false });
            }
        }

        /// <summary>
        /// A move is recorded as a delete of the source followed by a create of the target.
        /// </summary>
        public void PutMove(string oldFileName, string newFileName)
        {
            PutDelete(oldFileName);
            PutCreate(newFileName, true);
        }

        /// <summary>
        /// A copy leaves the source present by recording it as a change, and records the target as
        /// created.
        /// </summary>
        public void PutCopy(string oldFileName, string newFileName)
        {
            PutChange(oldFileName);
            PutCreate(newFileName, true);
        }

        /// <summary>
        /// Adds a placeholder with both flags false only when the path is unknown; existing
        /// entries, including real ones, are left as they are.
        /// </summary>
        public void PutOpen(string fileName)
        {
            string fileNameLower = fileName.ToLower();
            if (items.ContainsKey(fileNameLower) == false)
            {
                items.Add(fileNameLower, new EaseFilterFilePresentCacheItem() { FileName = fileName, ForOpen = true });
            }
        }

        public EaseFilterFilePresentCacheItem GetItem(string fileName)
        {
            string fileNameLower = fileName.ToLower();
            if (items.ContainsKey(fileNameLower) == false)
            {
                return null;
            }
            return items[fileNameLower];
        }

        public void RemoveItem(string fileName)
        {
            string fileNameLower = fileName.ToLower();
            if (items.ContainsKey(fileNameLower))
            {
                items.Remove(fileNameLower);
            }
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }
    }
}
