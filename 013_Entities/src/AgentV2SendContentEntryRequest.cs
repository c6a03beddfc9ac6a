/*
 * Reports content matches per file. Each file carries its id, a parse result with an optional
 * broken description, and one entry per filter with total and unique match counts. The request
 * sends these files for the inherited DeviceId, together with an array of filter type numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("FilterId={FilterId}, EntryCount={EntryCount}")]
    public class AgentV2ContentEntryItem
    {
        public AgentV2ContentEntryItem()
        {
            this.FilterId = -1;
            this.EntryCount = 0;
            this.UniqueEntryCount = 0;
        }

        public Int32 FilterId { get; set; }
        public Int32 EntryCount { get; set; }
        public Int32 UniqueEntryCount { get; set; }
    }

    [DebuggerDisplay("AmazonFileId={AmazonFileId}, ParseResult={ParseResult}")]
    public class AgentV2ContentEntryFile
    {
        public AgentV2ContentEntryFile()
        {
            AmazonFileId = "";
            // A new file entry counts as parsed successfully, with a null description and no
            // entries.
            ParseResult = EFileParseResult.Successful;
            BrokenDescription = null;
            Entries = new List<AgentV2ContentEntryItem>();
        }

        public String AmazonFileId { get; set; }
        public EFileParseResult ParseResult { get; set; }
        public String BrokenDescription { get; set; }
        public List<AgentV2ContentEntryItem> Entries { get; set; }
    }

    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentV2SendContentEntryRequest : AgentV2DeviceRequest
    {
        public AgentV2SendContentEntryRequest()
        {
            this.Files = new List<AgentV2ContentEntryFile>();
            // Every new request starts with this fixed list of four filter type numbers; a caller
            // must assign FilterTypesToUpdate to send a different set.
            this.FilterTypesToUpdate = new int[]
            {
                1,
                4,
                5,
                7,
            };
        }

        public List<AgentV2ContentEntryFile> Files { get; set; }
        public Int32[] FilterTypesToUpdate { get; set; }
    }
}
