using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using AFAgentService;
using AFAgentServiceCommon.Classes;
using AFAgentServiceKernel;
using DalneVia.Common;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using UpdateKernel;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The agent's updater control passes (ProcessVersion) against the update server stand-in, run in an
    /// application domain whose base folder is a temporary agent folder holding DalneVia.dll and SyneLix.exe.
    /// </summary>
    [Collection("Engine")]
    public class AgentUpdaterControlTests
    {
        public class ControlInFolder : MarshalByRefObject
        {
            private object control;

            public ControlInFolder()
            {
                string bin = (string)AppDomain.CurrentDomain.GetData("bin");
                AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new[] { ".dll", ".exe" }
                    .Select(extension => Path.Combine(bin, new AssemblyName(e.Name).Name + extension)).Where(File.Exists).Select(Assembly.LoadFrom).FirstOrDefault();
                Create((string)AppDomain.CurrentDomain.GetData("device"));
            }

            // The control without its constructor, which would start the pass thread.
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void Create(string device)
            {
                AgentGlobal.Log = new EmptyAgentLog();
                AgentGlobal.DeviceIdentifier = device;
                var kernel = FormatterServices.GetUninitializedObject(typeof(AgentServiceKernel));
                typeof(AgentServiceKernel).GetProperty("ConfigFile").SetValue(kernel, new ConfigFile { AgentKey = "AAAA-1111-BBBB-2222" });
                string defaultConfig = (string)typeof(AgentUpdaterControl).Assembly.GetType("AFAgentService.Properties.Resources")
                    .GetProperty("DefaultConfig", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                control = FormatterServices.GetUninitializedObject(typeof(AgentUpdaterControl));
                Field("serviceKernel").SetValue(control, kernel);
                Field("configFileChecker").SetValue(control, new ConfigFileChecker(defaultConfig));
            }

            private static FieldInfo Field(string name)
            {
                return typeof(AgentUpdaterControl).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            }

            public void ProcessVersion()
            {
                typeof(AgentUpdaterControl).GetMethod("ProcessVersion", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, null);
            }
        }

        private const string LocalConfig = "<configuration><local /></configuration>";

        private static string bin = AppDomain.CurrentDomain.BaseDirectory;

        // An agent folder whose SyneLix.exe is the assembly named by updater (its version is the local updater version).
        private static ControlInFolder ControlIn(string folder, string device, string updater)
        {
            TestEnvironment.Ensure();
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(bin, "DalneVia.dll"), folder + "DalneVia.dll");
            File.Copy(Path.Combine(bin, updater), folder + "SyneLix.exe");
            File.WriteAllText(folder + "SyneLix.exe.config", LocalConfig);
            File.WriteAllText(folder + "AFAgentService.exe.config", $"<configuration><appSettings><add key=\"V2UpdateURL\" value=\"{TestEnvironment.ServerUrl}\" /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = folder + "AFAgentService.exe.config" });
            domain.SetData("bin", bin);
            domain.SetData("device", device);
            return (ControlInFolder)domain.CreateInstanceFromAndUnwrap(typeof(ControlInFolder).Assembly.Location, typeof(ControlInFolder).FullName);
        }

        private static string TempFolder()
        {
            return Path.Combine(Path.GetTempPath(), "agent-updater-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        }

        // The updater packet offered as version 1.0.0.0, written through a stream that cannot seek (a gzip round
        // trip), so its entries carry their sizes after the data; with a folder entry and a subfolder that has none.
        private static byte[] OfferPacket(string folder, int busy)
        {
            var gzip = new MemoryStream();
            using (var zip = new ZipOutputStream(new GZipStream(gzip, CompressionMode.Compress)))
            {
                zip.PutNextEntry(new ZipEntry("Licenses/"));
                string[] entries = { "Licenses/Readme.txt", "readme", "x64/Helper.dll", "helper", "SyneLix.exe", "new updater", "SyneLix.exe.config", "packet config" };
                for (int i = 0; i < entries.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(entries[i]));
                    byte[] bytes = Encoding.UTF8.GetBytes(entries[i + 1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            var packet = new MemoryStream();
            using (var unzip = new GZipStream(new MemoryStream(gzip.ToArray()), CompressionMode.Decompress))
                unzip.CopyTo(packet);
            File.WriteAllBytes(folder + "packet.zip", packet.ToArray());

            var updater = (JObject)TestEnvironment.Backend.Data["Updater"];
            updater["UpdaterVersion"] = "1.0.0.0";
            updater["UpdaterPacket"] = folder + "packet.zip";
            updater["Busy"] = busy;
            return packet.ToArray();
        }

        private static JObject[] Reports(string device)
        {
            string file = Path.Combine(TestEnvironment.Backend.PostedFolder, "api_Updater_report-download-result.jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).Where(r => (string)r["DeviceIdentifier"] == device).ToArray() : new JObject[0];
        }

        [Fact]
        public void NewerUpdaterPacketIsAppliedAfterTheServerIsNoLongerBusyAndReported()
        {
            string agent = TempFolder(), device = Guid.NewGuid().ToString();
            var control = ControlIn(agent, device, "SyneLix.exe");
            byte[] packet = OfferPacket(agent, 1);

            control.ProcessVersion();
            Assert.Equal(LocalConfig, File.ReadAllText(agent + "SyneLix.exe.config"));
            Assert.False(File.Exists(agent + "Licenses/Readme.txt"));
            Assert.StartsWith("Download packet postponed", (string)Reports(device).Single()["ErrorMessage"]);

            control.ProcessVersion();
            Assert.Equal(new[] { "new updater", "readme", "helper", LocalConfig },
                new[] { "SyneLix.exe", "Licenses/Readme.txt", "x64/Helper.dll", "SyneLix.exe.config" }.Select(f => File.ReadAllText(agent + f)));
            Assert.False(File.Exists(agent + "SyneLix.exe.old"));
            var report = Reports(device).Last();
            Assert.Null((string)report["ErrorMessage"]);
            Assert.Equal(packet.Length, (int)report["Size"]);
            Assert.Equal(string.Concat(SHA256.Create().ComputeHash(packet).Select(b => b.ToString("x2"))), (string)report["Hash"]);
        }

        [Fact]
        public void OlderServerVersionAppliesNothingAndABrokenConfigIsRestoredFromItsBackup()
        {
            string agent = TempFolder(), device = Guid.NewGuid().ToString();
            var control = ControlIn(agent, device, "Newtonsoft.Json.dll");
            OfferPacket(agent, 0);
            File.WriteAllText(agent + "WelsaTix.exe.config", "not xml");
            File.WriteAllText(agent + "WelsaTix.exe.config.back", "<configuration />");

            control.ProcessVersion();

            Assert.Equal("<configuration />", File.ReadAllText(agent + "WelsaTix.exe.config"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(bin, "Newtonsoft.Json.dll")), File.ReadAllBytes(agent + "SyneLix.exe"));
            Assert.False(File.Exists(agent + "Licenses/Readme.txt"));
            Assert.Empty(Reports(device));
        }
    }
}
