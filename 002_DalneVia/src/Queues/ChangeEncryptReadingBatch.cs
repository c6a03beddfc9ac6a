/*
 * Reads the IsEncrypted flag of DeviceFiles rows by Id, giving the ReadingBatch base the query
 * text, key and value for each row.
 */
using System.Data.SQLite;
using DalneVia.Helpers;
using DalneVia.Common;
using Entities;

namespace DalneVia.Queues
{
    public class ChangeEncryptReadingBatch : ReadingBatch<int, bool>
    {
        public ChangeEncryptReadingBatch(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
            :base(connection, transaction)
        {
        }

        protected override string CreateCommandText(int key)
        {
            return string.Format("select Id, IsEncrypted from DeviceFiles where Id={0}", key);
        }

        protected override bool CreateValue(SQLiteDataReader reader)
        {
            // Only a stored 1 means encrypted; NULL or any other number gives false.
            int? isEncrypted = (int?)SQLLiteHelper.GetFieldNullableValue(reader["IsEncrypted"]);

            if (isEncrypted == 1)
                return true;

            return false;
        }

        protected override int CreateKey(SQLiteDataReader reader)
        {
            // SQLite returns the Id as a long, which is narrowed to int.
            int id = (int)(long)reader["Id"];
            return id;
        }
    }
}
