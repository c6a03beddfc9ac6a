/*
 * Describes one application channel for statistics: server id, display name, optional process
 * type, process name, sub- and shared-service flags, a decrypt pattern, an upload permission and
 * an IgnoreEvents flag.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("IsSubService={IsSubService}, ServerId={ServerId}, ProcessName={ProcessName}, HumanName={HumanName}, DecryptPattern={DecryptPattern}")]
    public class AgentStatisticChannel
    {
        public AgentStatisticChannel()
        {
            IsSubService = false;
            ServerId = -1;
            HumanName = String.Empty;
            // ProcessType is nullable and starts null, as does ProcessName; ServerId starts at -1.
            ProcessType = null;
            ProcessName = null;
            IsSharedService = false;
            // Defaults are the PerPolicy decrypt pattern and the Custom upload permission.
            DecryptPattern = EAppDecryptPattern.PerPolicy;
            DataUploadPermission = ApplicationDataUploadPermission.Custom;
            IgnoreEvents = false;
        }

        public bool IsSubService { get; set; }
        public Int32 ServerId { get; set; }
        public String HumanName { get; set; }
        public Nullable<Int32> ProcessType { get; set; }
        public String ProcessName { get; set; }
        public bool IsSharedService { get; set; }
        public EAppDecryptPattern DecryptPattern { get; set; }
        public ApplicationDataUploadPermission DataUploadPermission { get; set; }
        public bool IgnoreEvents { get; set; }
    }
}
