/*
 * Restores DeviceFiles rows and remembers which new row id each backed-up id received. The
 * restorers derived from WithDeviceFileTableRestorer ask GetNewFileId for that mapping, so this
 * section must be restored before theirs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    #region  Class DeviceFilesResorer

    public class DeviceFilesResorer : TableRestorer
    {

        /// <summary>
        /// Maps the file id from the backup to the rowid created on restore.
        /// </summary>
        Dictionary<int, int> idCache;

        public DeviceFilesResorer()
        {
            idCache = new Dictionary<int, int>();
        }

        protected override SqlCePooledCommand CreateWriteCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "insert into DeviceFiles(FileName,Size,LastModified,FileNameHash,IsText,AmazonId,Deleted)  values (@FileName,@Size,@LastModified,@FileNameHash,@IsText,@AmazonId,@Deleted)";

            SqlCePooledCommand command = new SqlCePooledCommand(query, connection, transaction)
            {
                Parameters =
                    {                        
                        {"@FileName", DbType.String},
                        {"@Size", DbType.Int64},
                        {"@LastModified", DbType.DateTime},
                        {"@FileNameHash", DbType.String},
                        {"@IsText", DbType.Int32},
                        {"@AmazonId", DbType.String}, 
                        {"@Deleted", DbType.Int32}
                    }
            };
            return command;
        }

        /// <summary>
        /// The read order mirrors ContentFilesBackuper.BackupRow. FileNameHash and IsText are not
        /// in the backup and are recomputed from the file name.
        /// </summary>
        protected override void RestoreRow(BinaryReader reader, SqlCePooledCommand command, SqlCePooledCommand lastIdCommand)
        {
            int oldId = reader.ReadInt32();
            command.Parameters["@AmazonId"].Value = reader.ReadString();
            
            string fName = reader.ReadString();
            command.Parameters["@FileName"].Value = fName;
            command.Parameters["@Size"].Value = reader.ReadInt64();
            command.Parameters["@LastModified"].Value = DateTime.FromBinary(reader.ReadInt64());
            command.Parameters["@Deleted"].Value = reader.ReadBoolean() ? 1 : 0;
            
            // The hash is the string hash of the lower-cased name, so names that differ only in
            // case get the same value.
            command.Parameters["@FileNameHash"].Value = fName.ToLower().GetHashCode();
            command.Parameters["@IsText"].Value = OtherFunc.IsTextDocument(Path.GetExtension(fName)) ? 1 : 0;
            
            command.ExecuteNonQuery();

            // last_insert_rowid returns the rowid of the insert just executed on this connection.
            // Dictionary.Add throws if the same old id appears twice in the backup.
            int newId = Convert.ToInt32(lastIdCommand.ExecuteScalar());
            idCache.Add(oldId, newId);
        }

        /// <summary>
        /// Returns -1 for an id not seen during the restore. Callers treat any value not greater
        /// than zero as "file not restored".
        /// </summary>
        public int GetNewFileId(int oldId)
        {
            if (idCache.ContainsKey(oldId))
            {
                return idCache[oldId];
            }
            return -1;
        }
    }
    #endregion
}
