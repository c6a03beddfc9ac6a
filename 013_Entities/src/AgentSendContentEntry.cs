/*
 * Generic per-file content result: file id of type T, storage id and version, device and folder
 * ids, a parse result with an optional broken description, and the per-filter entries.
 * AgentSendContentEntryRequest encodes the Int32 form and decodes into the Guid form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("FileId={FileId}, AmazonFileId={AmazonFileId}, ParseResult={ParseResult}")]
    public class AgentSendContentEntry<T>
    {
        public AgentSendContentEntry()
        {
            FileId = default(T);
            AmazonFileId = String.Empty;
            AmazonVersion = String.Empty;
            DeviceId = -1;
            FolderId = -1;
            // Starts as Successful with a null BrokenDescription and an empty entry list.
            ParseResult = EFileParseResult.Successful;
            BrokenDescription = null;
            Entries = new List<AgentFileContentEntry>();
        }

        public T FileId { get; set; }
        public String AmazonFileId { get; set; }
        public String AmazonVersion { get; set; }
        public Int32 DeviceId { get; set; }
        public Int32 FolderId { get; set; }
        public EFileParseResult ParseResult { get; set; }
        public String BrokenDescription { get; set; }
        public List<AgentFileContentEntry> Entries { get; set; }
    }
}
