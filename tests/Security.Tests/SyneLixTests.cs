using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using SyneLix;
using Xunit;
using ZalvaTor;

namespace Security.Tests
{
    /// <summary>
    /// The updater service's packet and log work, run in an application domain whose base folder is
    /// a temporary agent folder (the updater works beside itself), and ZalvaTor's publish and update.
    /// </summary>
    [Collection("Engine")]
    public class SyneLixTests
    {
        public class UpdaterInFolder : MarshalByRefObject
        {
            private object updater;

            public UpdaterInFolder()
            {
                string bin = (string)AppDomain.CurrentDomain.GetData("bin");
                AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new[] { ".dll", ".exe" }
                    .Select(extension => Path.Combine(bin, new AssemblyName(e.Name).Name + extension)).Where(File.Exists).Select(Assembly.LoadFrom).FirstOrDefault();
                Create();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private void Create()
            {
                updater = new WelravexUpdater();
                typeof(WelravexUpdater).GetField("log", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(updater, new UpdaterLog());
            }

            // Runs a private method of the updater; answers its out values, or the name of the exception it threw.
            public object[] Call(string method, params object[] args)
            {
                try
                {
                    typeof(WelravexUpdater).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, args);
                    return args;
                }
                catch (TargetInvocationException e)
                {
                    return new object[] { e.InnerException.GetType().Name };
                }
            }
        }

        private static UpdaterInFolder UpdaterIn(string folder)
        {
            TestEnvironment.Ensure();
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "SyneLix.exe.config", $"<configuration><appSettings><add key=\"ServerURL\" value=\"{TestEnvironment.ServerUrl}\" /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = folder + "SyneLix.exe.config" });
            domain.SetData("bin", AppDomain.CurrentDomain.BaseDirectory);
            return (UpdaterInFolder)domain.CreateInstanceFromAndUnwrap(typeof(UpdaterInFolder).Assembly.Location, typeof(UpdaterInFolder).FullName);
        }

