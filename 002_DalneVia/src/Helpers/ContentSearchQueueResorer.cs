/*
 * Rebuilds ContentSearchQueue rows from records of two Int32 values, the old file id and the
 * filter id. The file id is remapped through DeviceFilesResorer.
 */
using System;
using System.Data;
using System.IO;

namespace DalneVia.Helpers
{
    #region  Class ContentSearchQueueResorer

    public class ContentSearchQueueResorer : WithDeviceFileTableRestorer
    {

        public ContentSearchQueueResorer(DeviceFilesResorer deviceFileRestorer) : base(deviceFileRestorer)
        {

        }

        protected override SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "insert into ContentSearchQueue(FileId,FilterId)  values (@FileId,@FilterId)";

            SqlCePooledCommand command = new SqlCePooledCommand(query, connection, transaction)
            {
                Parameters =
                    {                        
                        {"@FileId", DbType.Int32},
                        {"@FilterId", DbType.Int32}
                    }
            };
            return command;
        }

        protected override void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand)
        {
            int oldFileId = reader.ReadInt32();
            int newFileId = deviceFileRestorer.GetNewFileId(oldFileId);
            if (newFileId > 0)
            {
                command.Parameters["@FileId"].Value = newFileId;
                command.Parameters["@FilterId"].Value = reader.ReadInt32();
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Errors whose message names ContentSearchQueue.File or pk_ContentSearchQueue
                    // are swallowed and that row is skipped. Any other error propagates and ends
                    // the restore.
                    if (!ex.Message.Contains("ContentSearchQueue.File") && !ex.Message.Contains("pk_ContentSearchQueue")) throw;
                }
            }
            else
            {
                // The filter id is consumed so that the next record stays aligned.
                reader.ReadInt32();
            }
        }
    }
    #endregion
}
