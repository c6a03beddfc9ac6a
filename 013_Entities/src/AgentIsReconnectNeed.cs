/*
 * Request and answer pair asking whether the device with the given identifier needs to reconnect;
 * the answer is one flag.
 */
namespace Entities
{
    [System.Diagnostics.DebuggerDisplay("DeviceIdentifier={DeviceIdentifier}")]
    public class AgentIsReconnectNeedRequest
    {
        public string DeviceIdentifier { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("ReconnectNeed={ReconnectNeed}")]
    public class AgentIsReconnectNeedAnswer
    {
        public bool ReconnectNeed { get; set; }
    }
}
