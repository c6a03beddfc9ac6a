/*
 * Reads FileContentEntries and writes three Int32 values per row: FileId, FilterId and EntryCount.
 * This is the layout ContentEntriesResorer reads.
 */
using System.Data.SQLite;
using System.IO;

namespace DalneVia.Helpers
{
    #region Class FileContentEntriesBackuper

    public class FileContentEntriesBackuper : TableBackuper
    {
        protected override SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "select FileId,FilterId,EntryCount from FileContentEntries";
            return new SqlCePooledCommand(query, connection, transaction);
        }

        protected override void BackupRow(SQLiteDataReader reader, BinaryWriter writer)
        {
            // These columns are unboxed directly as int, unlike the long-typed Id in
            // ContentFilesBackuper.
            writer.Write((int)reader["FileId"]);
            writer.Write((int)reader["FilterId"]);
            writer.Write((int)reader["EntryCount"]);
        }
    }
    #endregion
}
