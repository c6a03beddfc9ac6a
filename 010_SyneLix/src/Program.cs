using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace SyneLix
{
    /// <summary>
    /// Runs the updater service. mono-service makes its working directory the application base
    /// without the trailing separator that the code's BaseDirectory + "name" paths expect, so the
    /// separator is added to the running domain's setup first.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(AppDomain.CurrentDomain) as AppDomainSetup;
            if (setup != null && !setup.ApplicationBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                setup.ApplicationBase += Path.DirectorySeparatorChar;
            }
            ServiceBase.Run(new WelravexUpdater());
        }
    }
}
