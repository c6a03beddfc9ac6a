using System.Data;
using System.Data.SQLite;

namespace DalneVia.Helpers
{
    /// <summary>
    /// A connection of SqlCePool. Every transaction begins immediate (takes the write lock at
    /// once), so transactions of different threads wait for each other through the busy timeout
    /// instead of failing when a reader turns writer.
    /// </summary>
    public class SqlCePooledConnection
    {
        public SqlCePooledConnection(SQLiteConnection connection)
        {
            Connection = connection;
        }

        public SQLiteConnection Connection { get; private set; }

        public SqlCePooledTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCePooledTransaction(Connection.BeginTransaction(IsolationLevel.Serializable));
        }
    }
}
