using System;
using System.Data.SQLite;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The database file, its connections and the conversions between nullable values and
    /// SQLite fields and parameters.
    /// </summary>
    public static class SQLLiteHelper
    {
        public static void Register()
        {
            string version = SQLiteConnection.SQLiteVersion;
            AgentGlobal.Log?.AddLine("SQLite " + version, "main");
        }

        public static string GetDatabaseFileName()
        {
            string value = AgentGlobal.AgentConfigurationManager.GetAppSetting("DatabaseFileName");

            if (!String.IsNullOrEmpty(value))
                return value;

            return AppDomain.CurrentDomain.BaseDirectory + "Database.db3";
        }

        public static string GetConnectionString()
        {
            return $"Data Source={GetDatabaseFileName()};DateTimeKind=Utc;FailIfMissing=True;foreign keys=True";
        }

        public static SQLiteConnection CreateConnection()
        {
            SQLiteConnection result = new SQLiteConnection(GetConnectionString());
            
            try
            {
                result.Open();
                using (SQLiteCommand command = new SQLiteCommand("PRAGMA foreign_keys=ON", result))
                    command.ExecuteNonQuery();

                return result;
            }
            catch
            {
                result.Dispose();
                
                throw;
            }
        }

        public static object GetParamNullableValue(object value)
        {
            if (value == null)
                return DBNull.Value;

            return value;
        }

        public static object GetFieldNullableValue(object value)
        {
            if (value is DBNull)
                return null;

            return value;
        }

        public static T? GetFieldNullableValue<T>(object value) where T : struct
        {
            if (value is DBNull)
                return null;

            return (T)value;
        }

        public static object GetBoolParamNullableValue(bool? value)
        {
            if (!value.HasValue) return DBNull.Value;

            return value.Value ? 1 : 0;
        }

        public static bool? GetBoolFieldNullableValue(object value)
        {
            if (value is DBNull) return null;

            return Convert.ToInt32(value) == 1;
        }

        public static int GetLastInsertedId(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand("select last_insert_rowid()", connection, transaction))
                return Convert.ToInt32(command.ExecuteScalar());
        }
    }
}
