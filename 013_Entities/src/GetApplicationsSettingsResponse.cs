/*
 * Response listing per-process application settings; the constructor marks it successful and keeps
 * the given list reference, which only the class can replace afterwards.
 */
using System.Collections.Generic;

namespace Entities
{
    public class GetApplicationsSettingsResponse : AgentResponseMessage
    {
        public List<ProcessSetting> Processes { get; private set; }

        public GetApplicationsSettingsResponse(List<ProcessSetting> processes)
            : base()
        {
            Success = true;
            Processes = processes;
        }
        public class ProcessSetting
        {
            public string ProcessName { get; set; }

            /// <summary>
            /// DecryptPattern and DataUploadPermission are plain ints here, not the enum types
            /// AgentStatisticChannel uses.
            /// </summary>
            public int DecryptPattern { get; set; }

            public int DataUploadPermission { get; set; }
        }
    }
}
