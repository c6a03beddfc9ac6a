// Stand-in for System.ServiceProcess.ServiceController, compiled into SyneLix in its namespace so the
// updater's ServiceController names it: Mono's controller implements no Status, Start or Stop. Here
// a service is its program in the updater's folder run by mono-service with the lock file
// <program>.lock beside it, which holds the process id while the service runs; Stop sends SIGTERM,
// on which mono-service calls OnStop, and Continue SIGUSR2, on which it calls OnContinue.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace SyneLix
{
    public class ServiceController
    {
        private static readonly Dictionary<string, string> Programs = new Dictionary<string, string>
        {
            { "Welravex Agent", "AFAgentService.exe" }
        };

        private readonly string program;

        public ServiceController(string name)
        {
            if (!Programs.TryGetValue(name, out program))
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'");
        }

        private string LockFile
        {
            get { return AppDomain.CurrentDomain.BaseDirectory + program + ".lock"; }
        }

        private int ProcessId()
        {
            try
            {
                using (var process = Process.GetProcessById(int.Parse(File.ReadAllText(LockFile).Trim())))
                    return process.HasExited ? 0 : process.Id;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return ProcessId() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            // A lock file left by a killed service would keep mono-service from starting.
            File.Delete(LockFile);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Process.Start(new ProcessStartInfo("mono-service", $"-d:\"{folder}\" -l:\"{LockFile}\" {program}") { UseShellExecute = false }).WaitForExit();
        }

        public void Stop()
        {
            Signal("TERM");
        }

        public void Continue()
        {
            Signal("USR2");
        }

        private void Signal(string name)
        {
            int id = ProcessId();
            if (id != 0)
                Process.Start(new ProcessStartInfo("kill", "-" + name + " " + id) { UseShellExecute = false }).WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime till = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > till)
                    throw new System.ServiceProcess.TimeoutException("Service did not reach the status " + desiredStatus);
                Thread.Sleep(250);
            }
        }
    }
}
