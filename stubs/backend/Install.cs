// Stand-in for the HTTP backend (see Program.cs): the update server's sign-in by agent key and the
// notice of a device uninstalled by its user.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        [Endpoint("api/Updater/get-token")]
        private object UpdaterToken(JObject body, JObject tenant)
        {
            return TokenByAgentKey(body, tenant);
        }

        [Endpoint("api/Updater/uninstall-device")]
        private object UninstallDevice(JObject body, JObject tenant)
        {
            Signed(tenant);
            var device = Devices.Cast<JObject>().FirstOrDefault(d => (int)d["TenantId"] == (int)tenant["Id"] && SameKey(d["Identifier"], body["DeviceIdentifier"]));
            if (device != null)
                device["Uninstalled"] = true;
            return new JObject();
        }
    }
}
