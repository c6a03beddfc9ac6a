using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using UpdateKernel;
using Xunit;

namespace Security.Tests
{
    public class ConfigFileCheckerTests
    {
        private const string DefaultConfig = "<configuration><appSettings /></configuration>";

        [Fact]
        public void BrokenConfigIsRestoredFromBackupOrDefault()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string withBackup = Guid.NewGuid() + ".config", withoutBackup = Guid.NewGuid() + ".config";
            File.WriteAllText(dir + withBackup, "<configuration><broken>");
            File.WriteAllText(dir + withBackup + ".back", "<configuration><good /></configuration>");
            File.WriteAllText(dir + withoutBackup, "not xml");

            new ConfigFileChecker(DefaultConfig).Check(new List<string> { withBackup, withoutBackup });

            Assert.Equal("<configuration><good /></configuration>", File.ReadAllText(dir + withBackup));
            Assert.Equal(DefaultConfig, File.ReadAllText(dir + withoutBackup + ".back"));
            Assert.Equal(DefaultConfig, File.ReadAllText(dir + withoutBackup));
        }

        [Fact]
        public void TwoAdjacentV2RuntimesEndBehindTheOthers()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory, name = Guid.NewGuid() + ".config";
            File.WriteAllText(dir + name, "<configuration><startup><supportedRuntime version=\"v2.0.50727\" /><supportedRuntime version=\"v2.0\" />" +
                "<supportedRuntime version=\"v4.0\" /></startup></configuration>");

            Assert.True(Task.Run(() => new ConfigFileChecker(DefaultConfig).Check(new List<string> { name })).Wait(TimeSpan.FromSeconds(10)));

            Assert.Equal(new[] { "v4.0", "v2.0.50727", "v2.0" },
                XDocument.Load(dir + name).Descendants("supportedRuntime").Select(e => (string)e.Attribute("version")));
        }
    }
}
