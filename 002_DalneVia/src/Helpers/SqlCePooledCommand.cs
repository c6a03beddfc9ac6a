using System;
using System.Data;
using System.Data.SQLite;

namespace DalneVia.Helpers
{
    /// <summary>
    /// A command on a pooled connection and transaction.
    /// </summary>
    public class SqlCePooledCommand : IDisposable
    {
        private readonly SQLiteCommand command;

        public SqlCePooledCommand(string commandText, SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            command = new SQLiteCommand(commandText, connection.Connection, transaction?.Transaction);
        }

        public SQLiteParameterCollection Parameters
        {
            get { return command.Parameters; }
        }

        public void SetParamValue(string name, object value)
        {
            if (command.Parameters.Contains(name))
                command.Parameters[name].Value = value;
            else
                command.Parameters.AddWithValue(name, value);
        }

        public SQLiteDataReader ExecuteReader()
        {
            return command.ExecuteReader();
        }

        public SQLiteDataReader ExecuteReader(CommandBehavior behavior)
        {
            return command.ExecuteReader(behavior);
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
