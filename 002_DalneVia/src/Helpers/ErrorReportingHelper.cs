/*
 * Points Windows Error Reporting's local crash dumps for the given process names at a folder by
 * writing a DumpFolder value under a subkey of the LocalDumps registry key. The one-argument
 * overload uses a Welravex Crashdumps folder under the machine-wide common application data
 * directory.
 */
using AFAgentServiceCommon.Classes;
using Microsoft.Win32;
using System;
using System.IO;

namespace DalneVia.Helpers
{
    public static class ErrorReportingHelper
    {
        private static string GetCrashdumpPath()
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonAppData, "Welravex", "Crashdumps");
        }

        public static void RegisterProcessesErrorReporting(string[] processes, string folder)
        {
            var regParent = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
            using (var key = RegistryHelper.CreateKey(regParent))
            {
                foreach (string processname in processes)
                {
                    // The subkey is named by the process name exactly as passed, so a duplicate
                    // name rewrites the same value.
                    using (var key2 = RegistryHelper.CreateKey(regParent + @"\" + processname))
                    {
                        key2.SetValue("DumpFolder", folder);
                    }
                }
            }
        }

        public static void RegisterProcessesErrorReporting(string[] processes)
        {
            RegisterProcessesErrorReporting(processes, GetCrashdumpPath());
        }
    }
}