        private static string TempFolder()
        {
            return Path.Combine(Path.GetTempPath(), "synelix-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        }

        private static void OfferPacket(string folder, string[] special, params string[] entries)
        {
            string packet = folder + "packet.zip";
            using (var zip = new ZipOutputStream(File.Create(packet)))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(entries[i]));
                    byte[] bytes = Encoding.UTF8.GetBytes(entries[i + 1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            var clientUpdate = (JObject)TestEnvironment.Backend.Data["ClientUpdate"];
            clientUpdate["Packet"] = packet;
            clientUpdate["Special"] = new JArray(special);
        }

        [Fact]
        public void AgentPacketIsAppliedWithItsSpecialListAndRolledBackWhenAFileCannotBeReplaced()
        {
            string agent = TempFolder();
            var updater = UpdaterIn(agent);
            File.WriteAllText(agent + "DalneVia.dll", "v1");
            File.WriteAllText(agent + "Database.db3", "local database");
            File.WriteAllText(agent + "AFAgentService.exe.config", "local config");
            File.WriteAllText(agent + "Obsolete.dll", "old");

            OfferPacket(agent, new[] { "AFAgentService.exe.config=New", "Readme.txt=New", "Obsolete.dll=Delete" },
                "DalneVia.dll", "v2", "x64/Helper.dll", "x64 v2", "database.db3", "packet database",
                "AFAgentService.exe.config", "packet config", "Readme.txt", "readme");
            Assert.Equal(new object[] { null, null, null }, updater.Call("UpdateAgentVersion", null, null, null));

            Assert.Equal(new[] { "v2", "x64 v2", "local database", "local config", "readme" },
                new[] { "DalneVia.dll", "x64/Helper.dll", "Database.db3", "AFAgentService.exe.config", "Readme.txt" }.Select(f => File.ReadAllText(agent + f)));
            Assert.False(File.Exists(agent + "Obsolete.dll"));
            Assert.Empty(Directory.GetFiles(agent, "*.old*", SearchOption.AllDirectories));

            Directory.CreateDirectory(agent + "Locked.dll");
            OfferPacket(agent, new string[0], "DalneVia.dll", "v3", "Locked.dll", "cannot be written");
            Assert.Equal(new object[] { "ESilentException" }, updater.Call("UpdateAgentVersion", null, null, null));
            Assert.Equal("v2", File.ReadAllText(agent + "DalneVia.dll"));
            Assert.Empty(Directory.GetFiles(agent, "*.old*"));
        }

        private static List<string> EntryNames(byte[] zip)
        {
            var names = new List<string>();
            using (var stream = new ZipInputStream(new MemoryStream(zip)))
            {
                ZipEntry entry;
                while ((entry = stream.GetNextEntry()) != null)
                    names.Add(entry.Name);
            }
            return names;
        }

        [Fact]
        public void PackedLogHoldsTheLatestAgentLogsTheConfigsAndTheRequestedFiles()
        {
            string agent = TempFolder();
            var updater = UpdaterIn(agent);
            File.WriteAllText(agent + "requested.txt", "asked for");

            object[] packed = updater.Call("CreatePackedLog", new[] { agent + "requested.txt" }, null, null);
            Assert.Equal("AFLog" + DateTime.Today.ToString("yyyyMMdd"), packed[1]);
            Assert.Equal(new[] { "UpdaterLog.txt", "SyneLix.exe.config", "requested.txt" }, EntryNames((byte[])packed[2]));

            foreach (string name in new[] { "AFLog20240101.txt", "AFLog20240102.txt", "AFLogEncr20240102.txt", "AFLogbackup.txt", "af.txt" })
                File.WriteAllText(agent + "Log/" + name, name);
            packed = updater.Call("CreatePackedLog", null, null, null);
            Assert.Equal("AFLog20240102", packed[1]);
            Assert.Equal(new[] { "AFLog20240102.txt", "AFLog20240101.txt", "AFLogEncr20240102.txt", "UpdaterLog.txt", "SyneLix.exe.config" }, EntryNames((byte[])packed[2]));
            Assert.False(File.Exists(agent + "Log/af.txt"));
        }

        [Fact]
        public void PublishedVersionBringsAChangedFileAcross()
        {
            TestEnvironment.Ensure();
            string root = TempFolder();
            string published = root + "published", server = root + "server", installed = root + "installed", updated = root + "updated";
            foreach (string folder in new[] { published, installed })
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Same.dll"), "same");
                File.SetLastWriteTime(Path.Combine(folder, "Same.dll"), new DateTime(2024, 1, 1, 10, 0, 0));
            }
            File.WriteAllText(Path.Combine(installed, "Changed.dll"), "old");
            File.SetLastWriteTime(Path.Combine(installed, "Changed.dll"), new DateTime(2024, 1, 1, 10, 0, 0));
            File.WriteAllText(Path.Combine(published, "Changed.dll"), "new");
            File.SetLastWriteTime(Path.Combine(published, "Changed.dll"), new DateTime(2024, 3, 1, 10, 0, 0));

            new UpdateVersionProcessor { SorcFolderName = published, DestFolderName = server }.BuildVersion();
            TestEnvironment.Backend.Data["ClientUpdate"]["VersionFolder"] = server;

            var client = new UpdateVersionProcessor { HostName = TestEnvironment.ServerUrl.TrimEnd('/'), SorcFolderName = installed, DestFolderName = updated };
            var actions = client.CheckNewVersion(out bool updateNeed);
            Assert.True(updateNeed);
            Assert.Equal(UpdateFileAction.DownLoad, actions["Changed.dll"]);
            client.UpdateVersion(actions);

            Assert.Equal("new", File.ReadAllText(Path.Combine(updated, "Changed.dll")));
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), File.GetLastWriteTime(Path.Combine(updated, "Changed.dll")));
            Assert.Equal("same", File.ReadAllText(Path.Combine(updated, "Same.dll")));
        }
    }
}
