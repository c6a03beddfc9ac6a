/*
 * Folder counterpart of the file paging request: an optional int StartId and a portion size go
 * out, and a list of folder infos comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}, StartId={StartId}, PortionSize={PortionSize}")]
    public class AgentV2GetAllFoldersRequest : AgentV2DeviceRequest
    {
        public AgentV2GetAllFoldersRequest()
        {
            this.StartId = null;
            this.PortionSize = 0;
        }

        /// <summary>
        /// StartId here is a nullable int, not a Guid, and defaults to null; PortionSize defaults
        /// to 0.
        /// </summary>
        public Int32? StartId { get; set; }
        public Int32 PortionSize { get; set; }
    }

    public class AgentV2GetAllFoldersResponse
    {
        public AgentV2GetAllFoldersResponse()
        {
            this.Items = new List<AgentFolderInfo>();
        }

        public List<AgentFolderInfo> Items { get; set; }
    }
}
