using System.Data;
using System.IO;
using System.Linq;
using DalneVia.Helpers;
using Entities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("Engine")]
    public class ActivityTests
    {
        [Fact]
        public void EachServerRequestTypeIsAnsweredAtTheBackend()
        {
            TestEnvironment.Ensure();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "12345");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Security.Tests"))
                key.SetValue("Probe", "on");
            JObject data = TestEnvironment.Backend.Data;
            JToken served = data["DataRequests"];
            data["DataRequests"] = JArray.FromObject(new[]
            {
                new { Id = 101, RequestType = EServerRequestType.SQL, Text = "select FirstScanFinished from CurrentState" },
                new { Id = 102, RequestType = EServerRequestType.LocalFile, Text = file },
                new { Id = 103, RequestType = EServerRequestType.Registry, Text = @"HKEY_CURRENT_USER\Software\Security.Tests\Probe" },
                new { Id = 104, RequestType = EServerRequestType.EncryptionState, Text = file },
                new { Id = 105, RequestType = EServerRequestType.ActiveDirectory, Text = "(objectClass=user)" }
            });
            try
            {
                ServerApi.Authenticate("AAAA-1111-BBBB-2222");
                new ServerRequestProcessor().Execute();
            }
            finally
            {
                data["DataRequests"] = served;
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Security.Tests", false);
                File.Delete(file);
            }

            var results = data["DataRequestResults"].Where(r => (int)r["RequestId"] > 100).ToDictionary(r => (int)r["RequestId"], r => (string)r["Text"]);
            Assert.Contains("\"FirstScanFinished\": false", results[101]);
            Assert.Contains("\"Length\": 5", results[102]);
            Assert.Contains("\"Value\": \"on\"", results[103]);
            Assert.Contains("\"DatabaseId\": -1", results[104]);
            Assert.True(results.ContainsKey(105));
        }

        [Fact]
        public void FailingRequestIsAnsweredAsError()
        {
            TestEnvironment.Ensure();
            var executor = new SQLRequestExecutor { Request = new AgentServerRequest { Id = 7, Text = "selec * from CurrentState" } };
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                executor.Connection = connection;
                executor.Transaction = transaction;
                executor.Execute();
            }

            Assert.Equal(7, executor.Result.RequestId);
            Assert.False(executor.Result.Succesful);
            Assert.Contains("syntax error", executor.Result.Text);
        }
    }
}
