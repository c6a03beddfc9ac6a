/*
 * Writes each ContentFiles row that has a file name in this order: Id as Int32, AmazonId,
 * FileName, Size as Int64, LastModified as the Int64 from DateTime.ToBinary, and Deleted. This is
 * the same order DeviceFilesResorer.RestoreRow reads.
 */
using System.Data.SQLite;
using System.IO;

namespace DalneVia.Helpers
{
    #region Class ContentFilesBackuper

    public class ContentFilesBackuper : TableBackuper
    {
        protected override SqlCePooledCommand CreateReadCommand(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            string query = "select Id,AmazonId,FileName,Size,LastModified,Deleted from ContentFiles where FileName is not null";
            return new SqlCePooledCommand(query, connection, transaction);
        }

        protected override void BackupRow(SQLiteDataReader reader, BinaryWriter writer)
        {
            // The column arrives boxed as a long. It must be unboxed as long before it is narrowed
            // to int.
            writer.Write((int)(long)reader["Id"]);
            writer.Write((string)reader["AmazonId"]);
            writer.Write((string)reader["FileName"]);
            writer.Write((long)reader["Size"]);
            writer.Write(((System.DateTime)reader["LastModified"]).ToBinary());
            writer.Write((bool)reader["Deleted"]);
        }
    }
    #endregion
}
