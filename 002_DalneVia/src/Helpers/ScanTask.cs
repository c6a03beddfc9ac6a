using System;
using System.Collections.Generic;
using DalneVia.EaseFilter;
using DalneVia.Queues;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The resumable full scan of the watched folders, then the search for deleted files; each
    /// step is reported through its event.
    /// </summary>
    public class ScanTask
    {
        public delegate void StartScanStartedHandler(ScanTask scanTask, out string lastScannedFile, out bool firstScanFinished);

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

        public void Start()
        {
            throw new NotImplementedException("see issue 7");
        }

        public void Stop()
        {
            throw new NotImplementedException("see issue 7");
        }
    }
}
