/*
 * Rebuilds ContentSetProcessedQueue rows from records of one Int32 filter id. No file id is
 * involved, so the inherited DeviceFilesResorer is not consulted.
 */
using System;
using System.Data;
using System.IO;

namespace DalneVia.Helpers
{
    #region  Class ContentSetProcessedQueueResorer

    public class ContentSetProcessedQueueResorer : WithDeviceFileTableRestorer
    {

        public ContentSetProcessedQueueResorer(DeviceFilesResorer deviceFileRestorer) : base(deviceFileRestorer)
        {

        }

        protected override SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "insert into ContentSetProcessedQueue(FilterId,PutTime)  values (@FilterId,@PutTime)";

            SqlCePooledCommand command = new SqlCePooledCommand(query, connection, transaction)
            {
                Parameters =
                    {                        
                        {"@FilterId", DbType.Int32},
                        {"@PutTime", DbType.DateTime}
                    }
            };
            return command;
        }

        protected override void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand)
        {
            command.Parameters["@FilterId"].Value = reader.ReadInt32();
            // PutTime is not stored in the backup. Every restored row gets the UTC time of the
            // restore.
            command.Parameters["@PutTime"].Value = DateTime.UtcNow;
            command.ExecuteNonQuery();
        }

    }
    #endregion
}
