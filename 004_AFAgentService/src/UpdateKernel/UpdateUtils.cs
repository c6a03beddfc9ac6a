/*
 * Static helpers for versions, Windows services, processes and stream copying. Versions come from
 * the assembly metadata of files in the base directory and are compared as four numeric parts.
 * Service and process waits are capped at about 10 s. StartService and StopService return whether
 * they acted, and a service wait that times out throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace UpdateKernel
{
    public class UpdateUtils
    {
        public static string GetAssemblyVersion(string name)
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + name) == false)
            {
                throw new Exception(name + " is missing");
            }

            return AssemblyName.GetAssemblyName(AppDomain.CurrentDomain.BaseDirectory + name).Version.ToString();
        }

        public static int CompareVersions(string version1, string version2)
        {
            if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
            {
                throw new Exception("Invalid versions: " + version1 + ", " + version2);
            }

            // RemoveEmptyEntries makes "1..2.3.4" parse as four parts.
            var v1 = version1.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToArray();
            var v2 = version2.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToArray();

            if (v1.Length != 4 || v2.Length != 4)
            {
                throw new Exception("Invalid versions: " + version1 + ", " + version2);
            }

            for (var i = 0; i < v1.Length; i++)
            {
                var result = v1[i] - v2[i];
                if (result != 0)
                {
                    return result;
                }
            }

            return 0;
        }

        public static bool StartService(string serviceName, Action<ServiceController> afterStart = null)
        {
            using (var sc = new ServiceController(serviceName))
            {
                // Waits out pending transitions so the decision below sees a settled state. Each
                // wait throws if 10 s pass first.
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

                // Already running or starting returns false, which CheckRunning treats as nothing
                // done.
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                {
                    if (sc.Status == ServiceControllerStatus.Paused)
                    {
                        sc.Continue();
                    }
                    else if (sc.Status != ServiceControllerStatus.StartPending)
                    {
                        sc.Start();
                    }

                    // Throws if the service is not running within 10 s. afterStart runs only after
                    // a successful wait.
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    if (afterStart != null)
                    {
                        afterStart(sc);
                    }

                    return true;
                }

                return false;
            }
        }

        public static bool StopService(string serviceName, Action<ServiceController> afterStop = null)
        {
            using (var sc = new ServiceController(serviceName))
            {
                // A service that is stopped or already stopping returns false without waiting for
                // it.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                {
                    if (sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                    }

                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));

                    if (afterStop != null)
                    {
                        afterStop(sc);
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Polls every 100 ms for any process whose name starts with processName, ignoring case. It
        /// returns true once none remain, and false after the 101st wait, when the slept total
        /// passes 10,000 ms.
        /// </summary>
        public static bool WaitProcessStop(string processName)
        {
            int timeoutInMilliseconds = 0;
            IEnumerable<Process> processList = null;

            do
            {
                processList = Process.GetProcesses().Where(p => p.ProcessName.ToLower().StartsWith(processName.ToLower()));
                if (processList != null && (processList.Count() > 0))
                {
                    const int Interval = 100;
                    Thread.Sleep(Interval);
                    timeoutInMilliseconds += Interval;
                    if (timeoutInMilliseconds > 10000)
                    {
                        return false;
                    }
                }

            } while (processList != null && (processList.Count() > 0));


            return true;
        }

        public static void KillProcess(string processName)
        {
            // Matches the exact process name, unlike the prefix match in WaitProcessStop.
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes != null)
            {
                foreach (var p in processes)
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// Copies at most size bytes in 16 KB chunks and stops early when the source returns 0. For
        /// example, a size of 40,000 reads 16,384, then 16,384, then 7,232 bytes.
        /// </summary>
        public static void CopyStream(Stream source, Stream destination, long size)
        {
            var buf = new byte[16 * 1024];

            var readCount = buf.Length;
            var iterationCount = 0;
            do
            {
                // Shrinks the last read so no bytes beyond size are taken. The cast cannot
                // overflow, because size is below the buffer length here.
                if (readCount > size)
                {
                    readCount = (int)size;
                }

                var bytesRead = source.Read(buf, 0, readCount);
                if (bytesRead == 0)
                {
                    break;
                }

                destination.Write(buf, 0, bytesRead);
                size -= bytesRead;
                iterationCount++;

            } while (size > 0);
        }
    }
}
