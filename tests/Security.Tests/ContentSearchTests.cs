using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DalneVia.Common;
using DalneVia.Helpers;
using DalneVia.Queues;
using Entities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Engine")]
    public class ContentSearchTests
    {
        private static JObject Tenant
        {
            get { return (JObject)TestEnvironment.Backend.Data["Tenants"][0]; }
        }

        /// <summary>
        /// The demo tenant's classifiers as the agent stores them, the rule file's text in place.
        /// </summary>
        private static Dictionary<int, AgentClassifier> TenantFilters()
        {
            var filters = Tenant["Classifiers"].ToObject<List<AgentClassifier>>();
            foreach (AgentClassifierRule rule in filters.SelectMany(f => f.Rules).Where(r => r.FileId != null))
                rule.Text = (string)Tenant["ClassifierRulesFiles"][rule.FileId];
            foreach (AgentClassifier filter in filters)
                AgentGlobal.ContentFilters[filter.Id] = filter;
            return filters.ToDictionary(f => f.Id);
        }

        private static void Prepare()
        {
            TestEnvironment.Ensure();
            if (ServerApi.Settings == null)
            {
                ServerApi.Settings = new AgentSettings();
                ServerApi.Settings.ParseDeviceSettings();
            }
            // The engine prepares the kernel at sign-in; files are read through it.
            if (!AgentGlobal.EncryptionKernel.IsPrepared())
                AgentGlobal.EncryptionKernel.Prepare((string)Tenant["EncryptionKey"]);
            Sql("delete from ContentSearchQueue; delete from ContentUploadQueue; delete from ContentCrashes; delete from ContentEntries");
        }

        private static int Sql(string sql)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            using (var command = new SqlCePooledCommand(sql, connection, transaction))
            {
                int result = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();
                return result;
            }
        }

        private static int AddChangedFile(string fileName)
        {
            Sql($"insert into DeviceFiles(FileName,Size,LastModified,FileNameHash,IsText) values('{fileName}',10,'2024-01-01',0,1)");
            int id = Sql("select max(Id) from DeviceFiles");
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                AgentGlobal.ContentSearchQueue.FileChanged(connection, transaction, id, true);
                transaction.Commit();
            }
            return id;
        }

        [Fact]
        public void ClassifiedFileEntriesAreUploadedOnceTheServerHasTheFile()
        {
            Prepare();
            ServerApi.Authenticate((string)Tenant["AgentKey"]);
            TenantFilters();
            int id = AddChangedFile("/docs/memo-" + Guid.NewGuid().ToString("N") + ".txt");

            List<DeviceFile> files = AgentGlobal.ContentSearchQueue.GetFilesToProcess(out List<AgentClassifier> filters);
            Assert.Equal(new[] { id }, files.Select(f => f.Id));
            Assert.Contains(filters, f => f.Id == 101);
            var entries = new List<AgentFileContentEntry> { new AgentFileContentEntry { FileId = id, FilterId = 101, EntryCount = 3, UniqueEntryCount = 2 } };
            var parseResults = new Dictionary<int, FileParseResult> { { id, new FileParseResult { ParseResult = EFileParseResult.Successful } } };
            AgentGlobal.ContentSearchQueue.ProcessFilesFinish(files, filters, entries, parseResults);
            Assert.Equal(0, AgentGlobal.ContentSearchQueue.PendingCount);
            Assert.Empty(AgentGlobal.ContentSearchQueue.GetEntriesToUpload());

            string amazonId = "1/test/" + id;
            Sql($"update DeviceFiles set AmazonId='{amazonId}' where Id={id}");
            List<AgentSendContentEntry> toUpload = AgentGlobal.ContentSearchQueue.GetEntriesToUpload();
            var request = new AgentSendContentEntryRequest { DeviceId = ServerApi.DeviceId };
            request.Files.AddRange(toUpload.Select(e => new AgentContentEntryFile
            {
                AmazonFileId = e.AmazonFileId,
                Entries = e.Entries.Select(x => new AgentContentEntryItem { FilterId = x.FilterId, EntryCount = x.EntryCount, UniqueEntryCount = x.UniqueEntryCount }).ToList()
            }));
            Assert.Equal(0, ServerApi.UploadFileContentEntries(request, out DateTime? sendTime));
            AgentGlobal.ContentSearchQueue.UploadEntriesFinish(toUpload, sendTime);

            JToken stored = Tenant["MonitorEntries"][amazonId]["Entries"].Single();
            Assert.Equal(new[] { 101, 3, 2 }, new[] { (int)stored["FilterId"], (int)stored["EntryCount"], (int)stored["UniqueEntryCount"] });
            Assert.Equal(0, AgentGlobal.ContentSearchQueue.UploadPendingCount);
        }

        [Fact]
        public void SearchCountsKeywordAndMissesFileWithoutIt()
        {
            Prepare();
            AgentClassifier keywords = TenantFilters()[101];
            string dir = Path.Combine(Path.GetTempPath(), "content-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "hit.txt"), "Confidential, keep it confidential.");
            File.WriteAllText(Path.Combine(dir, "miss.txt"), "Nothing to see.");
            var files = new[] { "hit.txt", "miss.txt" }.Select((name, i) => new DeviceFile { Id = i + 1, FileName = Path.Combine(dir, name), Size = 40 }).ToList();

            Dictionary<int, FileParseResult> parseResults;
            List<AgentFileContentEntry> entries;
            using (var searcher = new EventsFilterSearcher(new List<AgentClassifier> { keywords }))
                entries = searcher.Search(files, new[] { 101 }, 10000, false, out parseResults);

            AgentFileContentEntry entry = Assert.Single(entries);
            Assert.Equal(new[] { 1, 101, 2, 1 }, new[] { entry.FileId, entry.FilterId, entry.EntryCount, entry.UniqueEntryCount });
            Assert.All(new[] { 1, 2 }, id => Assert.Equal(EFileParseResult.Successful, parseResults[id].ParseResult));
        }

        [Fact]
        public void CompoundFilterCombinesItsFiltersAsItsGroupsSay()
        {
            Prepare();
            Dictionary<int, AgentClassifier> filters = TenantFilters();
            AgentClassifier compound = filters[104];
            var files = new[] { "memo.txt", "plan.csv", "report.doc", "list.txt" }.Select((name, i) => new DeviceFile { Id = 900001 + i, FileName = "/docs/" + name }).ToList();
            var found = new List<AgentFileContentEntry>
            {
                new AgentFileContentEntry { FileId = 900001, FilterId = 101, EntryCount = 3, UniqueEntryCount = 1 },
                new AgentFileContentEntry { FileId = 900002, FilterId = 101, EntryCount = 1, UniqueEntryCount = 1 },
                new AgentFileContentEntry { FileId = 900002, FilterId = 102, EntryCount = 4, UniqueEntryCount = 2 },
                new AgentFileContentEntry { FileId = 900003, FilterId = 101, EntryCount = 5, UniqueEntryCount = 5 },
            };
            var searched = new List<AgentClassifier> { filters[101], filters[102], compound };

            List<AgentFileContentEntry> either = new CompoundCalculator().Calculate(files, new List<AgentClassifier> { compound }, searched, null, found);
            Assert.Equal(new[] { 900001, 900002 }, either.Select(e => e.FileId));
            Assert.Equal(new[] { 3, 2 }, either.Select(e => e.EntryCount));

            compound.CompoundGroups[0].LogicalOperator = ECompoundLogicalOperator.And;
            List<AgentFileContentEntry> both = new CompoundCalculator().Calculate(files, new List<AgentClassifier> { compound }, searched, null, found);
            Assert.Equal(new[] { 900002 }, both.Select(e => e.FileId));
        }

        [Fact]
        public void CompoundCountsContentFiltersOnlyAndASourceFilterSentWithoutSourceMatchesNoCloudFile()
        {
            Prepare();
            TenantFilters();
            var classifiers = (JArray)Tenant["Classifiers"];
            var added = new[]
            {
                JObject.FromObject(new { Id = 451, Name = "Printing", Active = true, Type = EMonitorFilterType.ByChannels }),
                JObject.FromObject(new { Id = 452, Name = "Any source", Active = true, Type = EMonitorFilterType.ByFileSource }),
            };
            List<FileSourceFolderDeviceInfo> cloudFolders = AgentGlobal.CloudSourcesCache.GetCloudSources();
            try
            {
                foreach (JObject classifier in added)
                    classifiers.Add(classifier);
                ServerApi.Authenticate((string)Tenant["AgentKey"]);
                foreach (AgentClassifier filter in ServerApi.GetClassifiers())
                    AgentGlobal.ContentFilters[filter.Id] = filter;
                AgentGlobal.CloudSourcesCache.BuildFoldersDictionary(new List<FileSourceFolderDeviceInfo>
                {
                    new FileSourceFolderDeviceInfo { FileSourceType = EFileSourceType.DropBox, FolderName = "/cloud/Dropbox/" }
                });
                var file = new DeviceFile { Id = 900011, FileName = "/cloud/Dropbox/memo.txt" };
                var found = new[] { 101, 451 }.Select(id => new AgentFileContentEntry { FileId = file.Id, FilterId = id, EntryCount = 2, UniqueEntryCount = 1 }).ToList();
                List<AgentClassifier> compounds = new[] { 101, 451, 452 }.Select(id => new AgentClassifier
                {
                    Id = 9000 + id, Type = EMonitorFilterType.Compound, CompoundRootLogicalOperator = ECompoundLogicalOperator.And,
                    CompoundGroups = { new AgentClassifierCompoundGroup { LogicalOperator = ECompoundLogicalOperator.And, ClassifierIds = { id } } }
                }).ToList();

                List<AgentFileContentEntry> entries = new CompoundCalculator().Calculate(new List<DeviceFile> { file }, compounds,
                    new List<AgentClassifier> { AgentGlobal.ContentFilters[101] }, null, found);

                Assert.Equal(new[] { 9101 }, entries.Select(e => e.FilterId));
            }
            finally
            {
                foreach (JObject classifier in added)
                    classifier.Remove();
                AgentGlobal.ContentFilters.Remove(451);
                AgentGlobal.ContentFilters.Remove(452);
                TenantFilters();
                AgentGlobal.CloudSourcesCache.BuildFoldersDictionary(cloudFolders);
            }
        }

        [Fact]
        public void CloudScanGoesOnPastAUserWhoseDropboxInfoIsBroken()
        {
            Prepare();
            const string profileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-900-1";
            string profile = Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid().ToString("N"));
            string oneDrive = Path.Combine(Path.GetTempPath(), "onedrive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(oneDrive);
            Directory.CreateDirectory(profile + "/AppData/Local/Dropbox");
            File.WriteAllText(profile + "/AppData/Local/Dropbox/info.json", "{ \"personal\": { \"path\": ");
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                try
                {
                    // A signed-in user with a profile and a broken info.json, then a hive without a profile.
                    machine.CreateSubKey(profileList).SetValue("ProfileImagePath", profile);
                    users.CreateSubKey(@"S-1-5-21-900-1\Software").Dispose();
                    users.CreateSubKey(@"S-1-5-21-900-2\Software\SyncEngines\Providers\OneDrive\g1").SetValue("MountPoint", oneDrive);

                    AgentGlobal.CloudSourcesCache.ApplyCloudSources(first: false);

                    Assert.Equal(new[] { oneDrive.Replace('/', '\\') + @"\" }, AgentGlobal.CloudSourcesCache.GetOneDriveFolders());
                }
                finally
                {
                    machine.DeleteSubKeyTree(profileList, false);
                    users.DeleteSubKeyTree("S-1-5-21-900-1", false);
                    users.DeleteSubKeyTree("S-1-5-21-900-2", false);
                    AgentGlobal.CloudSourcesCache.ApplyCloudSources(first: false);
                }
            }
        }

        [Fact]
        public void FileThatCrashedTheParserIsKeptOutOfTheNextPass()
        {
            Prepare();
            TenantFilters();
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Log");
            int crashed = AddChangedFile("/docs/crash-" + Guid.NewGuid().ToString("N") + ".txt");
            int other = AddChangedFile("/docs/other-" + Guid.NewGuid().ToString("N") + ".txt");

            ContentCrashesHelper.PutContentCrashes(new[] { crashed }, DateTime.Now.Ticks);
            Assert.Equal(1, ContentCrashesHelper.ProcessContentCrashes());
            Assert.Equal(new[] { other }, AgentGlobal.ContentSearchQueue.GetFilesToProcess(out _).Select(f => f.Id));
            Assert.Equal(1, AgentGlobal.ContentSearchQueue.PendingCount);

            long episode = DateTime.Now.Ticks;
            ContentCrashesHelper.PutContentCrashes(new[] { other }, episode);
            ContentCrashesHelper.RemoveContentCrashes(episode);
            Assert.Equal(1, ContentCrashesHelper.ProcessContentCrashes());
        }
    }
}
