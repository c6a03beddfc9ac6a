// Stand-in endpoints for live monitoring: the caller's tenant's statistic channels and rules
// (StatisticChannels and Rules of the tenant in backend.json), and the statistic files the agent
// uploads, read and kept under FileStatistics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public partial class BackendServer
    {
        private static readonly string[] EventKinds = { "Create", "Open", "Change", "Rename", "Move", "Copy", "SaveAs", "Delete", "FileClose" };

        [Endpoint("api/Agent/getStatisticChannels")]
        private object GetStatisticChannels(JObject body, JObject tenant)
        {
            return tenant != null && tenant["StatisticChannels"] != null ? tenant["StatisticChannels"] : new JArray();
        }

        [Endpoint("api/Agent/getRules")]
        private object GetRules(JObject body, JObject tenant)
        {
            return tenant != null && tenant["Rules"] != null ? tenant["Rules"] : new JArray();
        }

        /// <summary>
        /// Reads the records the agent's FileStatisticLogger writes.
        /// </summary>
        [Endpoint("api/Agent/uploadFileStatistic")]
        private object UploadFileStatistic(JObject body, JObject tenant)
        {
            var events = new JArray();
            using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String((string)body["Data"])), Encoding.UTF8))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    var item = new JObject
                    {
                        ["Time"] = DateTime.FromFileTimeUtc(reader.ReadInt64()),
                        ["EventKind"] = EventKinds[reader.ReadInt32()],
                        ["FileName"] = reader.ReadString(),
                        ["OldFileName"] = reader.ReadString(),
                        ["DriveType"] = reader.ReadInt32(),
                        ["OldDriveType"] = reader.ReadInt32(),
                        ["ProcessName"] = reader.ReadString(),
                        ["SubService"] = reader.ReadString(),
                        ["SessionId"] = reader.ReadInt32(),
                        ["UserSid"] = reader.ReadString(),
                        ["Prevented"] = reader.ReadBoolean(),
                        ["SensitiveType"] = reader.ReadInt32(),
                        ["IsEncrypted"] = reader.ReadBoolean()
                    };
                    var filters = new JArray();
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        filters.Add(new JObject { ["FilterId"] = reader.ReadInt32(), ["EntryCount"] = reader.ReadInt32(), ["UniqueEntryCount"] = reader.ReadInt32() });
                    }
                    item["ContentFilters"] = filters;
                    if (reader.ReadBoolean())
                    {
                        item["Rule"] = new JObject { ["RuleId"] = reader.ReadInt32(), ["RuleName"] = reader.ReadString(), ["Reason"] = reader.ReadString() };
                    }
                    events.Add(item);
                }
            }
            if (data["FileStatistics"] == null)
            {
                data["FileStatistics"] = new JArray();
            }
            ((JArray)data["FileStatistics"]).Add(new JObject
            {
                ["TenantId"] = tenant != null ? tenant["Id"] : null,
                ["DeviceId"] = body["DeviceId"],
                ["FileName"] = body["FileName"],
                ["Events"] = events
            });
            Console.WriteLine($"statistic file {body["FileName"]}: {events.Count} events");
            return new JObject();
        }
    }
}
