/*
 * RunInstaller(true) lets install tools find this class. The constructor sets the service name
 * after the designer setup.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace AFAgentService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            serviceInstaller.ServiceName = "Welravex Agent";
        }
    }
}
