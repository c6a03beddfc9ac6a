using AFAgentServiceCommon.Classes;
using Entities;
using Xunit;

namespace Security.Tests
{
    public class ConfigFileTests
    {
        [Fact]
        public void SavedValuesLoadBack()
        {
            var saved = new ConfigFile
            {
                AgentKey = "AAAA-1111", UserName = "user@example.org", Password = "pw", UseAgentkey = false,
                MacAddress = "00AABBCCDDEE", UninstallKey = "UN-1", PartnerKey = "PK", CustomerName = "Customer",
                SubscriptionType = ESubscriptionType.OneTimeScan, IconHidden = true, DeviceName = "device-1"
            };
            saved.Save();

            var loaded = new ConfigFile();
            loaded.Load();

            Assert.Equal(
                new object[] { "AAAA-1111", "user@example.org", "pw", false, "00AABBCCDDEE", "UN-1", "PK", "Customer", ESubscriptionType.OneTimeScan, true, "device-1", saved.ComputerId },
                new object[] { loaded.AgentKey, loaded.UserName, loaded.Password, loaded.UseAgentkey, loaded.MacAddress, loaded.UninstallKey, loaded.PartnerKey, loaded.CustomerName, loaded.SubscriptionType, loaded.IconHidden, loaded.DeviceName, loaded.ComputerId });
        }
    }
}
