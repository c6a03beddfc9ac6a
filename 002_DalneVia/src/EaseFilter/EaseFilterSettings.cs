using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// How a folder is treated: Usual and EncryptionIncludeFolder are included, Disabled is a full
    /// path that may hold "*" for one folder level, DisabledRoot a folder name at the root of any
    /// drive, and Recursive an enabled folder watched with its subfolders.
    /// </summary>
    public enum EaseFilterFolderType
    {
        Usual,
        Disabled,
        DisabledRoot,
        Recursive,
        EncryptionIncludeFolder,
    }

    /// <summary>
    /// A configured folder and its type.
    /// </summary>
    [DebuggerDisplay("FolderName={FolderName}, FolderType={FolderType}")]
    public class EaseFilterFolderSetting
    {
        public EaseFilterFolderSetting(string folderName, EaseFilterFolderType folderType)
        {
            FolderName = folderName;
            FolderType = folderType;
        }

        public string FolderName { get; set; }
        public EaseFilterFolderType FolderType { get; set; }
    }

    /// <summary>
    /// The watched-folder configuration and the lookups its Prepare methods derive from it.
    /// </summary>
    public class EaseFilterSettings
    {
        private List<EaseFilterDisabledFolder> disabledFolders;
        private List<Regex> ignoredFiles;

        public EaseFilterSettings()
        {
            FolderSettings = new List<EaseFilterFolderSetting>();
            IgnoredFiles = new List<string>();
            Extensions = new HashSet<string>();
            EnabledFolders = new Dictionary<string, EaseFilterFolderType>();
            RootFolders = new Dictionary<string, string>();
            disabledFolders = new List<EaseFilterDisabledFolder>();
            ignoredFiles = new List<Regex>();
        }

        public List<EaseFilterFolderSetting> FolderSettings { get; private set; }

        /// <summary>
        /// File patterns with "*" and "?"; a pattern with a backslash is matched against the full
        /// name, any other against the file name only, e.g. "~$*" or "c:\data\*.log".
        /// </summary>
        public List<string> IgnoredFiles { get; private set; }

        /// <summary>
        /// Lower case, with the dot.
        /// </summary>
        public HashSet<string> Extensions { get; private set; }

        /// <summary>
        /// Folders to watch, each with a trailing backslash.
        /// </summary>
        public Dictionary<string, EaseFilterFolderType> EnabledFolders { get; private set; }

        /// <summary>
        /// For each drive root, e.g. "c:\", the folder a scan of that drive starts from, without the
        /// trailing backslash: the included folder, or the drive itself when it holds several.
        /// </summary>
        public Dictionary<string, string> RootFolders { get; private set; }

        /// <summary>
        /// Enables every included folder with its subfolders. In debug mode an included drive root
        /// is narrowed to its Temp\Welravex folder.
        /// </summary>
        public void Prepare(bool debugMode = false)
        {
            PrepareLookups();
            var enabledFolders = new Dictionary<string, EaseFilterFolderType>();
            var rootFolders = new Dictionary<string, string>();
            foreach (EaseFilterFolderSetting folder in FolderSettings.Where(f => f.FolderType == EaseFilterFolderType.Usual
                || f.FolderType == EaseFilterFolderType.Recursive || f.FolderType == EaseFilterFolderType.EncryptionIncludeFolder))
            {
                string folderName = folder.FolderName.TrimEnd('\\') + "\\";
                string root = Path.GetPathRoot(folderName).ToLower();
                if (debugMode && (folderName.ToLower() == root))
                {
                    folderName = GetDebugFolder(root);
                }
                enabledFolders[folderName] = EaseFilterFolderType.Recursive;
                rootFolders[root] = rootFolders.ContainsKey(root) ? root.TrimEnd('\\') : folderName.TrimEnd('\\');
            }
            EnabledFolders = enabledFolders;
            RootFolders = rootFolders;
        }

        /// <summary>
        /// Enables only the given fixed drive, or in debug mode its Temp\Welravex folder.
        /// </summary>
        public void PrepareForEvents(string drive, bool debugMode)
        {
            PrepareLookups();
            string root = drive.ToLower().TrimEnd('\\') + "\\";
            EnabledFolders = new Dictionary<string, EaseFilterFolderType> { { debugMode ? GetDebugFolder(root) : root, EaseFilterFolderType.Recursive } };
        }

        /// <summary>
        /// Enables the whole given removable or network drive.
        /// </summary>
        public void PrepareForEventsNotFixed(string drive)
        {
            PrepareForEvents(drive, false);
        }

        /// <summary>
        /// True for a path inside a disabled folder; a folder itself is tested with a trailing
        /// backslash.
        /// </summary>
        public bool IsDisabledFolder(string path)
        {
            string lowerPath = path.Replace('/', '\\').ToLower();
            return disabledFolders.Any(f => (f.Regex != null) ? f.Regex.IsMatch(lowerPath) : lowerPath.StartsWith(f.Name));
        }

        /// <summary>
        /// A file is needed when its extension is listed and it is neither in a disabled folder nor
        /// ignored.
        /// </summary>
        public bool IsFileNeed(string fullName, string extension)
        {
            return Extensions.Contains(extension.ToLower())
                && !IsDisabledFolder(fullName)
                && !ignoredFiles.Any(r => r.IsMatch(fullName.Replace('/', '\\')));
        }

        private static string GetDebugFolder(string root)
        {
            return root + @"temp\welravex\";
        }

        /// <summary>
        /// Regex text for a pattern in which "*" and "?" stay within one folder level.
        /// </summary>
        private static string WildcardToRegex(string pattern)
        {
            return Regex.Escape(pattern).Replace(@"\*", @"[^\\]*").Replace(@"\?", @"[^\\]");
        }

        /// <summary>
        /// The lookups are replaced whole, so watcher threads never read them half built.
        /// </summary>
        private void PrepareLookups()
        {
            var folders = new List<EaseFilterDisabledFolder>();
            foreach (EaseFilterFolderSetting folder in FolderSettings)
            {
                string folderName = folder.FolderName.Replace('/', '\\').ToLower().TrimEnd('\\') + "\\";
                if (folder.FolderType == EaseFilterFolderType.DisabledRoot)
                {
                    folderName = @"*\" + folderName;
                }
                else if (folder.FolderType != EaseFilterFolderType.Disabled)
                {
                    continue;
                }
                var disabledFolder = new EaseFilterDisabledFolder { Name = folderName };
                if (folderName.Contains("*"))
                {
                    disabledFolder.Regex = new Regex("^" + WildcardToRegex(folderName));
                }
                folders.Add(disabledFolder);
            }
            disabledFolders = folders;
            ignoredFiles = IgnoredFiles.Select(p => new Regex((p.Contains(@"\") ? "^" : @"(^|\\)") + WildcardToRegex(p) + "$",
                RegexOptions.IgnoreCase)).ToList();
        }
    }
}
