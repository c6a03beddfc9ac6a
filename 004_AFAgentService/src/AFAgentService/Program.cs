/*
 * Entry point: calls SystemUtils.AddBaseDirectorySeparator, then runs one AgentService under the
 * service control manager.
 */
using System.ServiceProcess;
using AFAgentServiceCommon.Classes;

namespace AFAgentService
{
    static class Program
    {
        static void Main()
        {
            SystemUtils.AddBaseDirectorySeparator();
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AgentService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
