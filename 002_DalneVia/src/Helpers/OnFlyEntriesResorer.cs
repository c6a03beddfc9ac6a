/*
 * Rebuilds OnFlyEntries rows from records made of a string file name followed by an Int32 filter
 * id. No id remapping is involved, so it needs no DeviceFilesResorer.
 */
using System;
using System.Data;
using System.IO;

namespace DalneVia.Helpers
{
    #region  Class OnFlyEntriesResorer

    public class OnFlyEntriesResorer : TableRestorer
    {

        protected override SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "insert into OnFlyEntries(FileName,FilterId)  values (@FileName,@FilterId)";

            SqlCePooledCommand command = new SqlCePooledCommand(query, connection, transaction)
            {
                Parameters =
                    {                        
                        {"@FileName", DbType.String},
                        {"@FilterId", DbType.Int32}
                    }
            };
            return command;
        }

        protected override void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand)
        {
            // The string must be read before the integer to match the order in which
            // FileOnFlyEntriesBackuper wrote them.
            command.Parameters["@FileName"].Value = reader.ReadString();            
            command.Parameters["@FilterId"].Value = reader.ReadInt32();
            command.ExecuteNonQuery();
        }

    }
    #endregion
}
