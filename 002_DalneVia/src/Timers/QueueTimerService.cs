/*
 * Registers new or changed files, and file deletions, with the server from the shared persistent
 * queue, then confirms earlier registrations, repeating while either step makes progress. When the
 * server lock time has passed, each pass takes a batch flagged as either stores or deletions.
 * Stored files are described by times, size, path parts, shell-read authors and encryption state;
 * deletions are described by AmazonId only. Error code 0 finishes the batch with per-file errors
 * and the ids actually sent; any other code pushes the lock time back. Read failures are split
 * into tolerated ones, recorded per file, and others, which are rethrown.
 */
using DalneVia.Common;
using DalneVia.Helpers;
using DalneVia.Queues;
using TaldaLin;
using Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;

namespace DalneVia.Timers
{
    /// <summary>
    /// Covers periodic backup
    /// </summary>
    public class QueueTimerService : TimerServiceBase
    {
        /// <summary>
        /// Used only as identities for AddIterationOperLine, so send lines and commit lines are
        /// kept as two separate iteration streams.
        /// </summary>
        private object sendLogObject;
        private object commitLogObject;

        public QueueTimerService() : base()
        {
           // The Shell.Application object (Shell32.Shell) is created once per service and reused for every
           // author lookup through late binding.
           shellAppType = typeof(Shell32.Shell);
            shell = Activator.CreateInstance(shellAppType);
            sendLogObject = new object();
            commitLogObject = new object();
        }
        
        public RemoteCredentials Creds { get; set; }

        /// <summary>
        /// Returns true for failures that should be recorded against one file rather than end the
        /// batch; isLocked marks the subset where the file could not be read. File-not-found and
        /// access-denied count as tolerated but not locked. A set of message fragments, some of
        /// them localized, counts as locked. Anything else is judged by its HRESULT.
        /// </summary>
        private bool IsNotCriticalError(Exception ex, out bool isLocked)
        {
            isLocked = false;
            if (ex is System.IO.FileNotFoundException) { return true; }
            if (ex is UnauthorizedAccessException) { return true; }
            if ((ex is System.IO.EndOfStreamException) && (ex.Message.ToLower().Contains("unable to read beyond the end"))) { isLocked = true; return true; }
            if ((ex is System.IO.IOException) && (ex.Message.ToLower().Contains("insufficient system resources exist to complete the requested service"))) { isLocked = true; return true; }
            if ((ex is System.IO.IOException) && (ex.Message.ToLower().Contains("הקובץ או הספריה פגומים ואינם ניתנים לקריאה"))) { isLocked = true; return true; }
            if ((ex is System.IO.IOException) && (ex.Message.ToLower().Contains("access to the cloud file is denied"))) { isLocked = true; return true; }
            if ((ex is System.IO.IOException) && (ex.Message.ToLower().Contains("se denegó el acceso al archivo de nube"))) { isLocked = true; return true; }
            if ((ex is System.IO.IOException) && (ex.Message.ToLower().Contains("the file cannot be accessed by the system"))) { isLocked = true; return true; }
            if ((ex is System.IO.IOException) && (ex.Message.ToLower().Contains("contains a virus"))) { isLocked = true; return true; }
            if ((ex is System.Net.ProtocolViolationException) && (ex.Message.ToLower().Contains("bytes to be written to the stream exceed"))) { isLocked = true; return true; }

            // Only the low 16 bits of the HRESULT are compared: 0x80070020 & 0xffff gives 32,
            // which counts as locked.
            int lastError = Marshal.GetHRForException(ex) & 0xffff;
            isLocked = (lastError == 32) || (lastError == 33) || (lastError == 1117);
            if (isLocked) { AgentGlobal.Log.AddLine("Error code: " + lastError.ToString(), BackupLogName);}

            // An exception that matches none of the checks yields false, and BuildStoredFiles then
            // rethrows it.
            return isLocked;
        }

        #region files reading

