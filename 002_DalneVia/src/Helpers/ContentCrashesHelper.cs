using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Remembers the files being parsed, so that files that crashed the parser are found at the
    /// next start and kept out of content search.
    /// </summary>
    public static class ContentCrashesHelper
    {
        private static int GetBlackListSize(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            // COUNT(*) returns Int64 in SQLite, so the value is unboxed as long before narrowing.
            const string sqlGetBlackListSize = @"select count(*) RecCount from ContentCrashes";
            using (SqlCePooledCommand command = new SqlCePooledCommand(sqlGetBlackListSize, connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                    return (int) (long) reader["RecCount"];
                else return 0;
            }
        }

        private static void StoreBlackList(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            StringBuilder sb = new StringBuilder();

            const int maxProcessedCount = 100;
            // Only the first 100 crash rows, ordered by session, are written. SessionId holds
            // DateTime ticks.
            string sqlGetBlackList = $@"select f.FileName, c.SessionId 
  from ContentCrashes c
  join DeviceFiles f on f.Id=c.FileId
  order by c.SessionId
  limit {maxProcessedCount}";
            bool fileForDelete = false;
            using (SqlCePooledCommand command = new SqlCePooledCommand(sqlGetBlackList, connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {                
                while (reader.Read())
                {
                    string fileName = (string)reader["FileName"];
                    DateTime startTime = new DateTime((long)reader["SessionId"]);
                    sb.AppendLine($"{fileName}, {startTime.ToString("yyyy.MM.dd HH:mm:ss")}");
                    fileForDelete = true;
                }
            }
            var fileBlackList = AppDomain.CurrentDomain.BaseDirectory + "Log\\UnprocessedFiles.csv";
            // The CSV file is deleted when there are no rows, so a leftover list never outlives
            // its entries.
            if (fileForDelete)
                File.WriteAllText(fileBlackList, sb.ToString(), Encoding.UTF8);            
            else
            {                
                if (File.Exists(fileBlackList))
                    File.Delete(fileBlackList);
            }
        }

        public static int ProcessContentCrashes()
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                // Both steps run in one transaction, so the exported list and the count come from
                // the same snapshot.
                StoreBlackList(connection, transaction);
                int blackListSize = GetBlackListSize(connection, transaction);
                transaction.Commit();
                return blackListSize;
            }
        }

        public static void PutContentCrashes(IEnumerable<int> fileIds, long crashEpisodeTime)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "insert into ContentCrashes(FileId, SessionId) values (@FileId, @SessionId)", connection, transaction))
                {
                    command.SetParamValue("@SessionId", crashEpisodeTime);
                    foreach (int fileId in fileIds)
                    {
                        command.SetParamValue("@FileId", fileId);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        public static void RemoveContentCrashes(long crashEpisodeTime)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "delete from ContentCrashes where SessionId=@SessionId", connection, transaction))
                {
                    command.SetParamValue("@SessionId", crashEpisodeTime);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
    }
}
