// Stand-in for the HTTP backend (see Program.cs): api/ClientUpdate/, the updater service's device
// data (flags and the offered versions), its agent update packet with the special file list, log
// uploads (kept as posted/<file name>.zip), and the version folder the per-file updater publishes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        private JObject ClientUpdate
        {
            get { return (JObject)data["ClientUpdate"]; }
        }

        // A device that names an agent key must be one of a tenant's; with none it gets the general answers.
        private bool UnknownDevice(JObject body)
        {
            return body["AgentKey"] != null && body["AgentKey"].Type != JTokenType.Null && !Tenants.Any(t => SameKey(t["AgentKey"], body["AgentKey"]));
        }

        private static object Done(string error = "")
        {
            return new { ErrorMessage = error };
        }

        [Endpoint("api/ClientUpdate/GetDeviceData")]
        private object GetDeviceData(JObject body, JObject tenant)
        {
            if (!Tenants.Any(t => SameKey(t["AgentKey"], body["AgentKey"])))
                return Done("Unknown device");
            var c = ClientUpdate;
            string version = c["UpdaterVersion"] + "\r\n" + c["AgentVersion"];
            if (c["DeviceAgentVersion"].Type != JTokenType.Null)
                version += "\r\n" + c["DeviceUpdaterVersion"] + "\r\n" + c["DeviceAgentVersion"];
            return new
            {
                ErrorMessage = "",
                Active = c["Active"],
                UnunstallKey = c["UninstallKey"],
                LogNeed = c["LogNeed"],
                NeedFiles = c["NeedFiles"],
                Version = version,
                NextVersionCheck = c["NextVersionCheck"],
                IconExtensionEnabled = c["IconExtensionEnabled"],
                MenuExtensionEnabled = c["MenuExtensionEnabled"]
            };
        }

        [Endpoint("api/ClientUpdate/GetSpecial")]
        private object GetSpecial(JObject body, JObject tenant)
        {
            if (UnknownDevice(body))
                throw new ValidationException("Unknown device");
            return string.Join("\r\n", ClientUpdate["Special"].Select(l => (string)l));
        }

        [Endpoint("api/ClientUpdate/GetUpdatePacket")]
        private object GetUpdatePacket(JObject body, JObject tenant)
        {
            if (UnknownDevice(body))
                throw new ValidationException("Unknown device");
            return File.ReadAllBytes((string)ClientUpdate["Packet"]);
        }

        [Endpoint("api/ClientUpdate/SendLog")]
        private object SendLog(JObject body, JObject tenant)
        {
            if (UnknownDevice(body))
                return Done("Unknown device");
            File.WriteAllBytes(Path.Combine(postedFolder, Path.GetFileName((string)body["FileName"]) + ".zip"), (byte[])body["Content"]);
            ClientUpdate["LogNeed"] = false;
            return Done();
        }

        [Endpoint("api/ClientUpdate/SendUninstalled")]
        private object SendUninstalled(JObject body, JObject tenant)
        {
            ClientUpdate["UninstallKey"] = false;
            return Done();
        }

        [Endpoint("api/ClientUpdate/RegisterDeviceException")]
        private object RegisterDeviceException(JObject body, JObject tenant)
        {
            return Done();
        }

        private string VersionFile(JObject body)
        {
            return Path.Combine((string)ClientUpdate["VersionFolder"], ((string)body["name"]).Replace('\\', '/'));
        }

        [Endpoint("api/ClientUpdate/GetVersionsNew")]
        private object GetVersionsNew(JObject body, JObject tenant)
        {
            var versions = new List<object>();
            foreach (string name in new[] { "Version.xml", "SubVersion.xml" })
                foreach (var file in XDocument.Load(Path.Combine((string)ClientUpdate["VersionFolder"], name)).Root.Elements("File"))
                    versions.Add(new { FileName = (string)file.Attribute("Name"), Version = (long)file.Attribute("Version"), Folder = (string)file.Attribute("Folder") });
            return new { ErrorMessage = "", Versions = versions };
        }

        [Endpoint("api/ClientUpdate/GetFileEx")]
        private object GetFileEx(JObject body, JObject tenant)
        {
            return File.ReadAllBytes(VersionFile(body));
        }

        [Endpoint("api/ClientUpdate/GetFileAttributesEx")]
        private object GetFileAttributesEx(JObject body, JObject tenant)
        {
            string file = VersionFile(body);
            if (!File.Exists(file))
                return Done("No file " + body["name"]);
            return new
            {
                ErrorMessage = "",
                Attributes = File.GetAttributes(file),
                CreationTime = File.GetCreationTime(file),
                AccessTime = File.GetLastAccessTime(file),
                WriteTime = File.GetLastWriteTime(file)
            };
        }
    }
}
