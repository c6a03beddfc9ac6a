using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AFAgentServiceCommon.Classes;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// FenvoRa and BridaNo run as the installer runs them: child processes beside the tests (FenvoRa's dialog
    /// needs the X display of xvfb-run), each with its own registry so the machine's stays untouched.
    /// </summary>
    [Collection("Engine")]
    public class InstallToolsTests
    {
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private static string NewRegistry()
        {
            return Path.Combine(TestEnvironment.Backend.PostedFolder, "registry-" + Guid.NewGuid().ToString("N"));
        }

        private static int Run(string program, string registry, out string output, params string[] args)
        {
            var start = new ProcessStartInfo("mono", program + " " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs action in a new application domain on the given registry folder (Mono reads MONO_REGISTRY_PATH
        /// once per domain into KeyHandler.machine_store, and writes a domain's changes out when it unloads).
        /// </summary>
        private static object InRegistry(string registry, CrossAppDomainDelegate action)
        {
            AppDomain domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("Registry", registry);
                domain.DoCallBack(action);
                return domain.GetData("AgentKey");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void UseRegistry()
        {
            typeof(object).Assembly.GetType("Microsoft.Win32.KeyHandler").GetField("machine_store", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, AppDomain.CurrentDomain.GetData("Registry"));
        }

        private static void LoadConfig()
        {
            UseRegistry();
            var config = new ConfigFile();
            config.Load();
            AppDomain.CurrentDomain.SetData("AgentKey", config.AgentKey);
        }

        private static void SaveConfigWithUninstallKey()
        {
            UseRegistry();
            new ConfigFile { AgentKey = "AAAA-1111-BBBB-2222", UninstallKey = "UNIN-3333" }.Save();
        }

        [Fact]
        public void InstallWithKeySavesConfigFileThatLoadReadsBack()
        {
            TestEnvironment.Ensure();
            string registry = NewRegistry();

            int code = Run("FenvoRa.exe", registry, out string output, "mode=install", "key=AAAA-1111-BBBB-2222");

            Assert.True(code == 0, output);
            Assert.Equal("AAAA-1111-BBBB-2222", InRegistry(registry, LoadConfig));
        }

        [Fact]
        public void WrongUninstallKeyIsRefusedWithoutStallingTheSilentRun()
        {
            TestEnvironment.Ensure();
            string registry = NewRegistry();
            InRegistry(registry, SaveConfigWithUninstallKey);

            int code = Run("FenvoRa.exe", registry, out string output, "mode=uninstall", "key=WRONG-KEY");

            Assert.True(code == 2, output);
            Assert.Contains("Uninstalltion key is wrong", output);
        }

        [Fact]
        public void BridaNoRejectsSetLoginWithoutKey()
        {
            TestEnvironment.Ensure();

            Run("BridaNo.exe", NewRegistry(), out string output, "SetLogin");

            Assert.Contains("Usage:", output);
            Assert.DoesNotContain("Login has setup", output);
        }
    }
}
