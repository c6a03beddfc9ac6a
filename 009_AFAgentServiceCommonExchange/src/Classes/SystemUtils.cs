using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

namespace AFAgentServiceCommon.Classes
{
    public static class SystemUtils
    {
        /// <summary>
        /// mono-service makes the service's folder the application base without the trailing
        /// separator that the code's BaseDirectory + "name" paths expect; it is added to the running
        /// domain's setup.
        /// </summary>
        public static void AddBaseDirectorySeparator()
        {
            var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(AppDomain.CurrentDomain) as AppDomainSetup;
            if (setup != null && !setup.ApplicationBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                setup.ApplicationBase += Path.DirectorySeparatorChar;
        }

        public static void RunInThread(Action action)
        {
            new Thread(() => action()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The address of the first working network interface that has one, "" when none has.
        /// </summary>
        public static string GetMacAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            return nic != null ? nic.GetPhysicalAddress().ToString() : "";
        }

        public static Assembly LoadAssembly(string fileName)
        {
            using (FileStream stream = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), fileName),
                     FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return Assembly.Load(assemblyData);
            }
        }

        /// <summary>
        /// Opens the file for reading; unless updateLastAccess is set, its last access time is put
        /// back when the stream is closed.
        /// </summary>
        public static FileStream CreateReadableFileStream(string path, FileShare share, bool updateLastAccess)
        {
            if (updateLastAccess)
                return new FileStream(path, FileMode.Open, FileAccess.Read, share);
            return new LastAccessKeepingStream(path, share);
        }

        private class LastAccessKeepingStream : FileStream
        {
            private string path;
            private DateTime lastAccess;

            public LastAccessKeepingStream(string path, FileShare share)
                : base(path, FileMode.Open, FileAccess.Read, share)
            {
                this.path = path;
                lastAccess = File.GetLastAccessTimeUtc(path);
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                try
                {
                    File.SetLastAccessTimeUtc(path, lastAccess);
                }
                catch (Exception)
                {
                }
            }
        }

        public static DateTime TruncDateTime(DateTime date)
        {
            // Drops the sub-second ticks and keeps Kind. For example, 12:00:05.730 becomes
            // 12:00:05.000.
            return new DateTime(date.Ticks - (date.Ticks % TimeSpan.TicksPerSecond), date.Kind);
        }

        public static bool IsListEquals<T>(List<T> list1, List<T> list2)
        {
            if (list1.Count != list2.Count)
                return false;

            // Both lists are sorted before comparing, so order does not matter but duplicates do.
            // T must be comparable, or OrderBy throws.
            var list1Ordered = list1.OrderBy(r => r).ToList();
            var list2Ordered = list2.OrderBy(r => r).ToList();

            for (int i = 0; i < list1Ordered.Count; i++)
            {
                if (!list1Ordered[i].Equals(list2Ordered[i]))
                    return false;
            }

            return true;
        }
    }
}
