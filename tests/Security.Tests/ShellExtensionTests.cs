using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Windows.Forms;
using AFAgentServiceCommon.Classes;
using AFExtensionMenu;
using DalneVia.Common;
using DalneVia.Exchange;
using DalneVia.Helpers;
using DalneVia.Queues;
using Entities;
using Newtonsoft.Json.Linq;
using ShellHost;
using TaldaLin;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The shell side against the agent's AgentDataApi served on ipc://local:9190: tenant 1 signed in
    /// from the backend stand-in, with a rule that encrypts its ".docx" files at once.
    /// </summary>
    [Collection("Engine")]
    public class ShellExtensionTests : IDisposable
    {
        private const int WordFilterId = 9201;
        private const int CardFilterId = 9202;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"));
        private readonly EncryptionExecutor executor;
        private readonly IpcServerChannel channel;
        private readonly AgentDataApi agent = new AgentDataApi(null);
        private readonly int tenantId;

        public ShellExtensionTests()
        {
            TestEnvironment.Ensure();
            Directory.CreateDirectory(folder);
            executor = new EncryptionExecutor(AgentGlobal.EncryptionKernel);
            ServerApi.Authenticate("AAAA-1111-BBBB-2222");
            ServerApi.RegisterDevice(new AgentRegisterDeviceRequest { Identifier = "shell-tests", Name = "shell-tests" });
            ServerApi.GetCurrentUserInfo();
            tenantId = ServerApi.Settings.Tenant.Id;
            AgentGlobal.EncryptionKernel.Prepare(ServerApi.Settings.Tenant.EncryptPassword);

            EncryptionQueue queue = AgentGlobal.EncryptionQueue;
            queue.OnIsFileEncrypted = (string f, ref List<int> filters) => executor.IsFileEncrypted(f, ref filters, false);
            queue.OnLoadFooter = f => executor.LoadFooter(f, tenantId);
            queue.OnIsFileExist = File.Exists;
            queue.OnDecryptFile = f => executor.DecryptFileInplace(f, tenantId, false);
            queue.OnEncryptFile = (f, filters) => executor.EncryptFileInplace(f, filters, tenantId, false);
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                ContentFilterHelperNew.UpdateFilter(connection, transaction, new AgentClassifier
                {
                    Id = WordFilterId, Name = "Word files", Caption = "Word files", Active = true, Type = EMonitorFilterType.Extension,
                    Extensions = { "docx" }, RulesMatch = EMonitorFilterMatch.AnyRule,
                    FileSourceType = EFileSourceType.DropBox, ParseResultSelection = EIncludeType.All
                });
                ContentFilterHelperNew.UpdateFilter(connection, transaction, new AgentClassifier
                {
                    Id = CardFilterId, Name = "Cards", Caption = "Card numbers", Active = true, Type = EMonitorFilterType.ByContent,
                    IsSensitive = true, CostUSD = 2, RulesMatch = EMonitorFilterMatch.AnyRule,
                    FileSourceType = EFileSourceType.DropBox, ParseResultSelection = EIncludeType.All
                });
                RulesHelper.UpdateRule(connection, transaction, new AgentRule
                {
                    ClassifierId = WordFilterId, Name = "Encrypt Word files", EncryptionSettings = new AgentRuleEncryptionSettings()
                });
                transaction.Commit();
            }
            queue.Prepare(tenantId);

            channel = new IpcServerChannel(new Hashtable { { "name", "shell tests agent" }, { "portName", "local:9190" } }, null);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(agent, "AgentDataApi", typeof(AgentDataApi));
        }

        public void Dispose()
        {
            RemotingServices.Disconnect(agent);
            channel.StopListening(null);
            ChannelServices.UnregisterChannel(channel);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DecryptCommandDecryptsTheEncryptedFileForSixHoursAfterThePrompt()
        {
            string encrypted = Write("a.docx", "quarterly numbers", true);
            string plain = Write("b.docx", "plain notes", false);
            var extension = new ContextMenuExtension();
            int allowed = new ExtensionModel("tests").GetAllowedDecryptCount();

            Explorer.Select(extension, encrypted, plain);
            var accept = new System.Threading.Timer(_ =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    box.BeginInvoke((Action)(() => box.DialogResult = DialogResult.OK));
            }, null, 300, 300);
            int result;
            using (accept)
                result = Explorer.Invoke(extension, (int)EContextMenuCommand.Decrypt);

            Assert.Equal(WinError.S_OK, result);
            Assert.Equal("quarterly numbers", File.ReadAllText(encrypted));
            Assert.Equal("plain notes", File.ReadAllText(plain));
            TimeSpan left = AgentGlobal.EncryptionQueue.GetDecryptForTimeLeft(encrypted);
            Assert.InRange(left, TimeSpan.FromHours(6) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));
            Assert.Equal(TimeSpan.Zero, AgentGlobal.EncryptionQueue.GetDecryptForTimeLeft(plain));
            Assert.Equal(allowed - 1, new ExtensionModel("tests").GetAllowedDecryptCount());
        }

        [Fact]
        public void ShellQueriesGetTheTenantsTypesAndTellEncryptedFromPlain()
        {
            var model = new ExtensionModel("tests");
            var tenantTypes = ((JArray)TestEnvironment.Backend.Data["Tenants"][0]["Extensions"]).Select(e => ((string)e["Extension"]).ToLower());

            Assert.Equal(new HashSet<string>(tenantTypes), model.GetFileTypes());
            Assert.Equal(EAgentDataIconState.eAppState_FileEncrypted, model.GetIconState(Write("c.docx", "secret", true), new ShellIconInfo()));
            Assert.Equal(EAgentDataIconState.eAppState_FileNotEncrypted, model.GetIconState(Write("d.docx", "open", false), new ShellIconInfo()));
            Assert.False(model.IsFileEncrypted(Path.Combine(folder, "d.docx")));
        }

        [Fact]
        public void FileInfoReadsBackWithItsEntriesRulesAndEncryptionState()
        {
            string name = Write("e.docx", "card 4111 1111 1111 1111", true);
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                long id = (long)Scalar(transaction, "insert into DeviceFiles(FileName,Size,LastModified,FileNameHash,AmazonId) values(@p0,0,@p1,@p2,'s3-1');" +
                    "select last_insert_rowid()", name, DateTime.UtcNow.AddDays(-2), name.ToLower().GetHashCode());
                Scalar(transaction, "insert into ContentEntries(FileId,FilterId,EntryCount,UniqueEntryCount) values(@p0,@p1,3,1)", id, CardFilterId);
                Scalar(transaction, "insert into EncryptionQueue(FileId,PutTime) values(@p0,@p1)", id, DateTime.UtcNow);
                transaction.Commit();
            }

            var model = new ExtensionModel("tests");
            AgentDataFileInfo info = model.GetFileInfo(name);

            Assert.True(info.Found && info.RealIsEncrypted && info.InEncryptionQueue && !info.InUploadQueue);
            Assert.Equal("s3-1", info.AmazonId);
            Assert.Equal(AgentDataContentParseResult.OK, info.ParseResult);
            Assert.InRange((DateTime.Now - info.LastModified).TotalHours, 47.9, 48.1);
            AgentDataContentEntry cards = info.ContentEntries.Single(e => e.Caption == "Card numbers");
            Assert.True(cards.IsSensetive && !cards.IsEncrypted);
            Assert.Equal(new[] { 3, 1 }, new[] { cards.EntryCount, cards.UniqueEntryCount });
            Assert.Equal(2m, cards.CostUSD);
            AgentDataContentEntry word = info.ContentEntries.Single(e => e.Caption == "Word files");
            Assert.True(word.IsEncrypted && word.DelayDays == 0 && !word.OverrideOther);
            Assert.Equal(AgentDataEncryptionErrorKey.NoError, info.EncryptionErrorKey);
            Assert.False(model.GetFileInfo(Path.Combine(folder, "unknown.docx")).Found);
        }

        private string Write(string name, string text, bool encrypt)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            if (encrypt)
                executor.EncryptFileInplace(path, new List<int> { WordFilterId }, tenantId, false);
            return path;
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
    }
}
