/*
 * Hosts the agent as a Windows service. On start it makes sure the updater service exists, then
 * builds the kernel and the update-control object that works on it. The install step runs in a
 * throwaway AppDomain through a MarshalByRefObject proxy, so the installer assemblies load there
 * and are dropped with that domain. The kernel is created in OnStart and disposed in OnStop.
 * OnSessionChange and the owner's StopApplication callback both act on this same instance, so
 * session events rely on OnStart having set kernel.
 */
using DalneVia.Common;
using DalneVia.Helpers;
using TaldaLin;
using AFAgentService.Properties;
using AFAgentServiceCommon.Classes;
using AFAgentServiceKernel;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using UpdateKernel;

namespace AFAgentService
{
    public partial class AgentService : ServiceBase, AgentServiceOwner
    {
        private AgentServiceKernel kernel;
        private AgentUpdaterControl updaterControl;

        public AgentService()
        {
            ErrorReportingHelper.RegisterProcessesErrorReporting(new[] { "AFAgentService.exe", "PriviMex.exe" });

            InitializeComponent();

            // Clears any leftover uninstall signal: the update thread ends the whole process as
            // soon as it sees that signal, so a stale one would stop the agent right after start.
            SignalFile.Delete("uninstall.signal", true);

            // When the registry value ProtectTampering is true the service rejects stop requests.
            // A missing value reads as false, so stopping is allowed.
            CanStop = !RegistryHelper.GetRegistryValue<bool>("", "ProtectTampering", false);
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Reading Status throws when no service of that name exists, and any exception here is
        /// taken to mean "not installed".
        /// </summary>
        private bool IsUpdaterServiceInstalled()
        {
            using (var controller = new ServiceController("Welravex Updater"))
            {
                try
                {
                    var s = controller.Status;
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Created inside the separate AppDomain. Deriving from MarshalByRefObject hands the caller
        /// a proxy, so the install itself runs in that domain.
        /// </summary>
        public class UpdaterInstaller : MarshalByRefObject
        {
            private AssemblyInstaller GetUpdaterServiceInstaller()
            {
                var ai = new AssemblyInstaller(AppDomain.CurrentDomain.BaseDirectory + "SyneLix.exe", null)
                {
                    UseNewContext = true
                };

                return ai;
            }

            public void InstallUpdaterService()
            {
                using (var ai = GetUpdaterServiceInstaller())
                {
                    var state = new Hashtable();
                    try
                    {
                        ai.Install(state);
                        ai.Commit(state);
                        ai.Dispose();

                        if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "SyneLix.InstallLog"))
                        {
                            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "SyneLix.InstallLog");
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            ai.Rollback(state);
                        }
                        catch
                        {
                        }

                        // Overwrites the log instead of appending. The error is not rethrown, so
                        // OnStart goes on and the agent runs even when the updater could not be
                        // installed.
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "UpdateLog.txt", "Can't install Updater service " + ex.ToString());
                    }
                }
            }
        }

        private void InstallUpdaterService()
        {
            if (IsUpdaterServiceInstalled())
            {
                return;
            }

            AppDomain ad = AppDomain.CreateDomain("InstallUpdaterDomain", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var loader = typeof(UpdaterInstaller);
                var x = ad.CreateInstanceAndUnwrap(loader.Assembly.FullName, loader.FullName) as UpdaterInstaller;
                x.InstallUpdaterService();
            }
            finally
            {
                AppDomain.Unload(ad);
            }
        }

        protected override void OnStart(string[] args)
        {
            InstallUpdaterService();

            kernel = new AgentServiceKernel(this);
            updaterControl = new AgentUpdaterControl(kernel);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
            kernel.UpdateSessionsList();
        }

        protected override void OnStop()
        {
            kernel.Dispose();
            kernel = null;
        }

        void AgentServiceOwner.StopApplication()
        {
            Stop();
        }
    }
}
