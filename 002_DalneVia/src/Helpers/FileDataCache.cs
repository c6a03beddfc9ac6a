using System;
using System.Collections.Generic;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Per-file data kept in memory, keyed by file name without regard to case: the file's content
    /// filters from the database and its encryption state. A changed file has both dropped.
    /// </summary>
    public class FileDataCache
    {
        private readonly Dictionary<string, Dictionary<int, FileStatisticFilterEntry>> databaseData =
            new Dictionary<string, Dictionary<int, FileStatisticFilterEntry>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> encryption = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public void Clear()
        {
            lock (this)
            {
                databaseData.Clear();
                encryption.Clear();
            }
        }

        public void DeleteDatabaseData(string fileName)
        {
            lock (this)
            {
                databaseData.Remove(fileName);
            }
        }

        public void DeleteEncryption(string fileName)
        {
            lock (this)
            {
                encryption.Remove(fileName);
            }
        }
    }
}
