/*
 * Tracks, per lowercased process name and session id, a map from handle values to file names and
 * tries to attach a full path to each name. Each Update builds a fresh map with BuildNewHandles
 * from the given handle-to-name pairs. A name without an extension takes the extension of the
 * given full path. Full paths from the previous map carry over where the handle and name match.
 * The given full path is attached to one entry whose name equals its leaf name. GetHandles returns
 * the stored map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("FileName={FileName}, FullFileName={FullFileName}")]
    public class EaseFilterSaveAsCacheItem
    {
        public EaseFilterSaveAsCacheItem()
        {
            FileName = "";
            FullFileName = "";
        }

        public string FileName { get; set; }
        public string FullFileName { get; set; }
    }

    public class EaseFilterSaveAsCache
    {
        /// <summary>
        /// Outer key is process name plus session; inner key is a handle value mapped to its file
        /// name and any known full path.
        /// </summary>
        public Dictionary<EaseFilterProcessNameCacheKey, Dictionary<IntPtr, EaseFilterSaveAsCacheItem>> items;

        public EaseFilterSaveAsCache()
        {
            items = new Dictionary<EaseFilterProcessNameCacheKey, Dictionary<IntPtr, EaseFilterSaveAsCacheItem>>();
        }

        public void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Adds the full path's extension only when fileName has none. For example, "report" with
        /// "c:\x\report.docx" gives "report.docx", while "report.txt" is returned unchanged.
        /// </summary>
        public static string CheckExtension(string fileName, string fullFileName)
        {
            string fileNameExtension = Path.GetExtension(fileName);
            if (String.IsNullOrEmpty(fileNameExtension))
            {
                string fullFileNameExtension = Path.GetExtension(fullFileName);
                if (!String.IsNullOrEmpty(fullFileNameExtension))
                {
                    return fileName + fullFileNameExtension;
                }
            }
            return fileName;
        }

        private Dictionary<IntPtr, EaseFilterSaveAsCacheItem> BuildNewHandles(
	        Dictionary<IntPtr, EaseFilterSaveAsCacheItem> oldHandles,
	        Dictionary<IntPtr, string> handles, 
	        string fullFileName)
        {
            Dictionary<IntPtr, EaseFilterSaveAsCacheItem> newHandles = new Dictionary<IntPtr, EaseFilterSaveAsCacheItem>();
            foreach (var pair in handles)
            {
                // Every new item starts with an empty FullFileName, which the later steps fill in.
                newHandles.Add(pair.Key, new EaseFilterSaveAsCacheItem { FileName = CheckExtension(pair.Value, fullFileName) });
            }

            if (oldHandles != null)
            {
                foreach (var pair in oldHandles)
                {
                    // A full path carries over only for the same handle with a case-insensitively
                    // equal name, so a handle now naming another file loses the old path.
                    if (newHandles.ContainsKey(pair.Key) &&
                        newHandles[pair.Key].FileName.ToLower() == pair.Value.FileName.ToLower() &&
                        String.IsNullOrEmpty(newHandles[pair.Key].FullFileName))
                    {
                        newHandles[pair.Key].FullFileName = pair.Value.FullFileName;
                    }
                }
            }

            // Prefers an entry that has no full path yet. Only if none exists is the first name
            // match in enumeration order overwritten, and at most one entry receives the path.
            if (!String.IsNullOrEmpty(fullFileName))
            {
                string fullFileNameName = Path.GetFileName(fullFileName).ToLower();
                bool found = false;
                foreach (var pair in newHandles)
                {
                    if (pair.Value.FileName.ToLower() == fullFileNameName && String.IsNullOrEmpty(pair.Value.FullFileName))
                    {
                        pair.Value.FullFileName = fullFileName;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    foreach (var pair in newHandles)
                    {
                        if (pair.Value.FileName.ToLower() == fullFileNameName)
                        {
                            pair.Value.FullFileName = fullFileName;
                            break;
                        }
                    }
                }
            }

            return newHandles;
        }

        public void Update(string processName, int sessionId, Dictionary<IntPtr, string> handles, string fileName = null)
        {
            // A null handle map leaves the cache untouched.
            if (handles == null)
            {
                return;
            }

            // Lowercasing the process name makes lookups case-insensitive; a null processName
            // throws here.
            EaseFilterProcessNameCacheKey key = new EaseFilterProcessNameCacheKey { ProcessName = processName.ToLower(), SessionId = sessionId };
            Dictionary <IntPtr, EaseFilterSaveAsCacheItem> oldHandles = items.ContainsKey(key) ? items[key] : null;
            Dictionary<IntPtr, EaseFilterSaveAsCacheItem> newHandles = BuildNewHandles(oldHandles, handles, fileName);
            if (!items.ContainsKey(key))
            {
                items.Add(key, newHandles);
            }
            else
            {
                // The previous map is replaced wholesale, so handles missing from the new set are
                // dropped.
                items[key] = newHandles;
            }
        }

        public bool GetHandles(string processName, int sessionId, out Dictionary<IntPtr, EaseFilterSaveAsCacheItem> handles)
        {
            EaseFilterProcessNameCacheKey key = new EaseFilterProcessNameCacheKey { ProcessName = processName.ToLower(), SessionId = sessionId };
            if (items.ContainsKey(key))
            {
                // Returns the stored dictionary itself, so changes the caller makes to it show up
                // in the cache.
                handles = items[key];
                return true;
            }
            else
            {
                handles = null;
                return false;
            }
        }
    }
}
