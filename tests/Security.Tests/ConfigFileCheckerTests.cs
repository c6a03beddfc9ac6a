using System;
using System.Collections.Generic;
using System.IO;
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
    }
}
