// Stand-in endpoints for the agent's heartbeat (ping, device state, CPU usage, security info) and
// for the backend's data requests, each for a signed-in caller: "DataRequests" in the data file are
// served to every device until that device has sent a result for them; results are kept, unzipped,
// in "DataRequestResults".
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        [Endpoint("api/Agent/ping")]
        [Endpoint("api/Agent/updateDeviceCurrentState")]
        [Endpoint("api/Agent/sendCpuUsage")]
        [Endpoint("api/Agent/updateAgentSecurityInfo")]
        private object ActivityReceived(JObject body, JObject tenant)
        {
            Signed(tenant);
            return new { };
        }

        private JArray DataArray(string name)
        {
            if (data[name] == null)
                data[name] = new JArray();
            return (JArray)data[name];
        }

        [Endpoint("api/Agent/getDataRequests")]
        private object GetDataRequests(JObject body, JObject tenant)
        {
            Signed(tenant);
            var answered = DataArray("DataRequestResults").Where(r => (int)r["DeviceId"] == (int)body["DeviceId"]).Select(r => (int)r["RequestId"]).ToList();
            return new JArray(DataArray("DataRequests").Where(r => !answered.Contains((int)r["Id"])));
        }

        [Endpoint("api/Agent/sendDataRequestsResult")]
        private object SendDataRequestsResult(JObject body, JObject tenant)
        {
            Signed(tenant);
            foreach (JObject result in body["Results"])
            {
                string text = null;
                if (result["Data"].Type != JTokenType.Null)
                    using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)result["Data"]))))
                    using (var reader = new StreamReader(zip.GetEntry("body").Open()))
                        text = reader.ReadToEnd();
                DataArray("DataRequestResults").Add(new JObject
                {
                    ["DeviceId"] = body["DeviceId"],
                    ["RequestId"] = result["RequestId"],
                    ["Succesful"] = result["Succesful"],
                    ["Text"] = text
                });
            }
            return new { };
        }
    }
}
