using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DalneVia.Common;
using DalneVia.Helpers;
using Xunit;

namespace Security.Tests
{
    [Collection("Engine")]
    public class DatabaseTests
    {
        private static readonly string[] Tables =
        {
            "ChangedContentFilters", "CloudSources", "ContentCrashes", "ContentEntries", "ContentFilterCompoundGroupFilters",
            "ContentFilterCompoundGroups", "ContentFilterExtensions", "ContentFilterParseResults", "ContentFilterRules",
            "ContentFilters", "ContentSearchQueue", "ContentSetProcessedQueue", "ContentUploadQueue", "CurrentState",
            "DeviceFiles", "EncryptionParams", "EncryptionQueue", "Extensions", "FailedCommitUploadQueue", "FolderRules",
            "Folders", "Labels", "OnFlyEntries", "RuleDecryptProcesses", "RuleTriggerUploadFileProcesses", "RuleTriggers",
            "Rules", "StatisticChannels", "UploadQueue", "UserSettings"
        };

        [Fact]
        public void FreshDatabaseHasEveryTableAndPooledCommandRoundTripsRow()
        {
            TestEnvironment.Ensure();

            var tables = new List<string>();
            DateTime lastModified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (var command = new SqlCePooledCommand("select name from sqlite_master where type='table' and name not like 'sqlite_%'", connection, transaction))
                using (SQLiteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        tables.Add((string)reader["name"]);

                using (var command = new SqlCePooledCommand("insert into DeviceFiles(FileName,Size,LastModified,FileNameHash,AmazonId) values(@FileName,@Size,@LastModified,@FileNameHash,@AmazonId)", connection, transaction))
                {
                    command.SetParamValue("@FileName", @"C:\a\b.txt");
                    command.SetParamValue("@Size", 5000000000L);
                    command.SetParamValue("@LastModified", lastModified);
                    command.SetParamValue("@FileNameHash", 42);
                    command.Parameters.AddWithValue("@AmazonId", SQLLiteHelper.GetParamNullableValue(null));
                    command.ExecuteNonQuery();
                }
                int id = SQLLiteHelper.GetLastInsertedId(connection, transaction);

                using (var command = new SqlCePooledCommand("select Id, FileName, Size, LastModified, AmazonId, Deleted from DeviceFiles where Id=@Id", connection, transaction))
                {
                    command.SetParamValue("@Id", id);
                    using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        Assert.True(reader.Read());
                        Assert.Equal(id, (int)(long)reader["Id"]);
                        Assert.Equal(@"C:\a\b.txt", (string)reader["FileName"]);
                        Assert.Equal(5000000000L, (long)reader["Size"]);
                        Assert.Equal(lastModified, (DateTime)reader["LastModified"]);
                        Assert.Null(SQLLiteHelper.GetFieldNullableValue(reader["AmazonId"]));
                        Assert.Equal(0, (int)reader["Deleted"]);
                    }
                }
                transaction.Commit();
            }

            Assert.Equal(Tables.OrderBy(t => t, StringComparer.Ordinal), tables.OrderBy(t => t, StringComparer.Ordinal));
        }
    }
}
