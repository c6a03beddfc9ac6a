using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DalneVia.Helpers;

namespace DalneVia.Queues
{
    /// <summary>
    /// Collects keys, then reads the rows of all of them on the first lookup: one command per key,
    /// with the key also bound as @Key.
    /// </summary>
    public abstract class ReadingBatch<TKey, TValue> : IDisposable
    {
        private SqlCePooledConnection connection;
        private SqlCePooledTransaction transaction;
        private List<TKey> keys = new List<TKey>();
        private Dictionary<TKey, TValue> values;

        protected ReadingBatch(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        protected abstract string CreateCommandText(TKey key);

        protected abstract TValue CreateValue(SQLiteDataReader reader);

        protected abstract TKey CreateKey(SQLiteDataReader reader);

        /// <summary>
        /// Binds the parameters other than @Key that the command text of a key uses.
        /// </summary>
        protected virtual void FillCommandParams(SqlCePooledCommand command, TKey key)
        {
        }

        public void Add(TKey key)
        {
            keys.Add(key);
            values = null;
        }

        /// <summary>
        /// The value read for the key, or the default when no row matched.
        /// </summary>
        public TValue FindValue(TKey key)
        {
            if (values == null)
            {
                values = new Dictionary<TKey, TValue>();
                foreach (TKey k in keys)
                {
                    using (SqlCePooledCommand command = new SqlCePooledCommand(CreateCommandText(k), connection, transaction))
                    {
                        command.Parameters.AddWithValue("@Key", k);
                        FillCommandParams(command, k);
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                                values[CreateKey(reader)] = CreateValue(reader);
                        }
                    }
                }
            }
            TValue value;
            return values.TryGetValue(key, out value) ? value : default(TValue);
        }

        public void Dispose()
        {
            keys.Clear();
            values = null;
        }
    }
}
