using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Queues;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The resumable full scan of the watched folders, then the search for deleted files; each
    /// step is reported through its event. The folders are walked on a thread of their own in
    /// name order, so a scan resumed after the last scanned file skips everything up to it.
    /// </summary>
    public class ScanTask
    {
        public delegate void StartScanStartedHandler(ScanTask scanTask, out string lastScannedFile, out bool firstScanFinished);

        private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;
        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        private Thread thread;
        private volatile bool stopping;

        public EaseFilterSettings Settings { get; set; }

        public event Action<ScanTask, EaseFilterFileInfo, int> OnScanProcess;
        public event StartScanStartedHandler OnStartScanStarted;
        public event Action<ScanTask, EaseFilterFileInfo> OnScanFile;
        public event Action<ScanTask, int> OnStartScanFinished;
        public event Action<ScanTask, bool> OnFirstScanFinished;
        public event Action<ScanTask> OnFindDeletedFilesStarted;
        public event Action<ScanTask, List<BaseDeviceFile>, int> OnFillDatabaseFiles;
        public event Action<ScanTask, BaseDeviceFile> OnDeletedFileFound;
        public event Action<ScanTask, int> OnFindDeletedFilesFinished;
        public event Action<ScanTask, BaseDeviceFile, int> OnFindDeletedFilesProcess;
        public event Action<ScanTask, Exception> OnException;

        public void Start()
        {
            Stop();
            stopping = false;
            Settings.Prepare();
            thread = new Thread(Execute) { IsBackground = true, Name = "ScanTask" };
            thread.Start();
        }

        /// <summary>
        /// Ends the walk at the next entry and waits for the thread, unless called from it.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            thread = null;
        }

        private void Execute()
        {
            try
            {
                string lastScannedFile = null;
                bool firstScanFinished = false;
                OnStartScanStarted?.Invoke(this, out lastScannedFile, out firstScanFinished);

                int totalCount = 0;
                if (!Scan(lastScannedFile, ref totalCount))
                {
                    return;
                }
                OnStartScanFinished?.Invoke(this, totalCount);

                if (!FindDeletedFiles())
                {
                    return;
                }
                OnFirstScanFinished?.Invoke(this, firstScanFinished);
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Walks every root folder; returns false when stopped. With a last scanned file, the roots
        /// before the one holding it are skipped and that root is resumed after it.
        /// </summary>
        private bool Scan(string lastScannedFile, ref int totalCount)
        {
            List<string> roots = Settings.RootFolders.Values.Distinct().OrderBy(r => r, NameComparer).ToList();
            int resumeRoot = (lastScannedFile == null) ? -1 : roots.FindIndex(r => GetRelativeParts(r, lastScannedFile) != null);
            for (int i = Math.Max(resumeRoot, 0); i < roots.Count; i++)
            {
                string[] resumeParts = (i == resumeRoot) ? GetRelativeParts(roots[i], lastScannedFile) : null;
                if (!ScanRoot(roots[i], resumeParts, ref totalCount))
                {
                    return false;
                }
            }
            return !stopping;
        }

        private static string[] GetRelativeParts(string root, string fileName)
        {
            string prefix = Combine(root, "");
            if (!fileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return fileName.Substring(prefix.Length).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Depth-first walk in name order. On a level being resumed, MaxIndex is the last entry not
        /// after the resumed name: the entries before it were scanned, and it is entered only when
        /// it is that very folder (LastScannedFound).
        /// </summary>
        private bool ScanRoot(string root, string[] resumeParts, ref int totalCount)
        {
            var stack = new Stack<ScanStackItem>();
            stack.Push(CreateStackItem(Combine(root, ""), resumeParts, 0));
            while (stack.Count > 0)
            {
                if (stopping)
                {
                    return false;
                }
                ScanStackItem current = stack.Peek();
                if (current.Index >= current.Items.Count)
                {
                    stack.Pop();
                    continue;
                }
                int index = current.Index++;
                ScanItem item = current.Items[index];
                string fullName = Combine(current.RootFullName, item.Name);
                int depth = stack.Count - 1;
                if (index < current.MaxIndex)
                {
                    continue;
                }
                if (index == current.MaxIndex)
                {
                    if (item.IsDirectory && current.LastScannedFound && (depth + 1 < resumeParts.Length))
                    {
                        stack.Push(CreateStackItem(fullName, resumeParts, depth + 1));
                    }
                    continue;
                }
                if (item.IsDirectory)
                {
                    stack.Push(CreateStackItem(fullName, null, 0));
                }
                else
                {
                    var info = new EaseFilterFileInfo
                    {
                        Name = item.Name,
                        TempFullName = fullName,
                        Extension = item.Extension,
                        LastModified = item.LastModified,
                        Size = item.Size
                    };
                    totalCount++;
                    OnScanProcess?.Invoke(this, info, totalCount);
                    OnScanFile?.Invoke(this, info);
                }
            }
            return true;
        }

        private static string Combine(string folder, string name)
        {
            return folder.TrimEnd(Separators) + Path.DirectorySeparatorChar + name;
        }

        private ScanStackItem CreateStackItem(string folder, string[] resumeParts, int depth)
        {
            var stackItem = new ScanStackItem { RootFullName = folder, Items = ReadItems(folder), Index = 0, MaxIndex = -1 };
            if (resumeParts != null && depth < resumeParts.Length)
            {
                string name = resumeParts[depth];
                stackItem.MaxIndex = stackItem.Items.FindLastIndex(i => NameComparer.Compare(i.Name, name) <= 0);
                stackItem.LastScannedFound = (stackItem.MaxIndex >= 0) && (NameComparer.Compare(stackItem.Items[stackItem.MaxIndex].Name, name) == 0);
            }
            return stackItem;
        }

        /// <summary>
        /// The needed files and the folders to enter, sorted by name. Links, disabled folders and
        /// folders that cannot be read are left out.
        /// </summary>
        private List<ScanItem> ReadItems(string folder)
        {
            var items = new List<ScanItem>();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(folder).GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return items;
            }
            foreach (FileSystemInfo entry in entries)
            {
                try
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    string fullName = Combine(folder, entry.Name);
                    if (entry is DirectoryInfo)
                    {
                        if (!Settings.IsDisabledFolder(fullName + "\\"))
                        {
                            items.Add(new ScanItem { Name = entry.Name, IsDirectory = true });
                        }
                    }
                    else if (Settings.IsFileNeed(fullName, entry.Extension) && !FileUtils.IsIgnoreFileName(fullName))
                    {
                        var file = (FileInfo)entry;
                        items.Add(new ScanItem
                        {
                            Name = entry.Name,
                            Extension = entry.Extension.ToLower(),
                            LastModified = (file.LastWriteTime >= CommonConstants.MinFileDate) ? file.LastWriteTimeUtc : CommonConstants.MinFileDate,
                            Size = file.Length
                        });
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
            items.Sort((a, b) => NameComparer.Compare(a.Name, b.Name));
            return items;
        }

        /// <summary>
        /// Pages through the live database files (OnFillDatabaseFiles fills the page after the given
        /// id) and reports those no longer on disk; returns false when stopped.
        /// </summary>
        private bool FindDeletedFiles()
        {
            OnFindDeletedFilesStarted?.Invoke(this);
            var deviceFiles = new List<BaseDeviceFile>();
            int lastFileId = 0;
            int totalCount = 0;
            do
            {
                deviceFiles.Clear();
                OnFillDatabaseFiles?.Invoke(this, deviceFiles, lastFileId);
                foreach (BaseDeviceFile deviceFile in deviceFiles)
                {
                    if (stopping)
                    {
                        return false;
                    }
                    totalCount++;
                    OnFindDeletedFilesProcess?.Invoke(this, deviceFile, totalCount);
                    if (!FileUtils.Exists(deviceFile.FileName))
                    {
                        OnDeletedFileFound?.Invoke(this, deviceFile);
                    }
                    lastFileId = deviceFile.Id;
                }
            }
            while (deviceFiles.Count > 0);
            OnFindDeletedFilesFinished?.Invoke(this, totalCount);
            return true;
        }
    }
}
