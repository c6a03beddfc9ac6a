using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using DalneVia.Queues;
using DalneVia.Timers;
using Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Engine")]
    public class DiscoveryTests
    {
        private static string NewFolder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "discovery-" + Guid.NewGuid().ToString("N"));
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), file);
            }
            return folder;
        }

        private static ScanTask NewScanTask(string folder)
        {
            var settings = new EaseFilterSettings();
            settings.Extensions.Add(".docx");
            settings.FolderSettings.Add(new EaseFilterFolderSetting(folder, EaseFilterFolderType.Usual));
            return new ScanTask { Settings = settings };
        }

        private static void RunToEnd(ScanTask scanTask)
        {
            var done = new ManualResetEvent(false);
            Exception error = null;
            scanTask.OnFirstScanFinished += (t, oldValue) => done.Set();
            scanTask.OnException += (t, ex) => { error = ex; done.Set(); };
            scanTask.Start();
            Assert.True(done.WaitOne(30000));
            scanTask.Stop();
            Assert.Null(error);
        }

        private static void Tick(TimerServiceBase timer, Func<bool> done)
        {
            timer.Run(3600, true);
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            timer.Stop();
            Assert.True(done());
        }

        private static object Execute(string sql, params object[] values)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            using (var command = new SqlCePooledCommand(sql, connection, transaction))
            {
                if (values.Length > 0)
                {
                    command.SetParamValue("@SendTime", values[0]);
                    command.SetParamValue("@AskingCount", values[1]);
                }
                object result = command.ExecuteScalar();
                transaction.Commit();
                return result;
            }
        }

        [Theory]
        [InlineData(null, new[] { "a/b/two.docx", "a/one.docx", "c/three.docx", "top.docx" })]
        [InlineData("a/one.docx", new[] { "c/three.docx", "top.docx" })]
        [InlineData("a/b/zz.docx", new[] { "a/one.docx", "c/three.docx", "top.docx" })]
        public void ScanReportsEachNeededFileOnceInNameOrderAndResumesAfterTheLastScannedFile(string lastScanned, string[] expected)
        {
            string folder = NewFolder("top.docx", "a/one.docx", "a/b/two.docx", "c/three.docx", "c/skip.txt");
            ScanTask scanTask = NewScanTask(folder);
            var scanned = new List<string>();
            scanTask.OnStartScanStarted += (ScanTask t, out string last, out bool first) =>
            {
                last = lastScanned == null ? null : Path.Combine(folder, lastScanned);
                first = false;
            };
            scanTask.OnScanFile += (t, info) => scanned.Add(info.TempFullName);

            RunToEnd(scanTask);

            Assert.Equal(expected.Select(f => Path.Combine(folder, f)), scanned);
        }

        /// <summary>
        /// A new device signed in at the stand-in, with the given files registered there before (as
        /// they are on disk, or as missing ones were), and a new database seeded from them as on a
        /// reinstall. Returns the files the stand-in holds for the device.
        /// </summary>
        private static JObject SignInAndSeed(params string[] registered)
        {
            TestEnvironment.Ensure();
            AgentGlobal.OfflineMode = false;
            AgentGlobal.DeviceIdentifier = Guid.NewGuid().ToString();
            ServerApi.Authenticate("AAAA-1111-BBBB-2222");
            ServerApi.RegisterDevice(new AgentRegisterDeviceRequest { Identifier = AgentGlobal.DeviceIdentifier, Name = "discovery-tests" });
            ServerApi.GetCurrentUserInfo();
            var request = new AgentFullFileInfoRequest { DeviceId = ServerApi.DeviceId };
            foreach (string file in registered)
                request.Files.Add(new AgentFullFileInfo { FileNameParts = file.Split(Path.DirectorySeparatorChar).ToList(), AmazonFileId = file,
                    LastModified = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.UtcNow, Size = File.Exists(file) ? new FileInfo(file).Length : 1 });
            ServerApi.SendFileToServer(request, out DateTime? sendTime);
            AgentGlobal.PersistentQueue.ClearDeviceFiles();
            AgentGlobal.PersistentQueue.Prepare();
            AgentGlobal.PersistentQueue.Creds = new RemoteCredentials { TenantId = ServerApi.Settings.Tenant.Id, DeviceName = "discovery-tests" };
            return (JObject)TestEnvironment.Backend.Data["DeviceFiles"][ServerApi.DeviceId.ToString()];
        }

        /// <summary>
        /// A scan of the folder into the database, wired as AgentEngine wires it with discovery on.
        /// </summary>
        private static void Scan(string folder)
        {
            PersistentQueue queue = AgentGlobal.PersistentQueue;
            ScanTask scanTask = NewScanTask(folder);
            scanTask.OnStartScanStarted += (ScanTask t, out string last, out bool first) => queue.ScanStarted(out last, out first);
            scanTask.OnScanFile += (t, info) => queue.ScanUpdateFile(info);
            scanTask.OnStartScanFinished += (t, count) => queue.ScanFinished();
            scanTask.OnFindDeletedFilesStarted += t => queue.FindDeletedFilesStarted();
            scanTask.OnFillDatabaseFiles += (t, files, lastFileId) => queue.FillFilesForFindDeleted(files, lastFileId);
            scanTask.OnDeletedFileFound += (t, file) => queue.DeletedFileFound(file);
            scanTask.OnFindDeletedFilesFinished += (t, count) => queue.FindDeletedFilesFinished();
            RunToEnd(scanTask);
        }

        [Fact]
        public void ScanRegistersEveryFileOnceAndASecondScanAddsNone()
        {
            string folder = NewFolder("top.docx", "a/one.docx", "a/b/two.docx", "a/b/skip.txt");
            JObject stored = SignInAndSeed();
            var queueTimer = new QueueTimerService { Creds = AgentGlobal.PersistentQueue.Creds, DiscoveryEnabled = true };

            Scan(folder);
            Tick(queueTimer, () => stored.Count == 3);
            Scan(folder);

            Assert.Equal(new[] { "a/b/two.docx", "a/one.docx", "top.docx" }.Select(f => Path.Combine(folder, f)),
                stored.Properties().Select(p => string.Join(Path.DirectorySeparatorChar.ToString(), p.Value["FileNameParts"])).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(0L, (long)Execute("select count(*) from UploadQueue where SendTime is null"));
        }

        [Fact]
        public void FileDeletedBetweenScansIsFoundAndRegisteredDeleted()
        {
            string folder = NewFolder("sub/kept.docx");
            string kept = Path.Combine(folder, "sub", "kept.docx"), gone = Path.Combine(folder, "sub", "gone.docx");
            JObject stored = SignInAndSeed(kept, gone);

            Scan(folder);
            var files = new List<BaseDeviceFile>();
            AgentGlobal.PersistentQueue.FillFilesForFindDeleted(files, 0);
            Tick(new QueueTimerService { Creds = AgentGlobal.PersistentQueue.Creds, DiscoveryEnabled = true }, () => (bool)stored[gone]["IsDeleted"]);

            Assert.Equal(new[] { kept }, files.Select(f => f.FileName));
            Assert.False((bool)stored[kept]["IsDeleted"]);
        }

        [Fact]
        public void FileTheBackendNeverConfirmsIsReportedAsFailedCommit()
        {
            string folder = NewFolder("kept.docx");
            string gone = Path.Combine(folder, "gone.docx");
            JObject stored = SignInAndSeed(Path.Combine(folder, "kept.docx"), gone);
            stored.Remove(gone);
            Scan(folder);
            var queueTimer = new QueueTimerService { Creds = AgentGlobal.PersistentQueue.Creds, DiscoveryEnabled = true };
            Tick(queueTimer, () => (long)Execute("select count(*) from UploadQueue where SendTime is not null") == 1);

            // Asked once and not confirmed: queued again and sent in the next pass.
            Execute("update UploadQueue set SendTime=@SendTime, AskingCount=@AskingCount", DateTime.UtcNow.AddDays(-1), 0);
            Tick(queueTimer, () => (long)Execute("select count(*) from UploadQueue where SendTime is null and AskingCount=1") == 1);
            Tick(queueTimer, () => (long)Execute("select count(*) from UploadQueue where SendTime is not null and AskingCount=1") == 1);

            Execute("update UploadQueue set SendTime=@SendTime, AskingCount=@AskingCount", DateTime.UtcNow.AddDays(-1), PersistentQueue.MaxAskingCount);
            Tick(queueTimer, () => AgentGlobal.FailedCommitUploadQueue.PendingCount == 1);
            AgentGlobal.InitializationPlace = AgentInitializationPlace.Initialized;
            Tick(new FailedCommitTimerService { DiscoveryEnabled = true }, () => AgentGlobal.FailedCommitUploadQueue.PendingCount == 0);

            JObject device = TestEnvironment.Backend.Data["Devices"].Cast<JObject>().Single(d => (int)d["Id"] == ServerApi.DeviceId);
            JToken failed = device["FailedCommits"].Last;
            Assert.Equal(gone, (string)failed["AmazonId"]);
            Assert.Equal(gone, (string)failed["FileName"]);
            Assert.Equal((int)AgentSendFailedCommitOperation.DeleteFiles, (int)failed["Operation"]);
        }

        [Fact]
        public void WatcherHandsOnEachChangedFileOnceWithItsLatestChange()
        {
            string folder = Directory.CreateDirectory(NewFolder()).FullName;
            SignInAndSeed();
            EaseFilterSettings settings = NewScanTask(folder).Settings;
            settings.Prepare();
            var batches = new List<List<StandartWatcherEvent>>();
            var watcher = new StandartWatcher { Settings = settings, OnEvents = events => { lock (batches) batches.Add(events); } };
            string kept = Path.Combine(folder, "kept.docx"), gone = Path.Combine(folder, "gone.docx");
            Func<string, StandartWatcherEvent> last = file => { lock (batches) return batches.SelectMany(b => b).LastOrDefault(e => e.FileName == file); };

            watcher.Start();
            for (int i = 0; i < 100 && last(kept) == null; i++)
            {
                File.AppendAllText(kept, "1");
                Thread.Sleep(100);
            }
            File.WriteAllText(gone, "1");
            File.AppendAllText(kept, "2");
            File.Delete(gone);
            for (int i = 0; i < 100 && last(gone)?.DeleteKey != true; i++)
                Thread.Sleep(100);
            watcher.Stop();

            Assert.False(last(kept).DeleteKey);
            Assert.True(last(gone).DeleteKey);
            Assert.All(batches, b => Assert.Equal(b.Count, b.Select(e => e.FileName).Distinct().Count()));
        }
    }
}
