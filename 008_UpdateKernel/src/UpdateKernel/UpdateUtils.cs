/*
 * Static helpers for an update flow. They read and compare four-part version numbers, start and
 * stop Windows services with bounded waits, wait for or kill processes by name, and copy a fixed
 * number of bytes between streams. The helpers share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace UpdateKernel
{
    public class UpdateUtils
    {
        [ExcludeFromCodeCoverage]
        public static string GetAssemblyVersion(string name)
        {
            // The name is appended to the base directory; the version comes from the file's
            // assembly metadata, and a missing file throws instead of returning null.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + name))
            {
                return System.Reflection.AssemblyName.GetAssemblyName(AppDomain.CurrentDomain.BaseDirectory + name).Version.ToString();
            }
            else
            {
                throw new Exception(name + " is missing");
            }
        }

        public static int CompareVersions(string version1, string version2)
        {
            if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
            {
                throw new Exception("Invalid versions: " + version1 + ", " + version2);
            }

            // Every part must be an integer, since int.Parse throws otherwise; empty parts are
            // dropped, so "1..2.3.4" still counts as four parts.
            int[] ver1 = version1.Split(new []{"."}, StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToArray();
            int[] ver2 = version2.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToArray();

            // Exactly four parts are required, so "1.2.3" throws.
            if(ver1.Length != 4 || ver2.Length != 4)
            {
                throw new Exception("Invalid versions: " + version1 + ", " + version2);
            }

            for (int i = 0; i < ver1.Length; ++i)
            {
                var diff = ver1[i] - ver2[i];
                if (diff != 0)
                {
                    return diff;
                }
            }

            return 0;
        }

        [ExcludeFromCodeCoverage]
        public static bool StartService(string serviceName, Action<ServiceController> afterStart = null)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                // Pending transitions get up to 10 seconds each to settle, so the test below sees
                // a stable status; WaitForStatus throws if the time runs out.
                if (sc.Status == ServiceControllerStatus.ContinuePending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                }
                if (sc.Status == ServiceControllerStatus.PausePending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 0, 10));
                }
                if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                }

                // Returns true only when this call issued Continue or Start; a service that is
                // already running or starting gives false and the callback does not run.
                if (!(sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending))
                {
                    if (sc.Status == ServiceControllerStatus.Paused) sc.Continue();
                    else if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                    // The callback runs only after Running is reached within 10 seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    if (afterStart != null) afterStart(sc);
                    return true;
                }
                return false;
            }
        }

        [ExcludeFromCodeCoverage]
        public static bool StopService(string serviceName, Action<ServiceController> afterStop = null)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                // Returns true only when this call asked the service to stop and it stopped within
                // 10 seconds; a service that is already stopped or stopping gives false and
                // afterStop does not run.
                if (!(sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending))
                {
                    if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                    if (afterStop != null) afterStop(sc);
                    return true;
                }
                return false;
            }
        }

        public static bool WaitProcessStop(string processName)
        {
            int timeout = 0;
            IEnumerable<System.Diagnostics.Process> result;
            do
            {
                // Matches by case-insensitive prefix, so the name also matches longer process
                // names that begin with it.
                result = System.Diagnostics.Process.GetProcesses().Where(p => p.ProcessName.ToLower().StartsWith(processName.ToLower()));
                if (result != null && result.Count() > 0)
                {
                    int sleepInterval = 100;
                    System.Threading.Thread.Sleep(sleepInterval);
                    timeout += sleepInterval;
                    // Sleeps of 100 ms add up and the test is strictly greater, so false comes
                    // after the 101st sleep, about 10.1 seconds.
                    if (timeout > 10000) //10 seconds
                    {
                        return false;
                    }
                }
            }
            while (result != null && result.Count() > 0);
            return true;
        }

        public static void KillProcess(string processName)
        {
            // Unlike WaitProcessStop, this matches the exact process name and kills every match
            // without waiting for it to exit.
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
            if (processes != null)
            {
                foreach (var processToKill in processes)
                {
                    processToKill.Kill();
                }
            }
        }

        [ExcludeFromCodeCoverage]
        public static void CopyStream(Stream source, Stream destination, long size)
        {
            byte[] buffer = new byte[1024 * 16];
            int readLen = buffer.Length;
            do
            {
                // Reads are clamped so that no more than size bytes are taken: a size of 20000
                // reads 16384 bytes, then 3616.
                if (readLen > size)
                {
                    readLen = (int)size;
                }
                int read = source.Read(buffer, 0, readLen);
                // A source that ends early stops the copy short of size; a size of zero reads
                // nothing.
                if (read <= 0) break;
                destination.Write(buffer, 0, read);
                size -= read;
            } while (size > 0);
        }
    }
}
