/*
 * Request and answer shapes for fetching classifier rule files. The request adds a list of file
 * ids to the device request, and the answer returns items that pair a file id with its data and an
 * optional file kind.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentV2ClassifierRulesFilesRequest : AgentV2DeviceRequest
    {
        public AgentV2ClassifierRulesFilesRequest()
        {
            FileIds = new List<string>();
        }

        public List<string> FileIds { get; set; }

    }

    [DebuggerDisplay("FileId={FileId}, Data={Data}")]
    public class AgentV2ClassifierRulesFilesData
    {
        public AgentV2ClassifierRulesFilesData()
        {
            FileId = null;
            Data = "";
            FileKind = null;
        }

        public string FileId { get; set; }
        public string Data { get; set; }
        public EMonitorRuleFileKind? FileKind { get; set; }
    }

    public class AgentV2ClassifierRulesFilesAnswer
    {
        public AgentV2ClassifierRulesFilesAnswer ()
        {
            // Items stays null until filled, so readers must check it before iterating.
            Items = null;
        }

        public List<AgentV2ClassifierRulesFilesData> Items { get; set; }

    }
}
