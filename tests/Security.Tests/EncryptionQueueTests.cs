using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using AFAgentServiceCommon.Classes;
using AFAgentServiceCommon.Exchange;
using DalneVia.Common;
using DalneVia.Exchange;
using DalneVia.Helpers;
using DalneVia.Queues;
using DalneVia.Timers;
using Entities;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tenant 1 has a rule that encrypts its ".secret" files at once; the queue's file work goes
    /// through an EncryptionExecutor as the service kernel assigns it.
    /// </summary>
    [Collection("Engine")]
    public class EncryptionQueueTests : IDisposable
    {
        private const int FilterId = 9101;
        private const int FolderFilterId = 9102;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "encryption-" + Guid.NewGuid().ToString("N"));
        private readonly EncryptionExecutor executor;
        private readonly IAgentShellApi api = new AgentDataApi(null);
        private readonly EncryptionQueue queue;
        private readonly IAgentLog previousLog;

        public EncryptionQueueTests()
        {
            TestEnvironment.Ensure();
            executor = new EncryptionExecutor(AgentGlobal.EncryptionKernel);
            Directory.CreateDirectory(folder);
            previousLog = AgentGlobal.Log;
            AgentGlobal.Log = new ServiceLog(folder + "/Log/", "AFLog", "txt", 10);
            ServerApi.Settings = new AgentSettings();
            ServerApi.Settings.Tenant.Id = 1;
            ServerApi.Settings.Device.HandDecryptMaxCount = 5;
            ServerApi.Settings.ParseDeviceSettings();
            AgentGlobal.EncryptionKernel.Prepare("tenant-one-password");

            queue = AgentGlobal.EncryptionQueue;
            queue.OnIsFileEncrypted = (string f, ref List<int> filters) => executor.IsFileEncrypted(f, ref filters, false);
            queue.OnLoadFooter = f => executor.LoadFooter(f, 1);
            queue.OnIsFileExist = File.Exists;
            queue.OnDecryptFile = f => executor.DecryptFileInplace(f, 1, false);
            queue.OnEncryptFile = (f, filters) => executor.EncryptFileInplace(f, filters, 1, false);

            AgentGlobal.EncryptionChangeBuilder.Clear();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                ContentFilterHelperNew.UpdateFilter(connection, transaction, new AgentClassifier
                {
                    Id = FilterId, Name = "Secret files", Active = true, Type = EMonitorFilterType.Extension,
                    Extensions = { "secret" }, RulesMatch = EMonitorFilterMatch.AnyRule,
                    FileSourceType = EFileSourceType.DropBox, ParseResultSelection = EIncludeType.All
                });
                RulesHelper.UpdateRule(connection, transaction, new AgentRule
                {
                    ClassifierId = FilterId, Name = "Encrypt secret files", EncryptionSettings = new AgentRuleEncryptionSettings()
                });
                // As getClassifiers stores a folder: its parts joined by backslashes.
                ContentFilterHelperNew.UpdateFilter(connection, transaction, new AgentClassifier
                {
                    Id = FolderFilterId, Name = "Vault folder", Active = true, Type = EMonitorFilterType.Folder,
                    FolderName = Path.Combine(folder, "Vault").Replace('/', '\\') + "\\", RulesMatch = EMonitorFilterMatch.AnyRule,
                    FileSourceType = EFileSourceType.DropBox, ParseResultSelection = EIncludeType.All
                });
                RulesHelper.UpdateRule(connection, transaction, new AgentRule
                {
                    ClassifierId = FolderFilterId, Name = "Encrypt the vault", EncryptionSettings = new AgentRuleEncryptionSettings()
                });
                transaction.Commit();
            }
            queue.ApplyEncryptionChangeBuilder();
            queue.Prepare(1);
        }

        public void Dispose()
        {
            (AgentGlobal.Log as IDisposable).Dispose();
            AgentGlobal.Log = previousLog;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DroppedFilesOfTheRuleAreEncryptedInPlaceAndLoggedOthersLeft()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Vault"));
            string[] names = { Write("a.secret", "first secret of the quarter"), Write("b.secret", "second secret of the quarter"), Write("c.txt", "plain notes for the meeting"),
                Write("Vault/d.txt", "notes kept in the vault") };
            int[] ids = new int[names.Length];
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            queue.StartFileChanged();
            try
            {
                using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        ids[i] = (int)(long)Scalar(transaction, "insert into DeviceFiles(FileName,Size,LastModified,FileNameHash) values(@p0,0,@p1,@p2);" +
                            "select last_insert_rowid()", names[i], File.GetLastWriteTimeUtc(names[i]), names[i].ToLower().GetHashCode());
                        queue.FileChanged(connection, transaction, ids[i]);
                    }
                    transaction.Commit();
                }
            }
            finally
            {
                queue.FinishFileChanged();
            }
            AgentGlobal.PersistentQueue.Prepare();

            RunEncryptTimer(() => Convert.ToInt32(Scalar(null, "select count(*) from DeviceFiles where IsEncrypted is not null and Id>=@p0", ids[0])) == 4);

            Assert.DoesNotContain("secret", File.ReadAllText(names[0]) + File.ReadAllText(names[1]));
            Assert.Equal("first secret of the quarter", Decrypt(names[0]));
            Assert.Equal("second secret of the quarter", Decrypt(names[1]));
            Assert.Equal("plain notes for the meeting", File.ReadAllText(names[2]));
            Assert.Equal("notes kept in the vault", Decrypt(names[3]));
            Assert.Equal(new long[] { 1, 1, 0, 1 }, ids.Select(id => Convert.ToInt64(Scalar(null, "select IsEncrypted from DeviceFiles where Id=@p0", id))));
            Assert.Equal(2L, Scalar(null, "select count(*) from UploadQueue where FileId in (@p0, @p1)", ids[0], ids[1]));
            string[] lines = LogLines();
            Assert.Contains(lines, l => l.EndsWith("," + names[0] + ",Encrypt,,Ok"));
            Assert.Contains(lines, l => l.EndsWith("," + names[1] + ",Encrypt,,Ok"));
            Assert.DoesNotContain(lines, l => l.Contains(names[2]));
        }

        [Fact]
        public void DecryptForTimeGivesPlainBytesUntilTheTimeIsUpThenEncryptsAgain()
        {
            string name = Write("d.secret", "decrypt me for a few seconds");
            executor.EncryptFileInplace(name, new List<int> { 77 }, 1, false);
            int allowed = api.GetAllowedDecryptCount();

            api.DecryptForTime(name, 3, 3);
            queue.ExtractFiltersFromNewFile(name, DriveType.Fixed);
            RunEncryptTimer(() => false, 1000);

            Assert.Equal("decrypt me for a few seconds", File.ReadAllText(name));
            Assert.Equal(allowed - 1, api.GetAllowedDecryptCount());
            RunEncryptTimer(() => IsEncrypted(name));
            Assert.Equal("decrypt me for a few seconds", Decrypt(name));
            Assert.Equal(new List<int> { 77 }, executor.LoadFooter(name, 1).FilterIds);
            Assert.Contains(LogLines(), l => l.EndsWith("," + name + ",DecryptForTime,session 3,Ok"));
        }

        [Fact]
        public void AnotherTenantsFileIsRefusedForTimeAndReportedNotDecryptedByTheQueue()
        {
            string name = Write("e.txt", "another tenant's private report");
            executor.EncryptFileInplace(name, null, 2, false);
            byte[] encrypted = File.ReadAllBytes(name);

            Exception refused = Assert.Throws<Exception>(() => api.DecryptForTime(name, 60, 3));
            Assert.Contains("different customer", refused.Message);
            queue.ExtractFiltersFromNewFile(name, DriveType.Fixed);
            RunEncryptTimer(() => LogLines().Any(l => l.Contains(name)));

            Assert.Equal(encrypted, File.ReadAllBytes(name));
            Assert.Contains(LogLines(), l => l.EndsWith("," + name + ",Decrypt,,File " + name + " is encrypted by different customer"));
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string Decrypt(string name)
        {
            using (var stream = new DecryptFileStream(name, FileShare.Read))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private bool IsEncrypted(string name)
        {
            try
            {
                return queue.IsFileEncrypted(name);
            }
            catch (IOException)
            {
                return false;
            }
        }

        private string[] LogLines()
        {
            string file = Directory.GetFiles(folder + "/Log/", "AFLogEncr*").SingleOrDefault();
            if (file == null)
                return new string[0];
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static object Scalar(SqlCePooledTransaction transaction, string sql, params object[] values)
        {
            using (var command = new SqlCePooledCommand(sql, SqlCePool.GetConnection(), transaction))
            {
                for (int i = 0; i < values.Length; i++)
                    command.SetParamValue("@p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs the engine's encryption timer until done holds or the time runs out.
        /// </summary>
        private static void RunEncryptTimer(Func<bool> done, int milliseconds = 15000)
        {
            Exception error = null;
            var timer = new EncryptTimerService();
            timer.OnException = (sender, ex, process) => error = ex;
            timer.Run(1, true);
            for (int waited = 0; waited < milliseconds && error == null && !done(); waited += 100)
                Thread.Sleep(100);
            timer.Stop();
            Assert.Null(error);
        }
    }
}