        /// <summary>
        /// Returns an empty string when the device setting UpdateLastAccessed is on, or when the
        /// lookup throws; null Settings skips that check. Otherwise it resolves the folder through
        /// a late-bound NameSpace call on the shared shell object and finds the item by file name.
        /// It reads detail column 9 on OS major versions below 6, and column 20 from 6 on.
        /// </summary>
        protected string GetFileAuthors(string path)
        {
            if (ServerApi.Settings != null && ServerApi.Settings.Device.UpdateLastAccessed) { return ""; }
            try
            {
                
                Shell32.Folder folder = (Shell32.Folder)shellAppType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { System.IO.Path.GetDirectoryName(path) });
                Shell32.FolderItem item = folder.ParseName(System.IO.Path.GetFileName(path));
                if (Environment.OSVersion.Version.Major < 6)
                    return folder.GetDetailsOf(item, 9);
                else
                    return folder.GetDetailsOf(item, 20);
            }
            catch 
            {
                return "";
            }
        }

        /// <summary>
        /// Create AgentFullFileInfo list by files entries
        /// </summary>
        /// <param name="queueFiles"></param>
        /// <returns></returns>
        private List<AgentFullFileInfo> BuildStoredFiles(List<PersistentQueueFile> queueFiles, Dictionary<int, string> errors)
        {
            // Files that no longer exist are skipped without an entry or an error, so the result
            // can be shorter than queueFiles.
            List<AgentFullFileInfo> files = new List<AgentFullFileInfo>();
            foreach (PersistentQueueFile queueFile in queueFiles)
            {
                try
                {
                    if (FileUtils.Exists(queueFile.FileName))
                    {
                        // A file without an AmazonId throws into the catch below. A plain
                        // Exception is tolerated only if its HRESULT's low bits match a locked
                        // code; otherwise the whole build is aborted.
                        if (!string.IsNullOrEmpty(queueFile.AmazonId))
                        {
                            // Both times default to MinFileDate and are clamped up to it. If
                            // reading them throws, the error is logged and the entry is still
                            // built with the defaults.
                            DateTime created = DalneVia.Common.CommonConstants.MinFileDate;
                            DateTime lastAccess = DalneVia.Common.CommonConstants.MinFileDate;
                            try
                            {
                                created = System.IO.File.GetCreationTimeUtc(queueFile.FileName).ToUniversalTime();
                                if (created < DalneVia.Common.CommonConstants.MinFileDate) { created = DalneVia.Common.CommonConstants.MinFileDate; }
                                lastAccess = System.IO.File.GetLastAccessTimeUtc(queueFile.FileName).ToUniversalTime();
                                if (lastAccess < DalneVia.Common.CommonConstants.MinFileDate) { lastAccess = DalneVia.Common.CommonConstants.MinFileDate; }
                            }
                            catch (Exception ex)
                            {
                                AgentGlobal.Log.PublishErrorMessage("Unable to define file times for " + queueFile.FileName + ". " + ex.Message, true, BackupLogName);
                            }
                            // Path parts come from splitting on the directory separator, so
                            // C:\docs\a.txt gives C:, docs and a.txt. Authors triggers one shell
                            // lookup per file.
                            AgentFullFileInfo fileEntry = new AgentFullFileInfo()
                            {
                                FileNameParts = queueFile.FileName.Split(System.IO.Path.DirectorySeparatorChar).ToList(),
                                Created = created,
                                LastModified = queueFile.LastModified.ToUniversalTime(),
                                Size = queueFile.Size,
                                Authors = GetFileAuthors(queueFile.FileName),
                                AmazonFileId = queueFile.AmazonId,
                                IsEncrypted = AgentGlobal.EncryptionQueue.IsFileEncrypted(queueFile.FileName),
                                LastAccess = lastAccess
                            };
                            files.Add(fileEntry);
                        }
                        else throw new Exception(string.Format("BuildStoredFiles. No AmazonId for file {0}/{1}", queueFile.Id, queueFile.FileName));
                    }
                }
                catch (Exception ex)
                {
                    bool isLocked;
                    if (IsNotCriticalError(ex, out isLocked))
                    {
                        // Tolerated failures are kept under the queue file Id with a locked: or
                        // other: prefix, and the batch goes on; errors.Add throws if the same Id
                        // occurs twice in the batch.
                        errors.Add(queueFile.Id, (isLocked ? "locked:" : "other:") + ex.Message);
                        AgentGlobal.Log.PublishError(ex, true, BackupLogName);
                    }
                    else throw;
                }
            }
            return files;
        }

