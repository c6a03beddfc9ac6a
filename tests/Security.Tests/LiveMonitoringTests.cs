using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using DalneVia.Timers;
using Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Engine")]
    public class LiveMonitoringTests
    {
        private static readonly Lazy<string> WatchedFolder = new Lazy<string>(StoreRules);

        /// <summary>
        /// The rules as the agent stores them: a rule on the watched folder for writes by the
        /// test's own process (a channel) and deletes, and a rule that prevents renaming .secret
        /// files to another extension.
        /// </summary>
        private static string StoreRules()
        {
            TestEnvironment.Ensure();
            string folder = Path.Combine(Path.GetTempPath(), "live-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                RulesHelper.UpdateChannel(connection, transaction, new AgentStatisticChannel
                {
                    HumanName = "Tests", ProcessName = Process.GetCurrentProcess().ProcessName, ProcessType = (int)EProcessType.Transport
                });
                Execute(connection, transaction, "insert into ContentFilters(Id, Name, FilterType, SourceType, Match, DeviceId, FolderName, SensitiveType, Active) " +
                    "values (9101, 'Watched', 3, 0, 0, @p0, @p1, 2, 1), (9102, 'Secret', 2, 0, 0, @p0, null, 2, 1)", ServerApi.DeviceId, folder.Replace('/', '\\') + "\\");
                Execute(connection, transaction, "insert into ContentFilterExtensions(FilterId, Extension) values (9102, '.secret')");
                Execute(connection, transaction, "insert into Rules(Id, FilterId, Name, EncryptionIsEnabled, EncryptionDelayDays, OverrideOtherEncryptionRules) " +
                    "values (9101, 9101, 'Watched folder', 0, 0, 0), (9102, 9102, 'Secret files', 0, 0, 0)");
                Execute(connection, transaction, "insert into RuleTriggers(RuleId, ServerId, TriggerType, UploadFileProcessesSelection, Prevent, Active) " +
                    "values (9101, 1, 2, 1, 0, 1), (9101, 2, 7, null, 0, 1), (9102, 3, 5, null, 1, 1)");
                transaction.Commit();
            }
            AgentGlobal.RulesProcessor.Prepare();
            return folder;
        }

        private static void Execute(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string sql, params object[] values)
        {
            using (var command = new SqlCePooledCommand(sql, connection, transaction))
            {
                for (int i = 0; i < values.Length; i++)
                    command.SetParamValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A watcher on the folder with the engine's handlers: a rule is looked up for each event
        /// that was not prevented, and for each operation that may be.
        /// </summary>
        private static EaseFilterWatcher StartWatcher(BlockingCollection<EaseFilterEventInfo> events, List<bool> preventAnswers)
        {
            var settings = new EaseFilterSettings();
            settings.Extensions.Add(".txt");
            settings.FolderSettings.Add(new EaseFilterFolderSetting(WatchedFolder.Value, EaseFilterFolderType.Usual));
            var watcher = new EaseFilterWatcher(null) { Settings = settings, PreventionNeed = AgentGlobal.RulesProcessor.PreventionNeed };
            watcher.OnEvent += (w, info) =>
            {
                if (!info.Prevented)
                    info.PreventionInfo = AgentGlobal.RulesProcessor.FindRule(info);
                events.Add(info);
            };
            watcher.OnCheckPrevent += (w, info) =>
            {
                info.PreventionInfo = AgentGlobal.RulesProcessor.FindPreventRule(info);
                lock (preventAnswers)
                    preventAnswers.Add(info.PreventionInfo != null);
                return info.PreventionInfo != null;
            };
            watcher.Start();
            return watcher;
        }

        private static EaseFilterEventInfo WaitFor(BlockingCollection<EaseFilterEventInfo> events, Func<EaseFilterEventInfo, bool> match)
        {
            EaseFilterEventInfo info;
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (events.TryTake(out info, TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds))))
                if (match(info))
                    return info;
            throw new TimeoutException("no such event");
        }

        private static string RuleName(EaseFilterEventInfo info)
        {
            return ((ProtectionRuleInformation)info.PreventionInfo)?.RuleName;
        }

        [Fact]
        public void CreatedFileReachesOnEventAsCreateWithItsRule()
        {
            var events = new BlockingCollection<EaseFilterEventInfo>();
            EaseFilterWatcher watcher = StartWatcher(events, new List<bool>());
            try
            {
                string fileName = Path.Combine(WatchedFolder.Value, "report.txt");
                using (var stream = new FileStream(fileName, FileMode.CreateNew))
                {
                    stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    stream.Flush();
                    // the writer holds the file while the driver stand-in looks for its process
                    Thread.Sleep(1000);
                }

                EaseFilterEventInfo info = WaitFor(events, e => e.FileName == fileName);
                Assert.Equal(EaseFilterEventKind.Create, info.EventKind);
                Assert.Equal(Process.GetCurrentProcess().ProcessName, info.ProcessName);
                Assert.True(info.ExtensionInList);
                Assert.Equal("Watched folder", RuleName(info));
            }
            finally
            {
                watcher.Stop();
            }
        }

        [Fact]
        public void RenameIsReportedWithBothNamesAndPreventionRuleBlocksExtensionChange()
        {
            var events = new BlockingCollection<EaseFilterEventInfo>();
            var preventAnswers = new List<bool>();
            EaseFilterWatcher watcher = StartWatcher(events, preventAnswers);
            try
            {
                string draft = Path.Combine(WatchedFolder.Value, "draft.txt");
                string final = Path.Combine(WatchedFolder.Value, "final.txt");
                string secret = Path.Combine(WatchedFolder.Value, "plan.secret");
                File.WriteAllText(draft, "draft");
                File.WriteAllText(secret, "plan");
                WaitFor(events, e => e.FileName == secret && e.EventKind == EaseFilterEventKind.Create);

                File.Move(draft, final);
                EaseFilterEventInfo renamed = WaitFor(events, e => e.FileName == final);
                Assert.Equal(EaseFilterEventKind.Rename, renamed.EventKind);
                Assert.Equal(draft, renamed.OldFileName);
                Assert.False(renamed.Prevented);

                File.Move(secret, Path.Combine(WatchedFolder.Value, "plan.txt"));
                EaseFilterEventInfo prevented = WaitFor(events, e => e.OldFileName == secret);
                Assert.True(prevented.Prevented);
                Assert.Equal("Secret files", RuleName(prevented));
                lock (preventAnswers)
                    Assert.Equal(1, preventAnswers.Count(answer => answer));
            }
            finally
            {
                watcher.Stop();
            }
        }

        [Fact]
        public void StatisticFileIsUploadedToTheBackendAndRemoved()
        {
            string folder = WatchedFolder.Value;
            ServerApi.DoAuthenticate("AAAA-1111-BBBB-2222");
            AgentGlobal.StatisticLogger.AddWatcherEvent(new EaseFilterEventInfo
                {
                    EventKind = EaseFilterEventKind.Delete, FileName = Path.Combine(folder, "gone.txt"), TransactionTime = DateTime.Now,
                    PreventionInfo = new ProtectionRuleInformation { RuleId = 3, RuleName = "Watched folder", Reason = "By Folder" }
                },
                EMonitorFilterSensitiveType.Sensitive, new Dictionary<int, FileStatisticFilterEntry> { { 9101, new FileStatisticFilterEntry { EntryCount = 4, UniqueEntryCount = 2 } } }, false);

            var timer = new StatisticTimerService(AppDomain.CurrentDomain.BaseDirectory + @"Log\");
            timer.Run(3600, true);
            var timeout = Stopwatch.StartNew();
            JObject statistic;
            while ((statistic = (TestEnvironment.Backend.Data["FileStatistics"] as JArray)?.Cast<JObject>()
                .FirstOrDefault(s => s["Events"].Any(e => (string)e["FileName"] == Path.Combine(folder, "gone.txt")))) == null && timeout.Elapsed.TotalSeconds < 10)
                Thread.Sleep(100);
            timer.Stop();

            Assert.NotNull(statistic);
            Assert.Equal(1, (int)statistic["TenantId"]);
            JToken uploaded = statistic["Events"][0];
            Assert.Equal("Delete", (string)uploaded["EventKind"]);
            Assert.Equal("Watched folder", (string)uploaded["Rule"]["RuleName"]);
            Assert.Equal(4, (int)uploaded["ContentFilters"][0]["EntryCount"]);
            Assert.Empty(AgentGlobal.StatisticLogger.GetOldFiles(false));
        }
    }
}
