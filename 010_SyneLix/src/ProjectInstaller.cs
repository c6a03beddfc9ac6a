using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SyneLix
{
    /// <summary>
    /// Installs SyneLix.exe as the automatic LocalSystem service "Welravex Updater" (run by the
    /// agent service through AssemblyInstaller).
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem,
                Password = null,
                Username = null
            };
            var serviceInstaller = new ServiceInstaller
            {
                Description = "Keeps the Welravex agent running and up to date",
                ServiceName = "Welravex Updater",
                StartType = ServiceStartMode.Automatic
            };
            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }
    }
}
