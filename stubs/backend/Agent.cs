// Stand-in for the HTTP backend (see Program.cs): the agent's sign-in path, device registration and
// the device's settings.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        private JArray Devices
        {
            get { return (JArray)data["Devices"]; }
        }

        private static JObject Signed(JObject tenant)
        {
            if (tenant == null)
                throw new ValidationException("Not signed in");
            return tenant;
        }

        [Endpoint("api/Agent/registerDevice2")]
        private object RegisterDevice(JObject body, JObject tenant)
        {
            Signed(tenant);
            var device = Devices.Cast<JObject>().FirstOrDefault(d => (int)d["TenantId"] == (int)tenant["Id"] && SameKey(d["Identifier"], body["Identifier"]));
            bool added = device == null;
            if (added)
            {
                device = new JObject { ["Id"] = Devices.Count + 1, ["TenantId"] = tenant["Id"], ["Identifier"] = body["Identifier"] };
                Devices.Add(device);
            }
            device["Name"] = body["Name"];
            device["MacAddress"] = body["MacAddress"];
            return new { DeviceId = (int)device["Id"], IsNewDeviceAdded = added, ResyncKey = false,
                InstallKey = (string)tenant["AgentKey"], UninstallKey = (string)tenant["UninstallKey"] };
        }

        [Endpoint("api/Agent/getCurrentUserInfo2")]
        private object GetCurrentUserInfo(JObject body, JObject tenant)
        {
            Signed(tenant);
            var device = Devices.Cast<JObject>().First(d => (int)d["Id"] == (int)body["DeviceId"]);
            var settings = (JObject)tenant["Device"].DeepClone();
            settings["Id"] = device["Id"];
            settings["Name"] = device["Name"];
            return new JObject
            {
                ["Tenant"] = new JObject
                {
                    ["Id"] = tenant["Id"], ["Name"] = tenant["Name"], ["SubscriptionType"] = tenant["SubscriptionType"],
                    ["EncryptPassword"] = tenant["EncryptionKey"]
                },
                ["Device"] = settings,
                ["Extensions"] = tenant["Extensions"],
                ["FolderRules"] = tenant["FolderRules"]
            };
        }

        [Endpoint("api/Agent/resetResyncKey")]
        [Endpoint("api/Agent/updateSourceTypesFolders")]
        [Endpoint("api/Agent/registerDeviceException")]
        [Endpoint("api/Agent/storeDeviceInfo")]
        private object Keep(JObject body, JObject tenant)
        {
            return new JObject();
        }
    }
}
