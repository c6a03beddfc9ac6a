/*
 * Collects criteria from filters and turns them into the set of ids of non-deleted DeviceFiles
 * rows they match. Criteria come in three kinds: content filter ids, extensions and folder
 * prefixes. AddFilter must be called for each filter before BuildFileList. BuildFileList unions
 * the files found through ContentEntries for the content filters with the files whose path matches
 * an extension or folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using DalneVia.Common;
using Entities;

using System.Linq;

namespace DalneVia.Helpers
{
    #region Class EncryptionChangeBuilder

    public class EncryptionChangeBuilder
    {

        #region Members

        HashSet<int> byContentFilters;
        HashSet<string> extensions;
        HashSet<string> folders;

        #endregion

        #region Constructor

        public EncryptionChangeBuilder()
        {
            byContentFilters = new HashSet<int>();
            extensions = new HashSet<string>();
            folders = new HashSet<string>();
            FullMode = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// When true, AddFilter takes every filter, whether or not it changed.
        /// </summary>
        public bool FullMode { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Extensions and folders are stored lower-cased so the case-insensitive matching in
        /// FillFileListFromDeviceFiles works. Filter types not listed here are ignored.
        /// ByFileSource expands into the cloud folders known for that source type.
        /// </summary>
        public void AddFilter(AgentClassifier filter, bool changed)
        {
            if (changed || FullMode)
            {
                switch (filter.Type)
                {
                    case EMonitorFilterType.ByContent:
                        byContentFilters.Add(filter.Id);
                        break;
                    case EMonitorFilterType.Extension:
                        foreach (string ext in filter.Extensions)
                        {
                            extensions.Add(ext.ToLower());
                        }
                        break;
                    case EMonitorFilterType.Folder:
                        folders.Add(filter.FolderName.ToLower());
                        break;
                    case EMonitorFilterType.ByFileSource:
                        string[] fldr = AgentGlobal.CloudSourcesCache.GetCloudFolders(filter.FileSourceType);
                        foreach (string f in fldr) folders.Add(f.ToLower());
                        break;
                }
            }
        }

        /// <summary>
        /// Must only be called with at least one content filter, since no filters would leave an
        /// empty subquery. For filters {3, 7} the query becomes "select r.FileId from (select
        /// FileId from ContentEntries where FilterId=3 union all select FileId from ContentEntries
        /// where FilterId=7) as r ..." and then joins to DeviceFiles.
        /// </summary>
        void FillFileListFromContentEntries(SqlCePooledConnection connection, SqlCePooledTransaction transaction, HashSet<int> list)
        {
            StringBuilder query = new StringBuilder();
            query.AppendLine("select r.FileId from (");
            bool skipUnion = true;
            foreach (int filterId in byContentFilters)
            {
                if (!skipUnion)
                {
                    query.AppendLine("union all");
                }

                query.AppendLine(string.Format("select FileId from ContentEntries where FilterId={0}", filterId));
                skipUnion = false;
            }

            query.AppendLine(") as r");
            query.AppendLine("left join DeviceFiles f on f.Id=r.FileId");
            // Because this condition tests a DeviceFiles column, rows without a matching
            // DeviceFiles row are dropped along with deleted ones.
            query.AppendLine("where f.Deleted=0");

            using (SqlCePooledCommand command = new SqlCePooledCommand(query.ToString(), connection, transaction))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int fileId = (int)reader["FileId"];
                        // union all can return one file several times. The HashSet keeps it once.
                        list.Add(fileId);

                    }
                }
            }
        }

        void FillFileListFromDeviceFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction, HashSet<int> list)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand("select Id,FileName from DeviceFiles where Deleted=0", connection, transaction))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string fileName = (string)reader["FileName"];
                        // Separators and case are normalized before matching. For example,
                        // "C:/Docs/a.PDF" becomes "c:\docs\a.pdf".
                        fileName = fileName.Replace('/', '\\').ToLower();

                        bool included = false;
                        if (!included && extensions.Count > 0)
                        {
                            string ext = Path.GetExtension(fileName);
                            // The leading dot is removed, so "a.pdf" yields "pdf". Extensions are
                            // therefore matched only when stored without a dot.
                            ext = ext.TrimStart(new char[] { '.' }).ToLower();
                            included = extensions.Contains(ext);
                        }

                        if (!included && folders.Count > 0)
                        {
                            foreach (string folder in folders)
                            {
                                // A case-insensitive prefix test against the normalized path. The
                                // first matching folder is enough.
                                if (fileName.StartsWith(folder))
                                {
                                    included = true;
                                    break;
                                }
                            }
                        }

                        if (included)
                        {
                            int id = (int)(long)reader["Id"];
                            list.Add(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each source runs only when it has criteria. With no filters added, the result is empty
        /// and no query runs.
        /// </summary>
        public HashSet<int> BuildFileList(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            HashSet<int> result = new HashSet<int>();

            if (byContentFilters.Count > 0)
            {
                FillFileListFromContentEntries(connection, transaction, result);
            }

            if (extensions.Count > 0 || folders.Count > 0)
            {
                FillFileListFromDeviceFiles(connection, transaction, result);
            }

            return result;
        }

        #endregion
    }
    #endregion
}
