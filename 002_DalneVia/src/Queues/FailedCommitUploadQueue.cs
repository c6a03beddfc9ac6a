using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using DalneVia.Helpers;
using Entities;

namespace DalneVia.Queues
{
    /// <summary>
    /// Files whose upload the backend never confirmed, reported to it as failed commits. They are
    /// kept in the FailedCommitUploadQueue table until a report of them was sent.
    /// </summary>
    public class FailedCommitUploadQueue
    {
        public int PendingCount
        {
            get
            {
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                using (SqlCePooledCommand cmd = new SqlCePooledCommand(@"select count(*) RecCount from FailedCommitUploadQueue", connection, transaction))
                {
                    int count = (int)(long)cmd.ExecuteScalar();
                    transaction.Commit();
                    return count;
                }
            }
        }

        public void AddFileToQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
            AgentSendFailedCommitOperation operation, string fileName, string amazonId, DateTime? sendTime)
        {
            using (SqlCePooledCommand cmd = new SqlCePooledCommand(
                @"insert into FailedCommitUploadQueue(Operation,FileName,AmazonId,SentTime,PutTime) values(@Operation,@FileName,@AmazonId,@SentTime,@PutTime)",
                connection, transaction))
            {
                cmd.SetParamValue("@Operation", (int)operation);
                cmd.SetParamValue("@FileName", SQLLiteHelper.GetParamNullableValue(fileName));
                cmd.SetParamValue("@AmazonId", SQLLiteHelper.GetParamNullableValue(amazonId));
                cmd.SetParamValue("@SentTime", SQLLiteHelper.GetParamNullableValue(sendTime));
                cmd.SetParamValue("@PutTime", DateTime.UtcNow);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The oldest files, at most StoreFileRequestSize of them.
        /// </summary>
        public List<AgentSendFailedCommitDetail> GetFilesToUpload()
        {
            List<AgentSendFailedCommitDetail> result = new List<AgentSendFailedCommitDetail>();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (SqlCePooledCommand cmd = new SqlCePooledCommand(
                    @"select Id, Operation, FileName, AmazonId, SentTime from FailedCommitUploadQueue order by Id limit @Limit",
                    connection, transaction))
                {
                    cmd.SetParamValue("@Limit", ServerApi.Settings.Device.StoreFileRequestSize);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new AgentSendFailedCommitDetail
                            {
                                Id = (int)(long)reader["Id"],
                                Operation = (AgentSendFailedCommitOperation)(int)reader["Operation"],
                                FileName = (string)SQLLiteHelper.GetFieldNullableValue(reader["FileName"]),
                                AmazonId = (string)SQLLiteHelper.GetFieldNullableValue(reader["AmazonId"]),
                                SentTime = (DateTime?)SQLLiteHelper.GetFieldNullableValue(reader["SentTime"])
                            });
                        }
                    }
                }
                transaction.Commit();
            }
            return result;
        }

        public void UploadFilesFinish(List<AgentSendFailedCommitDetail> files)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentSendFailedCommitDetail file in files)
                {
                    using (SqlCePooledCommand cmd = new SqlCePooledCommand(@"delete from FailedCommitUploadQueue where Id=@Id", connection, transaction))
                    {
                        cmd.SetParamValue("@Id", file.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }
    }
}
