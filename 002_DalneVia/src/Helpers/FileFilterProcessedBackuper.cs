/*
 * Writes a FileId and FilterId pair for each unprocessed FileFilterProcessed row. A row is kept
 * only if its file is not deleted and its filter is not deleted, is active, is countable and has
 * FilterType 1.
 */
using System.Data.SQLite;
using System.IO;

namespace DalneVia.Helpers
{
    #region Class FileFilterProcessedBackuper

    public class FileFilterProcessedBackuper : TableBackuper
    {
        protected override SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "select p.FileId,p.FilterId   " +
"from FileFilterProcessed p   " +
"left join ContentFiles f on f.Id=p.FileId   " +
"left join ContentFilters ff on ff.Id=p.FilterId   " +
"where p.Processed=0 and f.Deleted=0 and ff.Deleted=0 and ff.Active=1 and ff.Uncountable=0 and ff.FilterType=1";
            return new SqlCePooledCommand(query, connection, transaction);
        }

        protected override void BackupRow(SQLiteDataReader reader, BinaryWriter writer)
        {
            writer.Write((int)reader["FileId"]);
            writer.Write((int)reader["FilterId"]);
        }
    }
    #endregion
}
