/*
 * Device request that asks about a set of files by their string ids; the list starts empty.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentV2GetFilesInfoRequest:AgentV2DeviceRequest
    {
        public AgentV2GetFilesInfoRequest()
        {
            this.AmazonIds = new List<String>();
        }

        public List<String> AmazonIds { get; set; }
    }
}
