/*
 * Pages through a device's files: the request gives a starting Guid and a page size, and the
 * response returns a list of file infos.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}, StartId={StartId}, PortionSize={PortionSize}")]
    public class AgentV2GetAllFilesRequest : AgentV2DeviceRequest
    {
        public AgentV2GetAllFilesRequest()
        {
            this.StartId = null;
            this.PortionSize = 0;
        }

        /// <summary>
        /// A null StartId is the default and stays distinct from every Guid value.
        /// </summary>
        public Guid? StartId { get; set; }
        public Int32 PortionSize { get; set; }
    }

    public class AgentV2GetAllFilesResponse
    {
        public AgentV2GetAllFilesResponse()
        {
            this.Items = new List<AgentFileInfo>();
        }

        public List<AgentFileInfo> Items { get; set; }
    }
}
