/*
 * Rebuilds ContentUploadQueue rows from records of one Int32 old file id, remapped through
 * DeviceFilesResorer. PutTime is set to the UTC time of the restore.
 */
using System;
using System.Data;
using System.IO;

namespace DalneVia.Helpers
{
    #region  Class ContentUploadQueueResorer

    public class ContentUploadQueueResorer : WithDeviceFileTableRestorer
    {

        public ContentUploadQueueResorer(DeviceFilesResorer deviceFileRestorer) : base(deviceFileRestorer)
        {

        }

        protected override SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "insert into ContentUploadQueue(FileId,PutTime)  values (@FileId,@PutTime)";

            SqlCePooledCommand command = new SqlCePooledCommand(query, connection, transaction)
            {
                Parameters =
                    {                        
                        {"@FileId", DbType.Int32},
                        {"@PutTime", DbType.DateTime}
                    }
            };
            return command;
        }

        protected override void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand)
        {
            int oldFileId = reader.ReadInt32();
            int newFileId = deviceFileRestorer.GetNewFileId(oldFileId);
            // A file that was not restored is skipped. The record has no further bytes, so nothing
            // else needs to be read.
            if (newFileId > 0)
            {
                command.Parameters["@FileId"].Value = newFileId;
                command.Parameters["@PutTime"].Value = DateTime.UtcNow;
                command.ExecuteNonQuery();

            }
        }

    }
    #endregion
}
