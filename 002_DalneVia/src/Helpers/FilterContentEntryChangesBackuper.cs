/*
 * Writes one Int32 FilterId per FilterContentEntryChanges row. A one-integer layout is what
 * ContentSetProcessedQueueResorer reads.
 */
using System.Data.SQLite;
using System.IO;

namespace DalneVia.Helpers
{
    #region Class FilterContentEntryChangesBackuper

    public class FilterContentEntryChangesBackuper : TableBackuper
    {
        protected override SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "select FilterId from FilterContentEntryChanges";
            return new SqlCePooledCommand(query, connection, transaction);
        }

        protected override void BackupRow(SQLiteDataReader reader, BinaryWriter writer)
        {
            writer.Write((int)reader["FilterId"]);
        }
    }
    #endregion
}
