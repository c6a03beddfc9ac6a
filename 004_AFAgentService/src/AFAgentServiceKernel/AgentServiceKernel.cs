using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Text;
using AFAgentServiceCommon.Classes;
using AFAgentServiceCommon.Exchange;
using DalneVia;
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Exchange;
using DalneVia.Helpers;
using Entities;
using TaldaLin;

namespace AFAgentServiceKernel
{
    /// <summary>
    /// The agent's start: sets up the log and the engine's globals, loads the login configuration,
    /// starts the engine with it, serves the local IPC API and the sign-in manager's requests, and
    /// stops everything on Dispose.
    /// </summary>
    public class AgentServiceKernel : IAgentEngineQwner, IAgentKernelContext, IDisposable
    {
        private const int SHCNE_UPDATEITEM = 0x00002000;
        private const uint SHCNF_PATHW = 0x0005;

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private AgentServiceOwner owner;
        private AgentEngine engine;
        private EncryptionExecutor executor;
        private IPCServiceServer ipcServer;
        private ServiceExchangeHandler exchangeHandler;

        public ConfigFile ConfigFile { get; private set; }

        public AgentServiceKernel(AgentServiceOwner owner)
        {
            this.owner = owner;
            AgentGlobal.Log = new ServiceLog(AppDomain.CurrentDomain.BaseDirectory + @"Log\", "AFLog", "txt", 10);
            AgentGlobal.StatisticLogger = new FileStatisticLogger();
            UpdateSessionsList();

            ConfigFile = new ConfigFile();
            ConfigFile.Load();

            executor = new EncryptionExecutor(AgentGlobal.EncryptionKernel);
            ipcServer = new IPCServiceServer(this);
            exchangeHandler = new ServiceExchangeHandler(this);
            RemotingServices.Marshal(exchangeHandler, "ServiceExchange", typeof(ServiceExchangeHandler));

            engine = new AgentEngine(this);
            engine.OnShowPreventionMessage += ShowPreventionMessage;
            engine.OnGetSubservice += GetSubservice;
            engine.OnGetProcessHandles += GetProcessHandles;
            engine.OnGetAllDrives += GetAllDrives;
            engine.OnIsFileEncrypted = (string fileName, ref List<int> filters) => executor.IsFileEncrypted(fileName, ref filters, false);
            engine.OnLoadFooter = fileName => executor.LoadFooter(fileName, TenantId);
            engine.OnIsFileExist = File.Exists;
            engine.OnDecryptFile = fileName => executor.DecryptFileInplace(fileName, TenantId, false);
            engine.OnEncryptFile = (fileName, filters) => executor.EncryptFileInplace(fileName, filters, TenantId, false);
            engine.OnNotifyFileChanged = fileName => WinImport.SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, fileName, null);
            engine.Start(ConfigFile);
        }

        private static int TenantId
        {
            get { return ServerApi.Settings.Tenant.Id; }
        }

        /// <summary>
        /// The user of the signed-in session, the service's own user when nobody is signed in.
        /// </summary>
        public void UpdateSessionsList()
        {
            string user = null;
            try
            {
                var info = new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process process = Process.Start(info))
                {
                    user = process.StandardOutput.ReadToEnd().Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.AddLine("Sessions are not listed: " + ex.Message, AgentGlobal.LogMainTag);
            }
            AgentGlobal.SystemUserName = user ?? Environment.UserName;
        }

        private void ShowPreventionMessage(EaseFilterEventInfo info)
        {
            AgentGlobal.Log.AddLine($"Prevented {info.EventKind} of {info.FileName} by {info.ProcessName}: {(info.PreventionInfo as ProtectionRuleInformation)?.RuleName}", AgentGlobal.LogMainTag);
        }

        /// <summary>
        /// The service a process runs for, from its control group ("name.service"), "" when none.
        /// </summary>
        private string GetSubservice(EaseFilterWatcher watcher, string processName, int processId)
        {
            try
            {
                foreach (string part in File.ReadAllText($"/proc/{processId}/cgroup").Split('/', '\n'))
                    if (part.EndsWith(".service"))
                        return part.Substring(0, part.Length - ".service".Length);
            }
            catch (IOException)
            {
            }
            return "";
        }

        /// <summary>
        /// The files a process holds open, by handle.
        /// </summary>
        private Dictionary<IntPtr, string> GetProcessHandles(EaseFilterWatcher watcher, string processName, int processId)
        {
            var result = new Dictionary<IntPtr, string>();
            var buffer = new byte[4096];
            try
            {
                foreach (string fd in Directory.GetFiles($"/proc/{processId}/fd"))
                {
                    int length = readlink(fd, buffer, buffer.Length);
                    if (length > 0)
                        result[new IntPtr(long.Parse(Path.GetFileName(fd)))] = Encoding.UTF8.GetString(buffer, 0, length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            return result;
        }

        private List<AgentDriveInfo> GetAllDrives(int sessionId)
        {
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network))
                .Select(d => new AgentDriveInfo(d)).ToList();
        }

        void IAgentEngineQwner.EngineCredentialsError()
        {
            AgentGlobal.Log.AddLine("The agent key is not accepted by the server; the agent is not signed in", AgentGlobal.LogMainTag);
        }

        EngineState IAgentKernelContext.OnGetEngineState(string systemUserName)
        {
            return new EngineState();
        }

        void IAgentKernelContext.OnSilentStop()
        {
            owner.StopApplication();
        }

        void IAgentKernelContext.OnUrlHistoryUpdate(string browser, uint sessionId, long time, string url)
        {
            engine.OnUrlChanged(browser, sessionId, time, url);
        }

        /// <summary>
        /// A sign-in from the manager: its credentials replace the stored ones and the engine starts
        /// again with them.
        /// </summary>
        private void LogIn(ConfigFile signIn)
        {
            ConfigFile.UserName = signIn.UserName;
            ConfigFile.Password = signIn.Password;
            ConfigFile.AgentKey = signIn.AgentKey;
            ConfigFile.UseAgentkey = signIn.UseAgentkey;
            ConfigFile.Save();
            AgentGlobal.Log.AddLine("Sign-in received from the manager, restarting", AgentGlobal.LogMainTag);
            engine.Stop();
            engine.Start(ConfigFile);
        }

        public void Dispose()
        {
            engine.Stop();
            RemotingServices.Disconnect(exchangeHandler);
            (AgentGlobal.Log as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Answers the sign-in manager's ServiceExchange requests.
        /// </summary>
        private class ServiceExchangeHandler : MarshalByRefObject, IServiceExchangeHandler
        {
            private AgentServiceKernel kernel;

            public ServiceExchangeHandler(AgentServiceKernel kernel)
            {
                this.kernel = kernel;
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }

            public object ProcessRequest(object request)
            {
                if (request is ConfigRequest)
                    return new ConfigAnswer { ConfigFile = kernel.ConfigFile };
                var logIn = request as LogInRequest;
                if (logIn == null)
                    throw new ArgumentException("Unknown request " + request);
                kernel.LogIn(logIn.ConfigFile);
                return null;
            }
        }
    }
}
