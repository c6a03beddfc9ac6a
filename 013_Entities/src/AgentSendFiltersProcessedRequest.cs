/*
 * Lists the filter ids a device reports as processed; FilterIds starts null, not empty, and
 * DeviceId at -1.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentSendFiltersProcessedRequest
    {
        public AgentSendFiltersProcessedRequest()
        {
            DeviceId = -1;
            FilterIds = null;
        }

        public Int32 DeviceId { get; set; }
        public List<Int32> FilterIds { get; set; }
    }
}
