/*
 * Base classes for reading back the sections written by TableBackuper, one insert per record
 * inside the caller's transaction.
 */
using System.IO;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    #region Class TableRestorer

    public abstract class TableRestorer
    {
        #region Methods
        protected abstract SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction);
        protected abstract void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand);

        /// <summary>
        /// Each RestoreRow call must consume exactly one record's bytes, even when it inserts
        /// nothing. Otherwise this and every later section are read at the wrong offsets.
        /// </summary>
        public void Restore(SqlCePooledConnection connection, SqlCePooledTransaction transaction, BinaryReader reader)
        {
            AgentGlobal.Log.AddLine("Restore: " + GetType().Name, "main");
            // Handed to every RestoreRow so that DeviceFilesResorer can read the rowid its insert
            // produced.
            SqlCePooledCommand lastIdCommand = new SqlCePooledCommand("select last_insert_rowid()", connection, transaction);

            using (SqlCePooledCommand command = CreateWriteCommand(connection, transaction))
            {
                int cnt = reader.ReadInt32();
                for (int i = 0; i < cnt; i++)
                {
                    RestoreRow(reader, command, lastIdCommand);
                }
            }

        }
        #endregion
    }

    /// <summary>
    /// Restorer whose records carry DeviceFiles ids. It needs the DeviceFilesResorer instance that
    /// has already restored DeviceFiles, because that instance holds the old-to-new id map.
    /// </summary>
    public abstract class WithDeviceFileTableRestorer : TableRestorer
    {
        protected DeviceFilesResorer deviceFileRestorer;

        public WithDeviceFileTableRestorer(DeviceFilesResorer deviceFileRestorer)
        {
            this.deviceFileRestorer = deviceFileRestorer;
        }
    }
    #endregion
}
