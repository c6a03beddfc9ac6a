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
        private static readonly Lazy<string> WatchedFolder = new Lazy<string>(() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "live-" + Guid.NewGuid().ToString("N"))).FullName);

        private static AgentRule Rule(int filterId, string name, params AgentRuleTrigger[] triggers)
        {
            return new AgentRule { ClassifierId = filterId, Name = name, Triggers = triggers.ToList() };
        }

        private static AgentRuleTrigger Trigger(int id, EUserActionType type, bool prevent)
        {
            var trigger = new AgentRuleTrigger { Id = id, Trigger = type, UploadFileProcessesSelection = EIncludeType.All, DevicesSelection = EIncludeType.Any };
            if (prevent)
                trigger.Actions.Add(ERuleTriggerAction.Prevent);
            return trigger;
        }

        /// <summary>
        /// A filter with the defaults ServerApi.GetClassifiers gives.
        /// </summary>
        private static AgentClassifier Filter(int id, EMonitorFilterType type, string folderName, params string[] extensions)
        {
            return new AgentClassifier
            {
                Id = id, Name = type.ToString(), Active = true, Type = type, FolderName = folderName, Extensions = extensions.ToList(),
                RulesMatch = EMonitorFilterMatch.AllRules, FileSourceType = EFileSourceType.DropBox, ParseResultSelection = EIncludeType.Any
            };
        }

        /// <summary>
        /// The tenant has a channel for this test's process and two rules: one on the watched folder
        /// for writes by a channel and for deletes, one that prevents renaming .secret files to another
        /// extension. The agent stores the rules' filters as the content filter fetch does, then
        /// fetches the channels and rules and prepares them.
        /// </summary>
        private static void GetRules()
        {
            TestEnvironment.Ensure();
            JObject tenant = (JObject)TestEnvironment.Backend.Data["Tenants"][0];
            tenant["StatisticChannels"] = JArray.FromObject(new[]
            {
                new AgentStatisticChannel { HumanName = "Tests", ProcessName = Process.GetCurrentProcess().ProcessName, ProcessType = (int)EProcessType.Transport }
            });
            tenant["Rules"] = JArray.FromObject(new[]
            {
                Rule(9101, "Watched folder", Trigger(1, EUserActionType.RemovableDeviceWrite, false), Trigger(2, EUserActionType.ProtectFolderContentFromDeletion, false)),
                Rule(9102, "Secret files", Trigger(3, EUserActionType.ModifyExtension, true))
            });
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                ContentFilterHelperNew.UpdateFilter(connection, transaction, Filter(9101, EMonitorFilterType.Folder, WatchedFolder.Value.Replace('/', '\\') + "\\"));
                ContentFilterHelperNew.UpdateFilter(connection, transaction, Filter(9102, EMonitorFilterType.Extension, null, ".secret"));
                transaction.Commit();
            }
            ServerApi.DoAuthenticate((string)tenant["AgentKey"]);
            AgentGlobal.RulesProcessor.GetChannels();
            AgentGlobal.RulesProcessor.GetRules();
            AgentGlobal.RulesProcessor.Prepare();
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
            GetRules();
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
            GetRules();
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
            TestEnvironment.Ensure();
            string folder = WatchedFolder.Value;
            ServerApi.DoAuthenticate("AAAA-1111-BBBB-2222");
            AgentGlobal.StatisticLogger = new FileStatisticLogger();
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
