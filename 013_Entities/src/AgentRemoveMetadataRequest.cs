/*
 * Request carrying a device id, a server count, a local count and a raw byte payload; Data stays
 * null until a caller assigns it.
 */
using System;

namespace Entities
{
    public class AgentRemoveMetadataRequest
    {
        public AgentRemoveMetadataRequest()
        {
            this.DeviceId = -1;
            this.Data = null;
            this.ServerCount = 0;
            this.LocalCount = 0;
        }

        public Int32 DeviceId { get; set; }
        public Int32 ServerCount { get; set; }
        public Int32 LocalCount { get; set; }
        public Byte[] Data { get; set; }
    }
}
