using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DalneVia.Helpers
{
    /// <summary>
    /// In-process read/write locks on file paths: any number of readers or one writer per file.
    /// Lock waits for a conflicting holder and, after LockTimeout, throws an IOException that names
    /// the holder's comment.
    /// </summary>
    public class FileLocker
    {
        private class LockItem
        {
            public int Readers;
            public bool Writer;
            public string Comment;
        }

        private static readonly TimeSpan LockTimeout = TimeSpan.FromMinutes(1);

        private readonly Dictionary<string, LockItem> items = new Dictionary<string, LockItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The full path, so a relative name and FileStream.Name find the same lock.
        /// </summary>
        private static string GetKey(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        public void Lock(string path, FileAccess access, string comment)
        {
            string key = GetKey(path);
            bool write = access != FileAccess.Read;
            DateTime deadline = DateTime.UtcNow + LockTimeout;
            lock (items)
            {
                LockItem item;
                while (items.TryGetValue(key, out item) && (item.Writer || (write && item.Readers > 0)))
                {
                    TimeSpan wait = deadline - DateTime.UtcNow;
                    if (wait <= TimeSpan.Zero)
                        throw new IOException(string.Format("File {0} is locked by {1}", path, item.Comment));
                    Monitor.Wait(items, wait);
                }
                if (item == null)
                {
                    item = new LockItem();
                    items.Add(key, item);
                }
                if (write)
                    item.Writer = true;
                else
                    item.Readers++;
                item.Comment = comment;
            }
        }

        public void Unlock(string path)
        {
            string key = GetKey(path);
            lock (items)
            {
                LockItem item;
                if (items.TryGetValue(key, out item))
                {
                    if (item.Writer)
                        item.Writer = false;
                    else
                        item.Readers--;
                    if (!item.Writer && item.Readers <= 0)
                        items.Remove(key);
                    Monitor.PulseAll(items);
                }
            }
        }

        /// <summary>
        /// Drops every lock, such as those left by an engine run that failed.
        /// </summary>
        public void Clear()
        {
            lock (items)
            {
                items.Clear();
                Monitor.PulseAll(items);
            }
        }
    }
}
