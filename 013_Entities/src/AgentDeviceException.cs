/*
 * Reports an exception from an agent device, adding its time, type, message, details and device id
 * to the inherited credentials. Defaults are DateTime.MinValue, empty strings and DeviceId -1.
 */
using System;

namespace Entities
{
    public class AgentDeviceException : AgentCredentialsRequest
    {
        public AgentDeviceException()
            : base()
        {
            DateTime = DateTime.MinValue;
            Type = String.Empty;
            Message = string.Empty;
            Details = string.Empty;
	        DeviceId = -1;
        }
        public DateTime DateTime { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public int DeviceId { get; set; }
    }
}
