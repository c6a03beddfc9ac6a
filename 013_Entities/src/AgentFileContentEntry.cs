/*
 * Records how one filter matched one file: entry and unique entry counts, matched text,
 * invalidated count, and processing and validation durations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("FileId={FileId}, FilterId={FilterId}, EntryCount={EntryCount}, UniqueEntryCount={UniqueEntryCount}")]
    public class AgentFileContentEntry
    {
        public AgentFileContentEntry()
        {
            Id = -1;
            FileId = -1;
            FilterId = -1;
            EntryCount = 0;
            UniqueEntryCount = 0;
            // MatchedData starts null rather than as an empty list.
            MatchedData = null;
            ProcessDuration = 0;
            InvalidateEntryCount = 0;
            ValidationDuration = 0;
        }

        public Int32 Id { get; set; }
        public Int32 FileId { get; set; }
        public Int32 FilterId { get; set; }
        /// <summary>
        /// AgentSendContentEntryRequest packs only FilterId, EntryCount and UniqueEntryCount; the
        /// other fields are not part of that byte format.
        /// </summary>
        public Int32 EntryCount { get; set; }
        public Int32 UniqueEntryCount { get; set; }        
        public List<String> MatchedData { get; set; }
        public Int64 ProcessDuration { get; set; }
        public Int32 InvalidateEntryCount { get; set; }
        public Int64 ValidationDuration { get; set; }
    }
}
