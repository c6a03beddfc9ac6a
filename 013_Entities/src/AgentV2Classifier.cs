/*
 * Holds one classifier's settings. There are separate fields for rule, file extension and folder
 * path matching, plus compound groups combined under an optional root logical operator. Most
 * members start empty, false or null, and lists start empty rather than null. ContainsExtension
 * answers case-insensitive extension lookups from a set it builds once from Extensions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("Id={Id}, Name={Name}, Type={Type}, Active={Active}")]
    public class AgentV2Classifier
    {
        public AgentV2Classifier()
        {
            Id = -1;
            Name = "";
            Active = false;
            Type = EMonitorFilterType.ByContent;
            IsSensitive = false;
            IsTemplate = false;
            RulesMatch = null;

            FileSourceType = null;
            Process = "";

            CompoundRootLogicalOperator = null;

            //These are classifier by rules
            Rules = new List<AgentV2ClassifierRule>();

            //These are classifier by file extension
            Extensions = new List<string>();

            //These are classifier by folder path
            FolderPath = null;
            FolderName = null;

            CountUniqueEntries = false;
            CompoundGroups = new List<AgentV2ClassifierCompoundGroup>();

            Processed = false;

            extensionSet = null;
        }

        /// <summary>
        /// Lazy cache for ContainsExtension. It is null until the first call and is never rebuilt,
        /// so later edits to Extensions are not seen.
        /// </summary>
        private HashSet<string> extensionSet;

        public int Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public EMonitorFilterType Type { get; set; }
        public bool IsSensitive { get; set; }
        public bool IsTemplate { get; set; }
        public EMonitorFilterMatch? RulesMatch { get; set; }


        public EFileSourceType? FileSourceType { get; set; }
        public string Process { get; set; }

        public ECompoundLogicalOperator? CompoundRootLogicalOperator { get; set; }

        public List<AgentV2ClassifierRule> Rules { get; set; }

        public List<string> Extensions { get; set; }

        public string[] FolderPath { get; set; }

        public string FolderName { get; set; }

        public bool CountUniqueEntries { get; set; }

        public List<AgentV2ClassifierCompoundGroup> CompoundGroups { get; set; }

        /// <summary>
        /// Processed starts false, and nothing in this class sets it.
        /// </summary>
        public bool Processed { get; set; }

        /// <summary>
        /// Builds the set on first use by lowercasing each entry and adding a leading dot when one
        /// is missing; for example, Extensions ["PDF", ".Docx"] gives {".pdf", ".docx"}. The
        /// argument is only lowercased, so it must carry its own dot: ".PDF" matches but "pdf" does
        /// not. A null Extensions list, a null entry or a null value throws.
        /// </summary>
        public bool ContainsExtension(string value)
        {
            if (extensionSet == null)
            {
                extensionSet = new HashSet<string>();

                foreach (string s in Extensions)
                {
                    string work = s.ToLower();
                    if (!work.StartsWith("."))
                    {
                        work = "." + work;
                    }
                    extensionSet.Add(work);
                }
            }

            return extensionSet.Contains(value.ToLower());
        }
    }
}
