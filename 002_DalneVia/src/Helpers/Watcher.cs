/*
 * Turns file system notifications under a root folder into two events, Changed and Deleted, each
 * carrying a full path. Watch creates one recursive FileSystemWatcher per extension and adds it to
 * a static list shared by all instances, so Clear stops every watcher created through any Watcher.
 * Each raw event must pass IsEventCorrect and then IsEventNeed, which consults device settings,
 * ignored names, disabled folders and network paths. Creations and changes of existing files
 * become Changed, deletions become Deleted, and a rename becomes Deleted for the old path plus
 * Changed for the new one. Changes under OneDrive folders are first classified by the file's
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Entities;
using DalneVia;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    public class Watcher
    {
        /// <summary>
        /// Static, so watchers accumulate across Watch calls and instances until Clear disposes
        /// them.
        /// </summary>
        public static List<FileSystemWatcher> _activaWatchers = new List<FileSystemWatcher>();

        /// <summary>
        /// All watched extensions joined into one string; OnRenamed tests a new name's extension
        /// with a substring search on it.
        /// </summary>
        private string allExtentions = "";

        
        /// <summary>
        /// Path whose creations and changes are not reported, compared ignoring case; deletions and
        /// renames of it still are.
        /// </summary>
        public static string lockedFileName = "";

        public delegate void OnChangedHandler(string path);
        public event OnChangedHandler Deleted;

        public event OnChangedHandler Changed;

        /// <summary>
        /// Static and replaced by each Watch call, so all instances use the most recently passed
        /// settings; FileInDisbaledFolder locks on it.
        /// </summary>
        private static DalneVia.EaseFilter.EaseFilterSettings settings = null;

        /// <summary>
        /// Старт мониторинга
        /// Монтирующейся диска или любого другого, можно включать и выключать наблюдение
        /// </summary>
        /// <param name="rootFolder">Рут папка</param>
        public void Watch(string rootFolder, HashSet<string> extensions, DalneVia.EaseFilter.EaseFilterSettings settings)
        {
            // Stored before the null check, so a call with null extensions still replaces the
            // settings while adding no watchers.
            Watcher.settings = settings;

            allExtentions = "";

            if (extensions == null)
            {
                return;
            }

            // Each extension gets its own watcher, e.g. ".docx" watches "*.docx"; watchers from
            // earlier calls are not removed first.
            foreach (string extn in extensions)
            {
                allExtentions += extn;
                AddWatcher(rootFolder, "*" + extn);
            }
        }
        private void AddWatcher(string path, string filter)
        {
            // Directory-name changes are included, so folder events can arrive; the handlers drop
            // them through File.Exists or the extension check.
            FileSystemWatcher w = new FileSystemWatcher
                                      {
                                          Path = path,
                                          Filter = filter,
                                          NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                                         NotifyFilters.LastWrite,
                                          IncludeSubdirectories = true,
                                          EnableRaisingEvents = true
                                      };

            
            w.Created += OnCreated;
            w.Renamed += OnRenamed;
            w.Deleted += OnDeleted;
            w.Changed += OnChanged;

            _activaWatchers.Add(w);
        }

        
        private bool IsOneDrivePath(string path)
        {
            // Case-insensitive prefix test against the OneDrive folder list from the agent's cloud
            // source cache.
            string[] odFolders = AgentGlobal.CloudSourcesCache.GetOneDriveFolders();
            foreach (string odName in odFolders)
            {
                if (path.StartsWith(odName, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Остановка наблюдения
        /// </summary>
        internal static void Clear()
        {
            foreach (FileSystemWatcher watch in _activaWatchers)
            {
                watch.EnableRaisingEvents = false;
                watch.Dispose();
            }
            _activaWatchers.Clear();
        }

        /// <summary>
        /// Filter that string extension
        /// </summary>
        /// <param name="name">Full path of file</param>
        private string GetExtn(string name)
        {
            // Scans back to the last dot and returns the suffix including it: "a.b.txt" gives
            // ".txt", a name without a dot gives "".
            for (int i = name.Length - 1; i >= 0; i--)
            {
                if (name[i] == '.') return name.Substring(i);
            }
            return "";
        }

        private bool IsEventCorrect(FileSystemEventArgs e)
        {
            // Rejects null events, empty names, names starting with ntuser.dat in any case, and
            // renames without an old name; an exception while reading the arguments also counts as
            // a rejection.
            if (null == e || string.IsNullOrEmpty(e.Name))
                return false;

            if (e.Name.ToLower().StartsWith("ntuser.dat"))
                return false;

            try
            {
                string oldName = e.Name;
                string oldFullPath = e.FullPath;

                if (e is RenamedEventArgs)
                {
                    oldName = (e as RenamedEventArgs).OldName;
                    oldFullPath = (e as RenamedEventArgs).OldFullPath;
                    if (string.IsNullOrEmpty(oldName))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool FileInDisbaledFolder(string path)
        {
            lock (settings)
            {
                // Lowercases the path, then excludes it when the settings mark its folder disabled
                // or it contains "progra~" or "afagent".
                path = path.ToLower();
                if (settings != null && settings.IsDisabledFolder(path))
                {
                    return true;
                }

                if (path.Contains("progra~"))
                {
                    return true;
                }
                else if (path.Contains("afagent"))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsEventNeed(string name, string fullPath)
        {
            // Nothing is reported while both statistics and discovery are off for the device;
            // otherwise the full path must pass the ignore-name, disabled-folder and network-file
            // checks.
            AgentDeviceSettings device = ServerApi.Settings.Device;
            if (!device.StatisticEnabled && !device.DiscoveryEnabled)
                return false;

            return !FileUtils.IsIgnoreFileName(fullPath)
                && !FileInDisbaledFolder(fullPath)
                && !UserHelper.IsNetworkFile(fullPath);
        }

        /// <summary>
        /// Обработка события создания файла/папки
        /// </summary>
        /// <remarks>Обрабатываются только файлы</remarks>
        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            if (!IsEventCorrect(e))
                return;

            if (IsEventNeed(e.Name, e.FullPath))
            {
                // Creations are reported through Changed rather than a separate event, skipping
                // the locked file.
                if (string.Compare(lockedFileName, e.FullPath, true) != 0)
                {
                    //По пути может оказаться папка, которая так же генерит событие Created
                    if (File.Exists(e.FullPath) && Changed != null)
                    {
                        Changed(e.FullPath);
                    }
                }
            }
        }
        /// <summary>
        /// Same filtering as OnCreated, used for change notifications once OnChanged has dealt with
        /// the OneDrive case.
        /// </summary>
        private void SendChanged(object sender, FileSystemEventArgs e)
        {
            if (!IsEventCorrect(e))
                return;

            if (IsEventNeed(e.Name, e.FullPath))
            {
                if (string.Compare(lockedFileName, e.FullPath, true) != 0)
                {
                    //По пути может оказаться папка, которая так же генерит событие Created
                    if (File.Exists(e.FullPath) && Changed != null)
                    {
                        Changed(e.FullPath);
                    }
                }
            }
        }
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
                // Under OneDrive the attributes decide: when OneDriveWebFile accepts them the
                // change is reported as a deletion, otherwise as a normal change, and either way a
                // log line records the path and the attributes in hex.
                if (IsOneDrivePath(e.FullPath))
                {
                    #region OneDrive                    
                    
                    FileInfo fi = new FileInfo(e.FullPath);
                    if (OtherFunc.OneDriveWebFile(fi.Attributes))
                    {
                        this.OnDeleted(sender, e);
                        // message for debug only
                        AgentGlobal.Log.AddLine(String.Format("OneDriveFileChanged (FREE UP)  {0}, attributes {1:X}",
                                      e.FullPath, fi.Attributes), "main");
                    }
                    else
                    {
                        this.SendChanged(sender, e);
                        AgentGlobal.Log.AddLine(String.Format("OneDriveFileChanged (DOWNLOAD) {0}, attributes {1:X}",
                              e.FullPath, fi.Attributes), "main");
                    }

                    #endregion 
                    
                    return;
                }

            this.SendChanged(sender, e);
        }
        /// <summary>
        /// Обработка события удаления файла/папки
        /// </summary>
        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            if (!IsEventCorrect(e))
                return;
            
            if (IsEventNeed(e.Name, e.FullPath))
            {
                if (Deleted != null)
                {
                    Deleted(e.FullPath);
                }
            }
        }

        /// <summary>
        /// Renames to a ".af" extension, or from a ".tmp" file whose name starts with "AF-", are
        /// not reported at all; both comparisons are case-sensitive.
        /// </summary>
        private bool IsCryptionProcess(string oldFileName, string newFileName)
        {
            // check if file crypted 
            string ext2 = Path.GetExtension(newFileName);
            if (ext2 == ".af")
                return true;

            // check if file decrrypted
            ext2 = Path.GetExtension(oldFileName);
            if (ext2 == ".tmp" && Path.GetFileName(oldFileName).StartsWith("AF-"))
                return true;

            return false;
        }

        /// <summary>
        /// Обработка события переименования
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            if (!IsEventCorrect(e))
                return;
            
            // The new path must pass the usual filters before the old path is considered.
            if (!IsEventNeed(e.Name, e.FullPath))
                return;

            if (IsCryptionProcess(e.OldName, e.Name))
                return;

            // The old path gets its own check, so a move out of a disabled folder raises only
            // Changed. When the old path is under OneDrive the handler returns here and raises
            // neither Deleted nor Changed.
            bool isOldEventNeed = IsEventNeed(e.OldName, e.OldFullPath);
            if (isOldEventNeed)
            {
                if (IsOneDrivePath(e.OldFullPath))
                    return;

                if (Deleted != null)
                {
                    Deleted(e.OldFullPath);
                }
            }

            // With ".doc" and ".pdf" watched the string is ".doc.pdf", so a new name "x.pdf"
            // passes through its ".pdf" suffix.
            if (allExtentions.Contains(GetExtn(e.Name)) && Changed != null)
            {
                Changed(e.FullPath);
            }
        }
    }
}
