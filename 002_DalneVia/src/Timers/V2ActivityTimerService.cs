using System;
using AFAgentServiceCommon.Classes;

namespace DalneVia.Timers
{
    /// <summary>
    /// The heartbeat: the agent's state, CPU and memory, event counts and security info sent to
    /// the backend.
    /// </summary>
    public class V2ActivityTimerService : TimerServiceBase
    {
        public ConfigFile ConfigFile { get; set; }

        protected override string LogProcessName
        {
            get { return "actv"; }
        }

        protected override void InternalDo()
        {
            throw new NotImplementedException("see issue 10");
        }
    }
}
