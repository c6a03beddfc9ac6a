/*
 * Request that carries a file name and the file's raw bytes from a device, tagged with a version
 * number; Version starts at 0 and Data at null.
 */
using System;

namespace Entities
{
    public class AgentSendStatisticRequest
    {
        public AgentSendStatisticRequest()
        {
            this.Version = 0;
            this.DeviceId = -1;

            this.FileName = "";
            this.Data = null;
        }

        public Int32 Version { get; set; }
        public Int32 DeviceId { get; set; }
        public String FileName { get; set; }
        public Byte[] Data { get; set; }
    }
}
