/*
 * Describes one content filter sent to agents: match mode, scope by device, folder or process,
 * sensitivity, file source type, and its rule and extension lists. ContainsExtension answers
 * extension lookups from a lowercase, dot-prefixed set built lazily from Extensions on first use.
 * Defaults leave the filter inactive and unprocessed, with Id -1, null scope values and empty
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("Id={Id}, Name={Name}, FilterType={FilterType}, Active={Active}")]
    public class AgentContentFilter
    {
        public AgentContentFilter()
        {
            Id = -1;
            Name = String.Empty;
            FilterType = EMonitorFilterType.ByContent;
            Match = EMonitorFilterMatch.AllRules;
            DeviceId = null;
            FolderName = null;
            ProcessName = null;
            Active = false;
            SensitiveType = EMonitorFilterSensitiveType.NoSensitive;
            FileSourceType = EFileSourceType.DropBox;
            Rules = new List<AgentContentFilterRule>();
            Extensions = new List<AgentContentFilterExtension>();
            IsPrimaryForEncryption = false;
            CountUniqueEntries = false;
            Processed = false;
            extensionSet = null;
        }

        public Int32 Id { get; set; }
        public String Name { get; set; }
        public EMonitorFilterType FilterType { get; set; }
        public EMonitorFilterMatch Match { get; set; }
        public Int32? DeviceId { get; set; }
        public String FolderName { get; set; }
        public String ProcessName { get; set; }
        public bool Active { get; set; }
        public EMonitorFilterSensitiveType SensitiveType { get; set; }
        public EFileSourceType FileSourceType { get; set; }
        public bool IsPrimaryForEncryption { get; set; }
        public bool CountUniqueEntries { get; set; }

        /// <summary>
        /// Cache for ContainsExtension; null means the set has not been built yet.
        /// </summary>
        private HashSet<String> extensionSet;
        /// <summary>
        /// Example: extensions with Text "PDF" and ".Docx" give the set {".pdf", ".docx"};
        /// ContainsExtension(".PDF") is true but ContainsExtension("pdf") is false, because only
        /// the stored entries get a dot added, not the value being looked up.
        /// </summary>
        public bool ContainsExtension(string value) {
            // The set is built once from Extensions as they stand at the first call; later edits
            // to the list are not seen by it.
            if (extensionSet == null) {
                extensionSet = new HashSet<string>();
                foreach (AgentContentFilterExtension extension in Extensions) {
                    var val = extension.Text.ToLower();
                    if (!val.StartsWith("."))
                        val = "." + val;
                    extensionSet.Add(val);
                }
            }
            return extensionSet.Contains(value.ToLower());
        }

        public bool Processed { get; set; }

        public List<AgentContentFilterRule> Rules { get; set; }
        public List<AgentContentFilterExtension> Extensions { get; set; }
    }
}