        /// <summary>
        /// Unlike BuildStoredFiles, this does not touch the disk. A missing AmazonId throws
        /// straight out to InternalDo, since nothing here catches it.
        /// </summary>
        private List<AgentFileId> BuildDeletedFiles(List<PersistentQueueFile> queueFiles)
        {
            List<AgentFileId> files = new List<AgentFileId>();
            foreach (PersistentQueueFile queueFile in queueFiles)
            {
                if (!string.IsNullOrEmpty(queueFile.AmazonId))
                {
                    AgentFileId fileEntry = new AgentFileId()
                    {
                        AmazonFileId = queueFile.AmazonId,
                        AmazonVersion = "",
                        DeviceId = ServerApi.DeviceId
                    };
                    files.Add(fileEntry);
                }
                else throw new Exception(string.Format("BuildDeletedFiles. No AmazonId for file {0}/{1}", queueFile.Id, queueFile.FileName));
            }
            return files;
        }
        #endregion

        #region files sending
        /// <summary>
        /// An empty list returns 0 without a server call, for example when every file in the batch
        /// vanished or failed. The caller then still finishes the batch, with its recorded errors
        /// and a null send time.
        /// </summary>
        private int SendStoredFiles(List<AgentFullFileInfo> files, int pendingCount, out DateTime? sendTime)
        {
            sendTime = null;
            if (files.Count == 0) { return 0; }
            AgentGlobal.Log.AddIterationOperLine(sendLogObject, false, string.Format("{0} files are registering ...", files.Count), BackupLogName);
            AgentFullFileInfoRequest request = new AgentFullFileInfoRequest { DeviceId = ServerApi.DeviceId, PendingCount = -1 }; // PendingCount всегда = -1
            foreach (AgentFullFileInfo fileEntry in files) { request.Files.Add(fileEntry); }
            // Any non-zero code is logged under the same timeout message and returned for
            // SetFilesLockTime.
            int errCode = ServerApi.SendFileToServer(request, out sendTime);
            if (errCode == 0)
            {
                AgentGlobal.Log.AddIterationOperLine(sendLogObject, true, string.Format("{0} files were registered. {1} pending files", files.Count, pendingCount), BackupLogName);
                return errCode;
            }
            AgentGlobal.Log.PublishErrorMessage("SendFileToServer timeout", true, "main");
            return errCode; 
        }

        /// <summary>
        /// Unlike SendStoredFiles, the request carries the caller's pending count; an empty list
        /// returns 0 with no server call.
        /// </summary>
        private int SendDeletedFiles(List<AgentFileId> files, int pendingCount, out DateTime? sendTime)
        {
            sendTime = null;
            if (files.Count == 0) { return 0; }
            AgentGlobal.Log.AddIterationOperLine(sendLogObject, false, string.Format("{0} files deletions are registering ...", files.Count), BackupLogName);
            AgentDeleteFilesRequest request = new AgentDeleteFilesRequest { DeviceId = ServerApi.DeviceId, PendingCount = pendingCount };
            foreach (AgentFileId fileEntry in files) { request.AmazonIds.Add(fileEntry.AmazonFileId); }
            int errCode = ServerApi.DeleteFileFromServer(request, out sendTime);
            if (errCode == 0) 
            {
                AgentGlobal.Log.AddIterationOperLine(sendLogObject, true, string.Format("{0} files deletions were registered. {1} pending files", files.Count, pendingCount), BackupLogName);
                return errCode; 
            }
            AgentGlobal.Log.PublishErrorMessage("DeleteFileFromServer timeout", true, "main");
            return errCode;
        }
        #endregion

        /// <summary>
        /// Asks the server about the given files in one request that carries only their AmazonIds.
        /// </summary>
        private List<AgentGetFilesItem> SendGetFilesInfoRequest(List<PersistentQueueFile> queueFiles)
        {
            AgentGetFilesInfoRequest request = new AgentGetFilesInfoRequest();
            request.DeviceId = ServerApi.DeviceId;
            foreach (PersistentQueueFile queueFile in queueFiles) { request.AmazonIds.Add(queueFile.AmazonId); }
            return ServerApi.SendGetFilesInfo(request);
        }

