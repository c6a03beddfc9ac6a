/*
 * Base class for writing one table section of a backup stream. The section is a row count followed
 * by the rows that BackupRow writes.
 */
using System.Data.SQLite;
using System.IO;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    #region Class TableBackuper

    public abstract class TableBackuper
    {
        #region Methods
        protected abstract SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction);
        protected abstract void BackupRow(SQLiteDataReader reader, BinaryWriter writer);

        /// <summary>
        /// The stream must be seekable, because the count is patched after the rows are written.
        /// For 3 rows the section is the Int32 3 followed by the three row records.
        /// </summary>
        public void Backup(SqlCePooledConnection connection, SqlCePooledTransaction transaction, BinaryWriter writer)
        {
            AgentGlobal.Log.AddLine("Backup: " + GetType().Name, "main");
            long beginPos = writer.BaseStream.Position;
            // A placeholder count. The real number of rows is not known until the reader is
            // exhausted.
            writer.Write(0);

            int cnt = 0;
            using (SqlCePooledCommand command = CreateReadCommand(connection, transaction))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BackupRow(reader, writer);
                        cnt++;
                    }
                }
            }

            writer.BaseStream.Seek(beginPos, SeekOrigin.Begin);
            writer.Write(cnt);
            // Returning to the end makes the next section append after these rows rather than
            // overwrite them.
            writer.BaseStream.Seek(0, SeekOrigin.End);
        }
        #endregion
    }
    #endregion
}
