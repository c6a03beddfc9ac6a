/*
 * Writes FileName followed by FilterId for each FileOnFlyEntries row, the order
 * OnFlyEntriesResorer reads.
 */
using System.Data.SQLite;
using System.IO;

namespace DalneVia.Helpers
{
    #region Class FileOnFlyEntriesBackuper

    public class FileOnFlyEntriesBackuper : TableBackuper
    {
        protected override SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "select FileName,FilterId from FileOnFlyEntries";
            return new SqlCePooledCommand(query, connection, transaction);
        }

        protected override void BackupRow(SQLiteDataReader reader, BinaryWriter writer)
        {
            writer.Write((string)reader["FileName"]);
            writer.Write((int)reader["FilterId"]);
        }
    }
    #endregion
}
