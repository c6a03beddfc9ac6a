using System;
using System.Collections.Generic;
using System.IO;
using DalneVia.Helpers;
using Entities.Encryption;

namespace DalneVia.Queues
{
    /// <summary>
    /// Encryption by policy: files matching the rules are encrypted in place. The file work goes
    /// through the delegates that the service kernel assigns.
    /// </summary>
    public class EncryptionQueue
    {
        public delegate bool OnIsFileEncryptedDelegate(string fileName, ref List<int> filters);
        public delegate IEncryptionFooter OnLoadFooterDelegate(string fileName);
        public delegate bool OnIsFileExistDelegate(string fileName);
        public delegate void OnDecryptFileDelegate(string fileName);
        public delegate void OnEncryptFileDelegate(string fileName, List<int> filters);
        public delegate void OnNotifyFileChangedDelegate(string fileName);

        public OnIsFileEncryptedDelegate OnIsFileEncrypted { get; set; }
        public OnLoadFooterDelegate OnLoadFooter { get; set; }
        public OnIsFileExistDelegate OnIsFileExist { get; set; }
        public OnDecryptFileDelegate OnDecryptFile { get; set; }
        public OnEncryptFileDelegate OnEncryptFile { get; set; }
        public OnNotifyFileChangedDelegate OnNotifyFileChanged { get; set; }
        public Func<string, DriveType> OnGetDriveType { get; set; }

        public bool IsActive
        {
            get { throw new NotImplementedException("see issue 9"); }
        }

        public int PendingCount
        {
            get { throw new NotImplementedException("see issue 9"); }
        }

        public void Prepare(int tenantId)
        {
            throw new NotImplementedException("see issue 9");
        }

        public void ApplyEncryptionChangeBuilder()
        {
            throw new NotImplementedException("see issue 9");
        }

        public void StartFileChanged()
        {
            throw new NotImplementedException("see issue 9");
        }

        public void FileChanged(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
        {
            throw new NotImplementedException("see issue 9");
        }

        public void FinishFileChanged()
        {
            throw new NotImplementedException("see issue 9");
        }

        public void ClearProcessErrors()
        {
            throw new NotImplementedException("see issue 9");
        }

        public List<EncryptionQueueFile> GetFilesToProcess()
        {
            throw new NotImplementedException("see issue 9");
        }

        public void ProcessFiles(List<EncryptionQueueFile> files, Dictionary<string, string> errorFiles,
            Dictionary<int, bool> successFilesState, out int successEncrypted, out int successDecrypted)
        {
            throw new NotImplementedException("see issue 9");
        }

        public void ProcessFilesFinish(List<EncryptionQueueFile> files, Dictionary<string, string> errorFiles,
            Dictionary<int, bool> successFilesState)
        {
            throw new NotImplementedException("see issue 9");
        }

        public bool IsFileEncrypted(string fileName)
        {
            throw new NotImplementedException("see issue 9");
        }

        public bool IsFileEncrypted(string fileName, ref List<int> filters)
        {
            throw new NotImplementedException("see issue 9");
        }

        public bool CheckIsFileEncryptedByFooter(string fileName, int sessionId)
        {
            throw new NotImplementedException("see issue 9");
        }

        public int GetAllowedDecryptCount()
        {
            throw new NotImplementedException("see issue 9");
        }

        public void DecryptForTime(string fileName, int seconds, int sessionId)
        {
            throw new NotImplementedException("see issue 9");
        }

        public void ExtractFiltersFromNewFile(string fileName, DriveType driveType)
        {
            throw new NotImplementedException("see issue 9");
        }

        public void BeforeFileOpen(string fileName, string processName, int sessionId, DriveType driveType)
        {
            throw new NotImplementedException("see issue 9");
        }

        public bool IsFileBusy(string fileName)
        {
            throw new NotImplementedException("see issue 9");
        }
    }

    /// <summary>
    /// A file waiting in the encryption queue.
    /// </summary>
    public class EncryptionQueueFile : DeviceFile
    {
    }
}
