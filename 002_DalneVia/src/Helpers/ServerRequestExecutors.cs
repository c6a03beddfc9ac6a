using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Answers an SQL select on the local database: the request text is run as given and its rows
    /// come back as a JSON list of column-value objects.
    /// </summary>
    public class SQLRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            var rows = new List<Dictionary<string, object>>();
            using (SqlCePooledCommand cmd = new SqlCePooledCommand(Request.Text, Connection, Transaction))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < r.FieldCount; i++)
                        row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                    rows.Add(row);
                }
            }
            return JsonConvert.SerializeObject(rows, Formatting.Indented);
        }
    }

    /// <summary>
    /// Answers the information of the local file the request text names, as JSON.
    /// </summary>
    public class FileInfoRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            FileInfo info = new FileInfo(Request.Text.Trim());
            if (!info.Exists)
                return JsonConvert.SerializeObject(new { FileName = info.FullName, Exists = false }, Formatting.Indented);
            return JsonConvert.SerializeObject(new
            {
                FileName = info.FullName,
                Exists = true,
                info.Length,
                Attributes = info.Attributes.ToString(),
                info.CreationTime,
                info.LastWriteTime,
                info.LastAccessTime
            }, Formatting.Indented);
        }
    }

    /// <summary>
    /// Answers a registry value: the request text is the key's full name and the value's name after
    /// the last backslash, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\Welravex\ProtectTampering; the value is
    /// null when the key or the value does not exist.
    /// </summary>
    public class RegistryRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            string text = Request.Text.Trim();
            int i = text.LastIndexOf('\\');
            if (i < 0)
                throw new ArgumentException("Registry request must be <key>\\<value name>: " + text);
            string key = text.Substring(0, i);
            string name = text.Substring(i + 1);
            return JsonConvert.SerializeObject(new { Key = key, Name = name, Value = Registry.GetValue(key, name, null) }, Formatting.Indented);
        }
    }

    /// <summary>
    /// Answers an Active Directory query: the request text is an LDAP filter searched in the
    /// computer's domain, and the entries found come back as JSON.
    /// </summary>
    public class ActiveDirectoryRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            return JsonConvert.SerializeObject(ActiveDirectoryHelper.Search(Request.Text.Trim()), Formatting.Indented);
        }
    }
}
