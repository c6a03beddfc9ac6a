using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Hands each thread its own open connection and keeps it for the thread's later calls;
    /// callers never dispose it. FreePool closes them all; with resetPool no connection is handed
    /// out until Unlock, so the database file can be replaced meanwhile.
    /// </summary>
    public static class SqlCePool
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<Thread, SqlCePooledConnection> connections = new Dictionary<Thread, SqlCePooledConnection>();
        private static bool locked;

        public static SqlCePooledConnection GetConnection()
        {
            lock (sync)
            {
                while (locked)
                    Monitor.Wait(sync);

                SqlCePooledConnection connection;
                if (!connections.TryGetValue(Thread.CurrentThread, out connection))
                {
                    foreach (Thread thread in connections.Keys.Where(t => !t.IsAlive).ToList())
                    {
                        connections[thread].Connection.Dispose();
                        connections.Remove(thread);
                    }

                    connection = new SqlCePooledConnection(SQLLiteHelper.CreateConnection());
                    connections.Add(Thread.CurrentThread, connection);
                }

                return connection;
            }
        }

        public static void FreePool(bool resetPool = false)
        {
            lock (sync)
            {
                locked = locked || resetPool;
                foreach (SqlCePooledConnection connection in connections.Values)
                    connection.Connection.Dispose();
                connections.Clear();
            }
        }

        public static void Unlock()
        {
            lock (sync)
            {
                locked = false;
                Monitor.PulseAll(sync);
            }
        }
    }
}
