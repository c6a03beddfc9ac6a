using System.Data.SQLite;
using DalneVia.Helpers;

namespace DalneVia.Queues
{
    /// <summary>
    /// Reads DeviceFiles rows by lower-cased file name, found by FileNameHash so any stored case matches.
    /// </summary>
    public class DeviceFileReadingBatch : ReadingBatch<string, DeviceFile>
    {
        public DeviceFileReadingBatch(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
            : base(connection, transaction)
        {
        }

        protected override string CreateCommandText(string key)
        {
            return "select Id, FileName, Size, LastModified, AmazonId, Deleted from DeviceFiles where FileNameHash=@FileNameHash order by Id";
        }

        protected override void FillCommandParams(SqlCePooledCommand command, string key)
        {
            command.SetParamValue("@FileNameHash", key.GetHashCode());
        }

        protected override DeviceFile CreateValue(SQLiteDataReader reader)
        {
            DeviceFile deviceFile = new DeviceFile();
            PersistentQueue.FillDeviceFileFromReader(deviceFile, reader);
            return deviceFile;
        }

        protected override string CreateKey(SQLiteDataReader reader)
        {
            return ((string)reader["FileName"]).ToLower();
        }
    }
}
