using System;
using System.Data.SQLite;

namespace DalneVia.Helpers
{
    /// <summary>
    /// A transaction on a pooled connection; disposing it without Commit rolls it back.
    /// </summary>
    public class SqlCePooledTransaction : IDisposable
    {
        public SqlCePooledTransaction(SQLiteTransaction transaction)
        {
            Transaction = transaction;
        }

        public SQLiteTransaction Transaction { get; private set; }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }

        public void Dispose()
        {
            Transaction.Dispose();
        }
    }
}
