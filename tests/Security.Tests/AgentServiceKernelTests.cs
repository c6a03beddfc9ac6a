using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AFAgentServiceCommon.Classes;
using Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The agent as a user installs and starts it: FenvoRa stores the agent key, then mono-service
    /// runs AFAgentService.exe in a folder of its own, against the backend stand-in of the test run.
    /// </summary>
    [Collection("Engine")]
    public class AgentServiceKernelTests
    {
        private static string Run(string file, string arguments, string directory, string registry, Func<string, bool> until)
        {
            var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                string log = "";
                for (int i = 0; i < 1200 && !until(log) && !process.HasExited; i++)
                {
                    Thread.Sleep(100);
                    string logFile = Directory.GetFiles(directory, "AFLog2*.txt", SearchOption.AllDirectories).FirstOrDefault();
                    if (logFile != null)
                        using (var reader = new StreamReader(File.Open(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            log = reader.ReadToEnd();
                }
                if (!process.HasExited)
                    process.Kill();
                return log;
            }
        }

        /// <summary>
        /// Installs with the tenant's key, then starts the agent until the log shows what is awaited.
        /// </summary>
        private static string InstallAndStart(Action beforeStart, Func<string, bool> until, out string folder)
        {
            TestEnvironment.Ensure();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            folder = Path.Combine(TestEnvironment.Backend.PostedFolder, "agent-" + Guid.NewGuid().ToString("N"));
            string registry = Path.Combine(folder, "registry");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(bin).Where(f => new[] { ".dll", ".exe", ".so", ".config" }.Contains(Path.GetExtension(f))))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(folder, "AFAgentService.exe.config"),
                $"<configuration><appSettings><add key=\"ServerURL\" value=\"{TestEnvironment.ServerUrl}\" /></appSettings></configuration>");
            string key = (string)TestEnvironment.Backend.Data["Tenants"][0]["AgentKey"];
            Run("mono", "FenvoRa.exe mode=install key=" + key, bin, registry, log => false);
            beforeStart();
            return Run("mono-service", $"--debug -l:{folder}/agent.lock AFAgentService.exe", folder, registry, until);
        }

        [Fact]
        public void InstalledAgentSignsInAndStoresThePolicy()
        {
            TestEnvironment.Ensure();
            string encrypted = Path.GetTempFileName();
            File.WriteAllText(encrypted, "quarterly figures");
            var kernel = new EncryptionKernel();
            kernel.Prepare((string)TestEnvironment.Backend.Data["Tenants"][0]["EncryptionKey"]);
            new EncryptionExecutor(kernel).EncryptFileInplace(encrypted, new List<int>(), 1, false);
            var requests = (JArray)TestEnvironment.Backend.Data["DataRequests"];
            var request = JObject.FromObject(new { Id = 190, RequestType = EServerRequestType.EncryptionState, Text = encrypted });
            requests.Add(request);
            try
            {
                string log = InstallAndStart(() => { }, l => l.Contains("Start executed Ok"), out string folder);

                Assert.Contains("Registering device Ok", log);
                Assert.Contains("Start executed Ok", log);
                using (var connection = new SQLiteConnection($"Data Source={folder}/Database.db3"))
                {
                    connection.Open();
                    Assert.NotEqual(0L, (long)new SQLiteCommand("select count(*) from Rules", connection).ExecuteScalar());
                }
                string state = (string)TestEnvironment.Backend.Data["DataRequestResults"].Last(r => (int)r["RequestId"] == 190)["Text"];
                Assert.Contains("\"RealEncrypted\": true", state);
            }
            finally
            {
                request.Remove();
                File.Delete(encrypted);
            }
        }

        [Fact]
        public void EventForAFileGoneBeforeItIsHandledLeavesTheEngineStarted()
        {
            string watched = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gone-" + Guid.NewGuid().ToString("N"))).FullName;
            string marker = Path.Combine(watched, "marker.txt");
            DateTime? done = null;
            string log = InstallAndStart(() => { }, l =>
            {
                if (done == null && l.Contains("Start executed Ok"))
                {
                    for (int i = 0; i < 5; i++)
                    {
                        string gone = Path.Combine(watched, $"gone{i}.txt");
                        File.WriteAllText(gone, "short-lived");
                        File.Delete(gone);
                    }
                    File.WriteAllText(marker, "kept");
                    done = DateTime.Now.AddSeconds(5);
                }
                return done != null && (DateTime.Now > done && l.Contains(marker) || l.Contains("attempt to restart"));
            }, out string folder);
            Directory.Delete(watched, true);

            Assert.Contains(Path.Combine(watched, "gone0.txt"), log);
            Assert.DoesNotContain("attempt to restart", log);
        }

        [Fact]
        public void AgentWhoseKeyIsNoLongerAcceptedIsNotSignedIn()
        {
            TestEnvironment.Ensure();
            var tenant = (JObject)TestEnvironment.Backend.Data["Tenants"][0];
            string key = null;
            try
            {
                string log = InstallAndStart(() =>
                {
                    key = (string)tenant["AgentKey"];
                    tenant["AgentKey"] = "REVOKED-" + key;
                }, l => l.Contains("agent key is not accepted"), out string folder);

                Assert.Contains("The credentials provided are incorrect", log);
                Assert.Contains("agent key is not accepted", log);
                Assert.DoesNotContain("Registering device", log);
            }
            finally
            {
                tenant["AgentKey"] = key ?? tenant["AgentKey"];
            }
        }
    }
}
