// Content search endpoints of the backend stand-in: the tenant's content filters (classifiers),
// the zipped rule texts they refer to, the content entries the agent uploads and the on-the-fly
// markers kept from them. Data: a tenant's "Classifiers" (the agent's AgentClassifier shape) and
// "ClassifierRulesFiles" (rule file id -> text) in backend.json; uploaded entries are kept in the
// tenant's "MonitorEntries" (AmazonFileId -> the posted file with its UploadedTime).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        private static JObject Caller(JObject tenant)
        {
            if (tenant == null)
                throw new Exception("No tenant for this token");
            return tenant;
        }

        private static JObject TenantObject(JObject tenant, string name)
        {
            if (!(tenant[name] is JObject value))
                tenant[name] = value = new JObject();
            return value;
        }

        [Endpoint("api/Agent/getClassifiers")]
        private object GetClassifiers(JObject body, JObject tenant)
        {
            return Caller(tenant)["Classifiers"] ?? new JArray();
        }

        [Endpoint("api/Agent/getClassifierRulesFiles")]
        private object GetClassifierRulesFiles(JObject body, JObject tenant)
        {
            JObject files = TenantObject(Caller(tenant), "ClassifierRulesFiles");
            var items = ((JArray)body["FileIds"] ?? new JArray()).Select(id => (string)id).Where(id => files[id] != null)
                .Select(id => new { FileId = id, Data = Zip(id + ".txt", (string)files[id]), FileKind = 1 });
            return new { Items = items.ToList() };
        }

        private static string Zip(string entryName, string text)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), new UTF8Encoding(false)))
                    writer.Write(text);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        [Endpoint("api/Agent/storeFilesMonitorEntries")]
        private object StoreFilesMonitorEntries(JObject body, JObject tenant)
        {
            JObject entries = TenantObject(Caller(tenant), "MonitorEntries");
            DateTime uploadedTime = DateTime.UtcNow;
            foreach (JObject file in (JArray)body["Files"] ?? new JArray())
            {
                var stored = (JObject)file.DeepClone();
                stored["UploadedTime"] = uploadedTime;
                entries[(string)file["AmazonFileId"]] = stored;
            }
            return new { UploadedTime = uploadedTime };
        }

        /// <summary>
        /// The files with entries of filters of the requested types, by AmazonFileId after
        /// StartAmazonId, PortionSize at a time.
        /// </summary>
        [Endpoint("api/Agent/getFilesByContentFilterType")]
        private object GetFilesByContentFilterType(JObject body, JObject tenant)
        {
            var types = ((JArray)body["FilterTypes"] ?? new JArray()).Select(t => (int)t).ToList();
            var filterIds = ((JArray)Caller(tenant)["Classifiers"] ?? new JArray()).Where(c => types.Contains((int)c["Type"])).Select(c => (int)c["Id"]).ToList();
            string start = (string)body["StartAmazonId"];
            int portion = (int?)body["PortionSize"] ?? 0;
            var files = TenantObject(tenant, "MonitorEntries").Properties()
                .Where(p => start == null || string.CompareOrdinal(p.Name, start) > 0)
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => new { AmazonFileId = p.Name, FilterIds = ((JArray)p.Value["Entries"] ?? new JArray()).Select(e => (int)e["FilterId"]).Where(filterIds.Contains).ToList() })
                .Where(f => f.FilterIds.Count > 0);
            return (portion > 0 ? files.Take(portion) : files).ToList();
        }
    }
}
