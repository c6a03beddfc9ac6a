/*
 * Rebuilds ContentEntries rows from a backup section in which each record is three Int32 values:
 * the old file id, the filter id and the entry count. The old file id is mapped to the id assigned
 * during the DeviceFiles restore.
 */
using System;
using System.Data;
using System.IO;

namespace DalneVia.Helpers
{
    #region  Class ContentEntriesResorer

    public class ContentEntriesResorer : WithDeviceFileTableRestorer
    {

        public ContentEntriesResorer(DeviceFilesResorer deviceFileRestorer) : base(deviceFileRestorer)
        {

        }

        protected override SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "insert into ContentEntries(FileId,FilterId,EntryCount)  values (@FileId,@FilterId,@EntryCount)";

            SqlCePooledCommand command = new SqlCePooledCommand(query, connection, transaction)
            {
                Parameters =
                    {                        
                        {"@FileId", DbType.Int32},
                        {"@FilterId", DbType.Int32},
                        {"@EntryCount", DbType.Int32}
                    }
            };
            return command;
        }

        protected override void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand)
        {
            int oldFileId = reader.ReadInt32();
            // GetNewFileId returns -1 for a file that was not restored, so the test below skips
            // such records.
            int newFileId = deviceFileRestorer.GetNewFileId(oldFileId);
            if (newFileId > 0)
            {
                command.Parameters["@FileId"].Value = newFileId;
                command.Parameters["@FilterId"].Value = reader.ReadInt32();
                command.Parameters["@EntryCount"].Value = reader.ReadInt32();
                command.ExecuteNonQuery();
            }
            else
            {
                // The filter id and the count are still read so that the next record starts at the
                // right offset.
                reader.ReadInt32();
                reader.ReadInt32();
            }
        }

    }
    #endregion
}