        /// <summary>
        /// Do it every period
        /// </summary>
        protected override void InternalDo()
        {
            // Only discovery is checked here; unlike the other periodic services shown, agent
            // initialization is not checked.
            if (!DiscoveryEnabled) { return; }
            // Upload errors are cleared once per call, before any batch is taken.
            AgentGlobal.PersistentQueue.ClearUploadErrors();
            bool needBreak;
            do
            {
                if (!Active) { return; }
                // Going offline ends the loop; with nothing after it, this has the same effect as
                // returning.
                if (AgentGlobal.OfflineMode) { break; }
                needBreak = true;
                if (DateTime.Now >= ServerApi.FilesLockTime)
                {
                    bool isDelete;
                    // One flag covers the whole batch and chooses between the store path and the
                    // delete path.
                    List<PersistentQueueFile> queueFiles = AgentGlobal.PersistentQueue.GetFilesToUpload(out isDelete);
                    // The count excludes the batch being taken: 500 queued with 100 taken reports
                    // 400.
                    int pendingCount = AgentGlobal.PersistentQueue.PendingCount - queueFiles.Count;
                    AgentGlobal.ProgressSender.SetPendingCount(pendingCount);
                    if (queueFiles.Count > 0)
                    {
                        Dictionary<int, string> errors = new Dictionary<int, string>();
                        DateTime? sendTime;
                        if (!isDelete)
                        {
                            List<AgentFullFileInfo> fileEntries = BuildStoredFiles(queueFiles, errors);
                            int registerError = SendStoredFiles(fileEntries, pendingCount, out sendTime);
                            // Finishing gets the full batch, the per-file errors and the AmazonIds
                            // actually sent; those ids leave out files that were skipped or
                            // tolerated while building.
                            if (registerError == 0)
                                AgentGlobal.PersistentQueue.UploadFinish(queueFiles, errors, sendTime, fileEntries.Select((i) => i.AmazonFileId).ToList());
                            else
                                ServerApi.SetFilesLockTime(registerError);
                        }
                        else
                        {
                            List<AgentFileId> fileEntries = BuildDeletedFiles(queueFiles);
                            int registerError = SendDeletedFiles(fileEntries, pendingCount, out sendTime);
                            if (registerError == 0)
                                AgentGlobal.PersistentQueue.UploadFinish(queueFiles, errors, sendTime, fileEntries.Select((i) => i.AmazonFileId).ToList());
                            else
                                ServerApi.SetFilesLockTime(registerError);
                        }
                        // A pause follows any attempted batch, and another pass is forced whether
                        // the send succeeded or not.
                        System.Threading.Thread.Sleep(500);
                        needBreak = false;
                    }
                }
                // Commit confirmation runs on every pass, even while uploads wait for the lock
                // time; only a successful commit forces another pass.
                List<PersistentQueueFile> commitFiles = AgentGlobal.PersistentQueue.GetUncommittedFiles();
                if (commitFiles.Count > 0)
                {
                    AgentGlobal.Log.AddIterationOperLine(commitLogObject, false, string.Format("{0} files commits are asking ...", commitFiles.Count), BackupLogName);
                    var itemsInfo = SendGetFilesInfoRequest(commitFiles);
                    bool success = AgentGlobal.PersistentQueue.CommitFiles(commitFiles, itemsInfo);
                    AgentGlobal.Log.AddIterationOperLine(commitLogObject, false, string.Format("{0} files commits were asked {1}", commitFiles.Count, success ? "succ" : "fail"), BackupLogName);
                    if (success) { needBreak = false; }
                }
            } 
            while (!needBreak);
        }

        protected override string LogProcessName => "bckp";

        /// <summary>
        /// Set once in the constructor and used with shell for the late-bound NameSpace call in
        /// GetFileAuthors.
        /// </summary>
        Type shellAppType;

        object shell;
    }
}
