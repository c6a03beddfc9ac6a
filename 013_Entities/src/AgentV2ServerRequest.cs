/*
 * Shapes for a list of server requests, each with an id, a type and text, and for posting results
 * back inside a device request. Each result has a request id, a success flag, text and optional
 * bytes.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, RequestType={RequestType}, Text={Text}")]
    public class AgentServerRequest
    {
        public AgentServerRequest()
        {
            Id = -1;
            RequestType = EServerRequestType.SQL;
            Text = "";
        }

        public int Id { get; set; }
        public EServerRequestType RequestType { get; set; }
        public string Text { get; set; }

    }

    public class AgentServerRequestsResponseMessage : AgentResponseMessage
    {
        public AgentServerRequestsResponseMessage()
        {
            // Requests starts as an empty list, so it can be iterated without a null check.
            Requests = new List<AgentServerRequest>();
        }

        public List<AgentServerRequest> Requests { get; set; }
    }

    [DebuggerDisplay("RequestId={RequestId}, Succesful={Succesful}, Text={Text}")]
    public class AgentServerRequestResult
    {
        public AgentServerRequestResult()
        {
            // RequestId starts at -1, the same starting value as AgentServerRequest.Id, and Data
            // stays null until bytes are assigned.
            RequestId = -1;
            Succesful = false;
            Text = "";
            Data = null;
        }

        public int RequestId { get; set; }
        public bool Succesful { get; set; }
        public string Text { get; set; }
        public byte[] Data { get; set; }
    }

    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentV2ServerRequestResultRequest : AgentV2DeviceRequest
    {
        public AgentV2ServerRequestResultRequest()
        {
            Results = new List<AgentServerRequestResult>();
        }

        public List<AgentServerRequestResult> Results { get; set; }
    }
}
