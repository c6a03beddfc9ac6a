using System;
using System.Collections.Generic;
using System.Diagnostics;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// One active rule trigger in ProtectionRuleCache, with the processes and file filters it
    /// applies to.
    /// </summary>
    [DebuggerDisplay("Id={Id}, Name={Name}, UserActionType={UserActionType}, Prevent={Prevent}")]
    public class ProtectionRuleCacheItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public EUserActionType UserActionType { get; set; }
        public bool Prevent { get; set; }
        /// <summary>
        /// Lower-cased channel process names.
        /// </summary>
        public HashSet<string> Processes { get; set; }
        public HashSet<int> ContentFilters { get; set; }
        public HashSet<string> Extensions { get; set; }
        public HashSet<ProtectionRuleFolder> Folders { get; set; }
    }

    /// <summary>
    /// A statistic channel as ProtectionRuleCache looks it up by process name.
    /// </summary>
    [DebuggerDisplay("ProcessName={ProcessName}, ProcessType={ProcessType}, IsSubService={IsSubService}")]
    public class ProtectionRuleChannelInfo
    {
        public string ProcessName { get; set; }
        public string HumanName { get; set; }
        public EProcessType ProcessType { get; set; }
        public bool IsSubService { get; set; }
        public ApplicationDataUploadPermission DataUploadPermission { get; set; }
    }

    /// <summary>
    /// The content entries one file has for one filter.
    /// </summary>
    [DebuggerDisplay("EntryCount={EntryCount}, UniqueEntryCount={UniqueEntryCount}")]
    public class FileStatisticFilterEntry
    {
        public int EntryCount { get; set; }
        public int UniqueEntryCount { get; set; }
    }

    /// <summary>
    /// Per-file content filters and encryption state, keyed by file name without regard to case;
    /// safe to use from several threads.
    /// </summary>
    public class ProtectionRuleFiltersCache
    {
        private class Item
        {
            public Dictionary<int, FileStatisticFilterEntry> Filters;
            public bool IsEncrypted;
        }

        /// <summary>
        /// When full, the cache is emptied before the next file is added.
        /// </summary>
        private const int MaxCount = 10000;

        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        public bool Find(string fileName, out Dictionary<int, FileStatisticFilterEntry> filters, out bool isEncrypted)
        {
            lock (items)
            {
                Item item;
                bool found = items.TryGetValue(fileName, out item);
                filters = found ? item.Filters : null;
                isEncrypted = found && item.IsEncrypted;
                return found;
            }
        }

        public void Update(string fileName, Dictionary<int, FileStatisticFilterEntry> filters, bool isEncrypted)
        {
            lock (items)
            {
                if (items.Count >= MaxCount && !items.ContainsKey(fileName))
                    items.Clear();
                items[fileName] = new Item { Filters = filters, IsEncrypted = isEncrypted };
            }
        }

        public void Delete(string fileName)
        {
            lock (items)
            {
                items.Remove(fileName);
            }
        }

        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }
    }
}
