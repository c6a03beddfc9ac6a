/*
 * Writes one Int32 per row, the FileId of each FileContentEntryChangesNew row. No filtering is
 * applied.
 */
using System.Data.SQLite;
using System.IO;

namespace DalneVia.Helpers
{
    #region Class FileContentEntryChangesBackuper

    public class FileContentEntryChangesBackuper : TableBackuper
    {
        protected override SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "select FileId from FileContentEntryChangesNew";
            return new SqlCePooledCommand(query, connection, transaction);
        }

        protected override void BackupRow(SQLiteDataReader reader, BinaryWriter writer)
        {
            writer.Write((int)reader["FileId"]);
        }
    }
    #endregion
}
