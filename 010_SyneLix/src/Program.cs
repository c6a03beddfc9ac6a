using System.ServiceProcess;
using AFAgentServiceCommon.Classes;

namespace SyneLix
{
    /// <summary>
    /// Runs the updater service, its application base ending with a separator as the code expects.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            SystemUtils.AddBaseDirectorySeparator();
            ServiceBase.Run(new WelravexUpdater());
        }
    }
}
