/*
 * Request for a device's on-fly entries, carrying a start id, a portion size and the filter types.
 * Each entry pairs a file id with a list of filter ids.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}, StartAmazonId={StartAmazonId}, PortionSize={PortionSize}")]
    public class AgentV2GetAllOnFlyEntriesRequest : AgentV2DeviceRequest
    {
        public AgentV2GetAllOnFlyEntriesRequest()
        {
            StartAmazonId = null;
            PortionSize = 0;
            // FilterTypes defaults to 4 and 5 unless the caller replaces it.
            FilterTypes = new int[] { 0x04, 0x05 };
        }

        public string StartAmazonId { get; set; }
        public int PortionSize { get; set; }
        public int[] FilterTypes { get; set; }
    }

    [DebuggerDisplay("AmazonFileId={AmazonFileId}")]
    public class AgentV2OnFlyEntries
    {
        public AgentV2OnFlyEntries ()
        {
            AmazonFileId = null;
            FilterIds = null;
        }

        public string AmazonFileId { get; set; }
        public List<int> FilterIds { get; set; }
    }
}
