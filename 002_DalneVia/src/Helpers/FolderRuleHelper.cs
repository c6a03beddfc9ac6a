using DalneVia.Common;
using DalneVia.EaseFilter;
using Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Builds the watched-folder settings from the built-in exclusions and the tenant's folder rules.
    /// </summary>
    public static class FolderRuleHelper
    {
        /// <summary>
        /// Online the rules received with the server settings replace the stored ones; offline the
        /// stored ones are put into ServerApi.Settings.
        /// </summary>
        public static void GetFolderRules()
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                if (AgentGlobal.OfflineMode)
                {
                    ServerApi.Settings.FolderRules = LoadFolderRules(connection, transaction);
                }
                else
                {
                    SaveFolderRules(connection, transaction, ServerApi.Settings.FolderRules);
                }
                transaction.Commit();
            }
        }

        private static List<AgentFolderRule> LoadFolderRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            List<AgentFolderRule> rules = new List<AgentFolderRule>();
            using (SqlCePooledCommand command = new SqlCePooledCommand("select Name, RuleType, Text from FolderRules", connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rules.Add(new AgentFolderRule
                    {
                        Name = (string)reader["Name"],
                        RuleType = (EAgentFolderRuleType)(int)reader["RuleType"],
                        Text = (string)SQLLiteHelper.GetFieldNullableValue(reader["Text"])
                    });
                }
            }
            return rules;
        }

        private static void SaveFolderRules(SqlCePooledConnection connection, SqlCePooledTransaction transaction, List<AgentFolderRule> rules)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand("delete from FolderRules", connection, transaction))
            {
                command.ExecuteNonQuery();
            }
            foreach (AgentFolderRule rule in rules)
            {
                using (SqlCePooledCommand command = new SqlCePooledCommand(
                    "insert into FolderRules(Name, RuleType, Text) values(@Name, @RuleType, @Text)", connection, transaction))
                {
                    command.SetParamValue("@Name", rule.Name);
                    command.SetParamValue("@RuleType", (int)rule.RuleType);
                    command.SetParamValue("@Text", SQLLiteHelper.GetParamNullableValue(rule.Text));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The agent's folders: every fixed drive, the built-in excluded folders and the tenant's
        /// ignore rules. A rule whose last part holds a wildcard, or that names no folder, ignores
        /// files; any other rule excludes the folder it names.
        /// </summary>
        public static void FillFolderSettings(EaseFilterSettings settings)
        {
            FillNormalFolderSettings(settings.FolderSettings, true);
            if (ServerApi.Settings == null)
            {
                return;
            }
            foreach (AgentFolderRule rule in ServerApi.Settings.FolderRules.Where(r => r.RuleType == EAgentFolderRuleType.Ignore && !String.IsNullOrEmpty(r.Text)))
            {
                string text = rule.Text.TrimEnd('\\');
                if (text.Contains(@"\") && (text.Substring(text.LastIndexOf('\\')).IndexOfAny(new char[] { '*', '?' }) < 0))
                {
                    AddFolderSettings(settings.FolderSettings, text, EaseFilterFolderType.Disabled);
                }
                else
                {
                    settings.IgnoredFiles.Add(text);
                }
            }
        }

        private static void AddFolderSettings(List<EaseFilterFolderSetting> folderSettings, string folderName, EaseFilterFolderType folderType)
        {
            // A null or empty folder is skipped, so environment variables that are not set, such
            // as programfiles(x86) on 32-bit Windows, add nothing.
            if (String.IsNullOrEmpty(folderName)) { return; }
            folderSettings.Add(new EaseFilterFolderSetting(folderName, folderType));
        }

        /// <summary>
        /// These are folder names without a drive and are marked as DisabledRoot, so they apply as
        /// root folders on each watched drive.
        /// </summary>
        private static void AddDisableRootFolders(List<EaseFilterFolderSetting> folderSettings)
        {
            AddFolderSettings(folderSettings, @"$RECYCLE.BIN", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"System Volume Information", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$GetCurrent", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$SysReset", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$WINDOWS.~BT", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$WINDOWS.~WS", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$UPGRADE.~OS", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$WinREAgent", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"windows.old", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"windowsapps", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"windows10upgrade", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$windows.~bt_old", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"$WINDOWS.~Q", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"windows.old.000", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"windows10upgrade", EaseFilterFolderType.DisabledRoot);
            AddFolderSettings(folderSettings, @"windowsazure", EaseFilterFolderType.DisabledRoot);
        }

        private static void AddDisableFolderSettings(List<EaseFilterFolderSetting> folderSettings, bool forEvents)
        {
            AddFolderSettings(folderSettings, System.Environment.GetEnvironmentVariable("windir"), EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, System.Environment.GetEnvironmentVariable("programfiles(x86)"), EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, System.Environment.GetEnvironmentVariable("programfiles"), EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, @"h:\Program Files (x86)", EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, @"k:\Program Files (x86)", EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, @"k:\Program Files", EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, @"l:\Program Files (x86)", EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, @"m:\Program Files (x86)", EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, @"m:\Program Files", EaseFilterFolderType.Disabled);
            // application folder
            var codebase = Assembly.GetEntryAssembly();
            var assemblyPath = Path.GetDirectoryName(codebase.Location);
            AddFolderSettings(folderSettings, assemblyPath, EaseFilterFolderType.Disabled);
            AddFolderSettings(folderSettings, System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), EaseFilterFolderType.Disabled);
            // %USERPROFILE%\APPDATA
            string folderPath = System.Environment.GetEnvironmentVariable("PUBLIC");
            // The loop cuts %PUBLIC% at its last backslash, so "C:\Users\Public" becomes
            // "C:\Users". The wildcard then covers the APPDATA folder of every profile under it.
            if (!String.IsNullOrEmpty(folderPath))
            {
                for (int i = folderPath.Length - 1; i >= 0; i--)
                {
                    if (folderPath[i] == '\\')
                    {
                        folderPath = folderPath.Substring(0, i);
                        break;
                    }
                }
                AddFolderSettings(folderSettings, String.Format(@"{0}\*\APPDATA", folderPath), EaseFilterFolderType.Disabled);
                AddFolderSettings(folderSettings, String.Format(@"{0}\*\Application Data", folderPath), EaseFilterFolderType.Disabled);
            }
        }

        private static void FillNormalFolderSettings(List<EaseFilterFolderSetting> folderSettings, bool forEvents)
        {
            // In normal mode every fixed drive root is watched, and the disabled folders are added
            // after the drives.
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == System.IO.DriveType.Fixed))
            {
                string tmpDir = drive.Name.ToLower();
                AddFolderSettings(folderSettings, tmpDir, EaseFilterFolderType.Usual);
            }
            AddDisableFolderSettings(folderSettings, forEvents);
            AddDisableRootFolders(folderSettings);
        }

        /// <summary>
        /// The decryptor gets only the excluded folders and no watched drive roots.
        /// </summary>
        public static void FillFolderSettingsForDecryptor(List<EaseFilterFolderSetting> folderSettings)
        {
            AddDisableFolderSettings(folderSettings, false);
            AddDisableRootFolders(folderSettings);
        }

        public static void PrintDisabledFolders()
        {
            AgentGlobal.Log.AddLine("Disabled folders:");
            var settings = new EaseFilterSettings();
            FillFolderSettings(settings);
            // Only excluded folders are printed: first the ones with a full path, then the root
            // names, with root entries marked "(root)".
            foreach (var folder in settings.FolderSettings.Where(f => f.FolderType == EaseFilterFolderType.Disabled || f.FolderType == EaseFilterFolderType.DisabledRoot).OrderBy(f => f.FolderType))
            {
                AgentGlobal.Log.AddLine($@"    {folder.FolderName} {(folder.FolderType == EaseFilterFolderType.DisabledRoot ? "(root)" : "")}");
            }
        }
    }
}
