// Stand-in for the HTTP backend (see Program.cs): discovery. It keeps the file metadata each device
// registers (DeviceFiles, by device id and then by the file's AmazonFileId), answers which of them
// it holds, hands them back as folders and files to a device whose database is new, and records the
// device's scan completion and failed commits on its Devices entry.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        /// <summary>
        /// The caller's device, which must be one of its tenant's.
        /// </summary>
        private JObject CallerDevice(JObject body, JObject tenant)
        {
            Signed(tenant);
            var device = Devices.Cast<JObject>().FirstOrDefault(d => (int)d["Id"] == (int)body["DeviceId"] && (int)d["TenantId"] == (int)tenant["Id"]);
            if (device == null)
                throw new ValidationException("Unknown device");
            return device;
        }

        /// <summary>
        /// The files registered by the caller's device, by AmazonFileId.
        /// </summary>
        private JObject DeviceFiles(JObject body, JObject tenant)
        {
            string deviceId = (string)CallerDevice(body, tenant)["Id"];
            var all = (JObject)data["DeviceFiles"];
            if (all[deviceId] == null)
                all[deviceId] = new JObject();
            return (JObject)all[deviceId];
        }

        [Endpoint("api/Agent/storeFiles")]
        private object StoreFiles(JObject body, JObject tenant)
        {
            JObject files = DeviceFiles(body, tenant);
            DateTime uploaded = DateTime.UtcNow;
            foreach (JObject file in body["Files"])
            {
                string amazonId = (string)file["AmazonFileId"];
                var stored = (JObject)file.DeepClone();
                stored["Id"] = files[amazonId]?["Id"] ?? Guid.NewGuid().ToString();
                stored["UploadedTime"] = uploaded;
                stored["IsDeleted"] = false;
                files[amazonId] = stored;
            }
            return new { UploadedTime = uploaded };
        }

        [Endpoint("api/Agent/deleteFiles")]
        private object DeleteFiles(JObject body, JObject tenant)
        {
            JObject files = DeviceFiles(body, tenant);
            DateTime uploaded = DateTime.UtcNow;
            foreach (string amazonId in body["AmazonIds"])
            {
                if (files[amazonId] != null)
                {
                    files[amazonId]["UploadedTime"] = uploaded;
                    files[amazonId]["IsDeleted"] = true;
                }
            }
            return new { UploadedTime = uploaded };
        }

        /// <summary>
        /// The files held, with the time of their metadata and of their content entries (the
        /// tenant's MonitorEntries, see ContentSearch.cs).
        /// </summary>
        [Endpoint("api/Agent/getFilesInfo")]
        private object GetFilesInfo(JObject body, JObject tenant)
        {
            JObject files = DeviceFiles(body, tenant);
            JObject entries = TenantObject(tenant, "MonitorEntries");
            var items = body["AmazonIds"].Select(a => (string)a).Where(a => a != null && (files[a] != null || entries[a] != null))
                .Select(a => new
                {
                    AmazonId = a,
                    UploadedTime = files[a]?["UploadedTime"],
                    IsDeleted = (bool?)files[a]?["IsDeleted"] ?? false,
                    MonitorEntriesUploadedTime = entries[a]?["UploadedTime"]
                });
            return new { Items = items.ToList() };
        }

        /// <summary>
        /// Every folder of the device's files, numbered in name order: path parts joined by "\n".
        /// </summary>
        private static List<string> FolderPaths(JObject files)
        {
            var paths = new HashSet<string>();
            foreach (var file in files.Properties().Select(p => p.Value))
            {
                var parts = file["FileNameParts"].Select(p => (string)p).ToList();
                for (int i = 1; i < parts.Count; i++)
                    paths.Add(string.Join("\n", parts.Take(i)));
            }
            return paths.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        private static int PortionSize(JObject body)
        {
            int size = (int?)body["PortionSize"] ?? 0;
            return size > 0 ? size : int.MaxValue;
        }

        [Endpoint("api/Agent/getFolders")]
        private object GetFolders(JObject body, JObject tenant)
        {
            List<string> paths = FolderPaths(DeviceFiles(body, tenant));
            int startId = (int?)body["StartId"] ?? 0;
            var items = paths.Select((path, i) => new
            {
                Id = i + 1,
                RootId = path.Contains("\n") ? paths.IndexOf(path.Substring(0, path.LastIndexOf('\n'))) + 1 : (int?)null,
                Name = path.Substring(path.LastIndexOf('\n') + 1)
            });
            return new { Items = items.Where(f => f.Id > startId).Take(PortionSize(body)).ToList() };
        }

        [Endpoint("api/Agent/getFiles")]
        private object GetFiles(JObject body, JObject tenant)
        {
            JObject files = DeviceFiles(body, tenant);
            List<string> paths = FolderPaths(files);
            string startId = (string)body["StartId"] ?? "";
            var items = files.Properties().Select(p => p.Value).Select(f =>
            {
                var parts = f["FileNameParts"].Select(p => (string)p).ToList();
                return new
                {
                    Id = (string)f["Id"],
                    Name = parts.Last(),
                    AmazonFileId = (string)f["AmazonFileId"],
                    FolderId = paths.IndexOf(string.Join("\n", parts.Take(parts.Count - 1))) + 1,
                    Size = f["Size"],
                    LastModified = f["LastModified"],
                    Deleted = f["IsDeleted"],
                    IsEncrypted = f["IsEncrypted"]
                };
            });
            return new { Items = items.Where(f => string.CompareOrdinal(f.Id, startId) > 0).OrderBy(f => f.Id, StringComparer.Ordinal).Take(PortionSize(body)).ToList() };
        }

        [Endpoint("api/Agent/scanIsCompleted")]
        private object ScanIsCompleted(JObject body, JObject tenant)
        {
            CallerDevice(body, tenant)["ScanCompleted"] = DateTime.UtcNow;
            return new JObject();
        }

        [Endpoint("api/Agent/numberOfSendingAttemptsExceeded")]
        private object NumberOfSendingAttemptsExceeded(JObject body, JObject tenant)
        {
            JObject device = CallerDevice(body, tenant);
            if (device["FailedCommits"] == null)
                device["FailedCommits"] = new JArray();
            foreach (var detail in body["OperationsDetails"])
                ((JArray)device["FailedCommits"]).Add(detail);
            return new JObject();
        }
    }
}
