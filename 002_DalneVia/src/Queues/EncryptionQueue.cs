using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using AFAgentServiceCommon.Classes;
using DalneVia.Common;
using DalneVia.Helpers;
using Entities;
using Entities.Encryption;

namespace DalneVia.Queues
{
    /// <summary>
    /// Encryption by policy: files matching the rules are encrypted in place. The file work goes
    /// through the delegates that the service kernel assigns. Files come from the database queue
    /// (EncryptionQueue, by DeviceFiles id) and, by name, from the watcher and from decrypt-for-time
    /// files whose time is up; a file is due from its PutTime. Decrypt-for-time files and the count
    /// of today's hand decryptions are kept in EncryptionParams.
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
        public Func<string, bool, byte[]> OnGetContentHash { get; set; }

        private const int BatchSize = 100;
        private const string LogProcessName = "encr";
        private const string DecryptForTimePrefix = "DecryptForTime:";
        private const string HandDecryptDateName = "HandDecryptDate";
        private const string HandDecryptCountName = "HandDecryptCount";

        private readonly object changeLock = new object();
        private readonly HashSet<int> changedIds = new HashSet<int>();
        private readonly HashSet<int> errorIds = new HashSet<int>();
        private readonly HashSet<string> errorNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> busyFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EncryptionQueueFile> newFiles = new Dictionary<string, EncryptionQueueFile>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EncryptionQueueFile> decryptedFiles = new Dictionary<string, EncryptionQueueFile>(StringComparer.OrdinalIgnoreCase);
        private List<AgentRule> rules = new List<AgentRule>();
        private Dictionary<int, AgentClassifier> filters = new Dictionary<int, AgentClassifier>();
        private Dictionary<string, AgentStatisticChannel> channels = new Dictionary<string, AgentStatisticChannel>(StringComparer.OrdinalIgnoreCase);
        private bool prepared;
        private bool encryptionDisabled;
        private int pendingCount;

        public bool IsActive
        {
            get { return prepared && !encryptionDisabled && rules.Any(r => r.IsEncrypted); }
        }

        public int PendingCount
        {
            get { return pendingCount; }
        }

        public void Prepare(int tenantId)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                rules = RulesHelper.LoadRules(connection, transaction, RuleLoadMode.Full, "Deleted=0");
                filters = ContentFilterHelperNew.LoadFilters(connection, transaction, ContentFilterLoadMode.WithOnFly, "Deleted=0").ToDictionary(f => f.Id);
                channels = new Dictionary<string, AgentStatisticChannel>(StringComparer.OrdinalIgnoreCase);
                foreach (AgentStatisticChannel channel in RulesHelper.LoadChannels(connection, transaction, "Deleted=0 and IsSubservice=0"))
                    channels[channel.ProcessName] = channel;
                LoadDecryptedFiles(connection, transaction);
                transaction.Commit();
            }
            encryptionDisabled = ServerApi.Settings.Device.EncryptionDisabled;
            prepared = true;
            AgentGlobal.Log.AddLine(string.Format("ENCRYPTION. Tenant {0}: {1} encryption rules, {2}", tenantId,
                rules.Count(r => r.IsEncrypted), IsActive ? "active" : "not active"), LogProcessName);
        }

        /// <summary>
        /// standalone: without the agent (the decryptor), no rules are read and the file work goes
        /// through an EncryptionExecutor of the queue's own.
        /// </summary>
        public void Prepare(string password, int tenantId, bool standalone)
        {
            AgentGlobal.EncryptionKernel.Prepare(password);
            if (!standalone)
            {
                Prepare(tenantId);
                return;
            }
            EncryptionExecutor executor = new EncryptionExecutor(AgentGlobal.EncryptionKernel);
            OnIsFileEncrypted = (string fileName, ref List<int> fileFilters) => executor.IsFileEncrypted(fileName, ref fileFilters, false);
            OnLoadFooter = fileName => executor.LoadFooter(fileName, tenantId);
            OnIsFileExist = File.Exists;
            OnDecryptFile = fileName => executor.DecryptFileInplace(fileName, tenantId, false);
            OnEncryptFile = (fileName, fileFilters) => executor.EncryptFileInplace(fileName, fileFilters, tenantId, false);
        }

        public void ApplyEncryptionChangeBuilder()
        {
            StartFileChanged();
            try
            {
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    HashSet<int> fileIds = AgentGlobal.EncryptionChangeBuilder.BuildFileList(connection, transaction);
                    foreach (int fileId in fileIds)
                        FileChanged(connection, transaction, fileId);
                    transaction.Commit();
                    if (fileIds.Count > 0)
                        AgentGlobal.Log.AddLine(string.Format("ENCRYPTION. Filters or rules changed: {0} files to check", fileIds.Count), LogProcessName);
                }
            }
            finally
            {
                FinishFileChanged();
            }
        }

        /// <summary>
        /// Until FinishFileChanged the queue neither takes nor settles files, so a file changed
        /// while it is processed stays queued for another pass.
        /// </summary>
        public void StartFileChanged()
        {
            Monitor.Enter(changeLock);
        }

        public void FileChanged(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "insert or replace into EncryptionQueue(FileId, PutTime) values(@FileId, @PutTime)", connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                command.SetParamValue("@PutTime", SystemUtils.TruncDateTime(DateTime.UtcNow));
                command.ExecuteNonQuery();
            }
            lock (changedIds)
            {
                changedIds.Add(fileId);
            }
        }

        public void FinishFileChanged()
        {
            Monitor.Exit(changeLock);
        }

        public void ClearProcessErrors()
        {
            lock (changeLock)
            {
                errorIds.Clear();
                errorNames.Clear();
            }
        }

        public List<EncryptionQueueFile> GetFilesToProcess()
        {
            List<EncryptionQueueFile> result = new List<EncryptionQueueFile>();
            DateTime now = SystemUtils.TruncDateTime(DateTime.UtcNow);
            lock (changeLock)
            {
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    lock (changedIds)
                    {
                        changedIds.Clear();
                    }
                    ExpireDecryptedFiles(connection, transaction, now);
                    ReadQueueFiles(connection, transaction, now, result);

                    List<EncryptionQueueFile> named;
                    lock (newFiles)
                    {
                        named = newFiles.Values.Where(f => f.PutTime <= now && !errorNames.Contains(f.FileName))
                            .Take(Math.Max(0, BatchSize - result.Count)).ToList();
                    }
                    foreach (EncryptionQueueFile file in named)
                        FindDeviceFile(connection, transaction, file);
                    result.AddRange(named);

                    pendingCount = CountQueueFiles(connection, transaction, now);
                    transaction.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// Brings each existing file to the state its rules ask for: encrypted once the delay of a
        /// matching encryption rule has passed (a rule that overrides others decides alone),
        /// decrypted otherwise. A decrypt-for-time file is left as it is; a file that must wait for
        /// its delay gets NextTime. successFilesState receives the resulting state of each file with
        /// a database row; errorFiles the files that failed.
        /// </summary>
        public void ProcessFiles(List<EncryptionQueueFile> files, Dictionary<string, string> errorFiles,
            Dictionary<int, bool> successFilesState, out int successEncrypted, out int successDecrypted)
        {
            successEncrypted = 0;
            successDecrypted = 0;
            Dictionary<int, List<int>> entries = LoadContentEntries(files);
            DateTime now = DateTime.UtcNow;
            foreach (EncryptionQueueFile file in files)
            {
                try
                {
                    if (!OnIsFileExist(file.FileName) || IsDecryptedForTime(file.FileName))
                        continue;

                    List<int> fileFilters = new List<int>(file.Filters);
                    bool encrypted = IsFileEncrypted(file.FileName, ref fileFilters);
                    List<int> fileEntries;
                    if (entries.TryGetValue(file.Id, out fileEntries))
                        fileFilters.AddRange(fileEntries);
                    fileFilters = fileFilters.Distinct().ToList();

                    DateTime? encryptTime = GetEncryptTime(file, fileFilters);
                    bool need = encryptTime.HasValue && encryptTime.Value < now;
                    if (encryptTime.HasValue && !need)
                        file.NextTime = SystemUtils.TruncDateTime(encryptTime.Value);

                    if (need && !encrypted)
                    {
                        ChangeFile(file.FileName, "Encrypt", null, () => OnEncryptFile(file.FileName, fileFilters));
                        encrypted = true;
                        successEncrypted++;
                    }
                    else if (!need && encrypted)
                    {
                        try
                        {
                            ChangeFile(file.FileName, "Decrypt", null, () => OnDecryptFile(file.FileName));
                            encrypted = false;
                            successDecrypted++;
                        }
                        catch (EEncrDyDiffCustomerException)
                        {
                            // Another tenant's file: reported in the encryption log, left encrypted.
                        }
                    }

                    if (file.Id > 0)
                        successFilesState[file.Id] = encrypted;
                }
                catch (Exception ex)
                {
                    errorFiles[file.FileName] = ex.Message;
                }
            }
        }

        /// <summary>
        /// Stores the state of the processed files, sends the files whose state changed to the
        /// server again, and takes the processed files out of the queue; failed files stay until
        /// ClearProcessErrors, files with NextTime become due then.
        /// </summary>
        public void ProcessFilesFinish(List<EncryptionQueueFile> files, Dictionary<string, string> errorFiles,
            Dictionary<int, bool> successFilesState)
        {
            DateTime now = SystemUtils.TruncDateTime(DateTime.UtcNow);
            lock (changeLock)
            {
                SqlCePooledConnection connection = SqlCePool.GetConnection();
                using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    Dictionary<int, bool> changedFiles = new Dictionary<int, bool>();
                    using (ChangeEncryptReadingBatch batch = new ChangeEncryptReadingBatch(connection, transaction))
                    {
                        foreach (int fileId in successFilesState.Keys)
                            batch.Add(fileId);
                        foreach (KeyValuePair<int, bool> state in successFilesState)
                        {
                            if (batch.FindValue(state.Key) != state.Value)
                                changedFiles[state.Key] = state.Value;
                            UpdateIsEncrypted(connection, transaction, state.Key, state.Value);
                        }
                    }

                    foreach (EncryptionQueueFile file in files)
                    {
                        if (errorFiles.ContainsKey(file.FileName))
                        {
                            if (file.IsNewFile)
                                errorNames.Add(file.FileName);
                            else
                                errorIds.Add(file.Id);
                        }
                        else if (file.IsNewFile)
                            SettleNewFile(file);
                        else if (!IsChanged(file.Id))
                            SettleQueueFile(connection, transaction, file);
                    }

                    if (changedFiles.Count > 0)
                        AgentGlobal.PersistentQueue.ChangeFilesEncryption(connection, transaction, changedFiles);
                    pendingCount = CountQueueFiles(connection, transaction, now);
                    transaction.Commit();
                }
            }
        }

        public bool IsFileEncrypted(string fileName)
        {
            List<int> fileFilters = new List<int>();
            return IsFileEncrypted(fileName, ref fileFilters);
        }

        public bool IsFileEncrypted(string fileName, ref List<int> filters)
        {
            return OnIsFileEncrypted != null && OnIsFileEncrypted(fileName, ref filters);
        }

        /// <summary>
        /// True for a file encrypted by this tenant; throws EEncrDyDiffCustomerException for
        /// another tenant's file.
        /// </summary>
        public bool CheckFileEncrypted(string fileName, int sessionId, DriveType driveType, ref List<int> filters, string processName)
        {
            if (!IsFileEncrypted(fileName, ref filters))
                return false;
            OnLoadFooter(fileName);
            return true;
        }

        public bool CheckIsFileEncryptedByFooter(string fileName, int sessionId)
        {
            List<int> fileFilters = new List<int>();
            return CheckFileEncrypted(fileName, sessionId, DriveType.Unknown, ref fileFilters, null);
        }

        public void DecryptFile(string fileName, DriveType driveType, int sessionId)
        {
            ChangeFile(fileName, "Decrypt", null, () => OnDecryptFile(fileName));
        }

        /// <summary>
        /// int.MaxValue when the device has no limit.
        /// </summary>
        public int GetAllowedDecryptCount()
        {
            int? maxCount = ServerApi.Settings.Device.HandDecryptMaxCount;
            if (!maxCount.HasValue)
                return int.MaxValue;

            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                int count = ReadHandDecryptCount(connection, transaction);
                transaction.Commit();
                return Math.Max(0, maxCount.Value - count);
            }
        }

        /// <summary>
        /// Decrypts a file of this tenant for the given seconds, counted against today's limit;
        /// afterwards the queue checks it again (its filters kept from the footer) and encrypts it
        /// as its rules ask.
        /// </summary>
        public void DecryptForTime(string fileName, int seconds, int sessionId)
        {
            if (GetAllowedDecryptCount() <= 0)
                throw new Exception("The decryption limit for today is reached");
            List<int> fileFilters = new List<int>();
            if (!CheckFileEncrypted(fileName, sessionId, DriveType.Unknown, ref fileFilters, null))
                throw new Exception(string.Format("File {0} is not encrypted", fileName));

            EncryptionQueueFile file = new EncryptionQueueFile
            {
                FileName = fileName,
                PutTime = DateTime.UtcNow.AddSeconds(seconds),
                Filters = fileFilters,
                IsNewFile = true
            };
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                WriteParam(connection, transaction, DecryptForTimePrefix + fileName,
                    string.Format("{0};{1}", file.PutTime.Ticks, string.Join(",", fileFilters)));
                transaction.Commit();
            }
            lock (decryptedFiles)
            {
                decryptedFiles[fileName] = file;
            }

            try
            {
                ChangeFile(fileName, "DecryptForTime", "session " + sessionId, () => OnDecryptFile(fileName));
            }
            catch
            {
                lock (decryptedFiles)
                {
                    decryptedFiles.Remove(fileName);
                }
                using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    DeleteParam(connection, transaction, DecryptForTimePrefix + fileName);
                    transaction.Commit();
                }
                throw;
            }

            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                int count = ReadHandDecryptCount(connection, transaction);
                WriteParam(connection, transaction, HandDecryptDateName, DateTime.Today.ToString("yyyy-MM-dd"));
                WriteParam(connection, transaction, HandDecryptCountName, (count + 1).ToString());
                transaction.Commit();
            }
        }

        /// <summary>
        /// A new file from the watcher is checked by name while encryption is active.
        /// </summary>
        public void ExtractFiltersFromNewFile(string fileName, DriveType driveType)
        {
            if (!IsActive)
                return;
            AddNewFile(new EncryptionQueueFile { FileName = fileName, PutTime = DateTime.UtcNow, IsNewFile = true });
        }

        /// <summary>
        /// A process that may read a file in plain (its channel decrypts always, or per policy when
        /// a rule of the file names it) gets the file decrypted; the queue checks it again next.
        /// </summary>
        public void BeforeFileOpen(string fileName, string processName, int sessionId, DriveType driveType)
        {
            if (!IsActive)
                return;
            try
            {
                List<int> fileFilters = new List<int>();
                if (CheckFileEncrypted(fileName, sessionId, driveType, ref fileFilters, processName)
                    && IsDecryptProcess(fileName, processName, fileFilters))
                {
                    ChangeFile(fileName, "Decrypt", processName, () => OnDecryptFile(fileName));
                    AddNewFile(new EncryptionQueueFile { FileName = fileName, PutTime = DateTime.UtcNow, Filters = fileFilters, IsNewFile = true });
                }
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishErrorMessage(string.Format("ENCRYPTION. {0} is not decrypted for {1}: {2}", fileName, processName, ex.Message), true, LogProcessName);
            }
        }

        public bool IsFileBusy(string fileName)
        {
            lock (busyFiles)
            {
                return busyFiles.Contains(fileName);
            }
        }

        private void AddNewFile(EncryptionQueueFile file)
        {
            lock (newFiles)
            {
                newFiles[file.FileName] = file;
            }
        }

        /// <summary>
        /// The time left of a file decrypted for time, zero when none.
        /// </summary>
        public TimeSpan GetDecryptForTimeLeft(string fileName)
        {
            lock (decryptedFiles)
            {
                EncryptionQueueFile file;
                DateTime now = DateTime.UtcNow;
                return decryptedFiles.TryGetValue(fileName, out file) && file.PutTime > now ? file.PutTime - now : TimeSpan.Zero;
            }
        }

        private bool IsDecryptedForTime(string fileName)
        {
            lock (decryptedFiles)
            {
                EncryptionQueueFile file;
                return decryptedFiles.TryGetValue(fileName, out file) && file.PutTime > DateTime.UtcNow;
            }
        }

        private bool IsChanged(int fileId)
        {
            lock (changedIds)
            {
                return changedIds.Contains(fileId);
            }
        }

        private bool IsDecryptProcess(string fileName, string processName, List<int> fileFilters)
        {
            AgentStatisticChannel channel;
            string name = Path.GetFileName(processName ?? "");
            if (!channels.TryGetValue(name, out channel))
                return false;
            if (channel.DecryptPattern == EAppDecryptPattern.Always)
                return true;
            return channel.DecryptPattern == EAppDecryptPattern.PerPolicy
                && GetFileRules(fileName, EFileParseResult.Unknown, fileFilters).Any(r => r.IsEncrypted
                    && r.EncryptionSettings.DecryptProcessObjects.Any(p => !p.IsSubService && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The rules that encrypt or override others and whose filter the file matches: a simple
        /// filter by the file's name and parse result, any other by the file's content filters.
        /// </summary>
        private IEnumerable<AgentRule> GetFileRules(string fileName, EFileParseResult parseResult, List<int> fileFilters)
        {
            foreach (AgentRule rule in rules.Where(r => r.IsEncrypted || r.OverrideOtherEncryptionRules))
            {
                AgentClassifier filter;
                if (!filters.TryGetValue(rule.ClassifierId, out filter))
                {
                    if (fileFilters.Contains(rule.ClassifierId))
                        yield return rule;
                    continue;
                }
                switch (filter.Type)
                {
                    case EMonitorFilterType.ByFileSource:
                    case EMonitorFilterType.Extension:
                    case EMonitorFilterType.Folder:
                    case EMonitorFilterType.FileParseResult:
                        if (CompoundCalculator.IsSimpleFilterAppropriateForFile(filter, fileName, parseResult))
                            yield return rule;
                        break;
                    default:
                        if (fileFilters.Contains(filter.Id))
                            yield return rule;
                        break;
                }
            }
        }

        /// <summary>
        /// When the file must be encrypted (its last change plus the shortest delay of its
        /// encryption rules), null when never.
        /// </summary>
        private DateTime? GetEncryptTime(EncryptionQueueFile file, List<int> fileFilters)
        {
            if (!IsActive)
                return null;
            List<AgentRule> fileRules = GetFileRules(file.FileName, file.ParseResult, fileFilters).ToList();
            if (fileRules.Any(r => r.OverrideOtherEncryptionRules))
                fileRules = fileRules.Where(r => r.OverrideOtherEncryptionRules).ToList();
            List<AgentRule> encryptionRules = fileRules.Where(r => r.IsEncrypted).ToList();
            if (encryptionRules.Count == 0)
                return null;
            return file.LastModified.AddDays(encryptionRules.Min(r => r.EncryptionSettings.DelayDays));
        }

        private void ChangeFile(string fileName, string operation, string processName, Action action)
        {
            try
            {
                AgentGlobal.FileLocker.Lock(fileName, FileAccess.ReadWrite, "Encryption");
                lock (busyFiles)
                {
                    busyFiles.Add(fileName);
                }
                try
                {
                    action();
                }
                finally
                {
                    lock (busyFiles)
                    {
                        busyFiles.Remove(fileName);
                    }
                    AgentGlobal.FileLocker.Unlock(fileName);
                }
                OnNotifyFileChanged?.Invoke(fileName);
                AgentGlobal.Log.AddEncryptionLine(fileName, operation, processName, null);
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.AddEncryptionLine(fileName, operation, processName, ex.Message);
                throw;
            }
        }

        private void ReadQueueFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction, DateTime now,
            List<EncryptionQueueFile> result)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
@"select q.FileId, q.PutTime, f.FileName, f.LastModified, f.ParseResult
  from EncryptionQueue q
  join DeviceFiles f on f.Id=q.FileId
  where q.PutTime<=@Now and not exists (select 1 from ContentSearchQueue c where c.FileId=q.FileId)
  order by q.PutTime
  limit @Limit", connection, transaction))
            {
                command.SetParamValue("@Now", now);
                command.SetParamValue("@Limit", BatchSize + errorIds.Count);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read() && result.Count < BatchSize)
                    {
                        int fileId = (int)reader["FileId"];
                        if (errorIds.Contains(fileId))
                            continue;
                        result.Add(new EncryptionQueueFile
                        {
                            Id = fileId,
                            PutTime = (DateTime)reader["PutTime"],
                            FileName = (string)reader["FileName"],
                            LastModified = (DateTime)reader["LastModified"],
                            ParseResult = (EFileParseResult)(int)reader["ParseResult"]
                        });
                    }
                }
            }
        }

        private int CountQueueFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction, DateTime now)
        {
            int count;
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select count(*) from EncryptionQueue where PutTime<=@Now", connection, transaction))
            {
                command.SetParamValue("@Now", now);
                count = Convert.ToInt32(command.ExecuteScalar());
            }
            lock (newFiles)
            {
                return count + newFiles.Values.Count(f => f.PutTime <= now);
            }
        }

        private void FindDeviceFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction, EncryptionQueueFile file)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select Id, LastModified, ParseResult from DeviceFiles where FileNameHash=@FileNameHash and FileName=@FileName and Deleted=0",
                connection, transaction))
            {
                command.SetParamValue("@FileNameHash", file.FileName.ToLower().GetHashCode());
                command.SetParamValue("@FileName", file.FileName);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        file.Id = (int)(long)reader["Id"];
                        file.LastModified = (DateTime)reader["LastModified"];
                        file.ParseResult = (EFileParseResult)(int)reader["ParseResult"];
                        return;
                    }
                }
            }
            file.Id = 0;
            file.LastModified = File.GetLastWriteTimeUtc(file.FileName);
            file.ParseResult = EFileParseResult.Unknown;
        }

        private Dictionary<int, List<int>> LoadContentEntries(List<EncryptionQueueFile> files)
        {
            Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select FilterId from ContentEntries where FileId=@FileId", connection, transaction))
            {
                foreach (int fileId in files.Where(f => f.Id > 0).Select(f => f.Id).Distinct())
                {
                    List<int> fileEntries = new List<int>();
                    command.SetParamValue("@FileId", fileId);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            fileEntries.Add((int)reader["FilterId"]);
                    }
                    result[fileId] = fileEntries;
                }
                transaction.Commit();
            }
            return result;
        }

        private void UpdateIsEncrypted(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId, bool isEncrypted)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "update DeviceFiles set IsEncrypted=@IsEncrypted where Id=@Id", connection, transaction))
            {
                command.SetParamValue("@IsEncrypted", isEncrypted ? 1 : 0);
                command.SetParamValue("@Id", fileId);
                command.ExecuteNonQuery();
            }
        }

        private void SettleQueueFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction, EncryptionQueueFile file)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(file.NextTime.HasValue
                ? "update EncryptionQueue set PutTime=@PutTime where FileId=@FileId"
                : "delete from EncryptionQueue where FileId=@FileId", connection, transaction))
            {
                command.SetParamValue("@FileId", file.Id);
                if (file.NextTime.HasValue)
                    command.SetParamValue("@PutTime", file.NextTime.Value);
                command.ExecuteNonQuery();
            }
        }

        private void SettleNewFile(EncryptionQueueFile file)
        {
            lock (newFiles)
            {
                EncryptionQueueFile current;
                if (!newFiles.TryGetValue(file.FileName, out current) || !ReferenceEquals(current, file))
                    return;
                if (file.NextTime.HasValue)
                    file.PutTime = file.NextTime.Value;
                else
                    newFiles.Remove(file.FileName);
            }
        }

        private void ExpireDecryptedFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction, DateTime now)
        {
            List<EncryptionQueueFile> expired;
            lock (decryptedFiles)
            {
                expired = decryptedFiles.Values.Where(f => f.PutTime <= now).ToList();
                foreach (EncryptionQueueFile file in expired)
                    decryptedFiles.Remove(file.FileName);
            }
            foreach (EncryptionQueueFile file in expired)
            {
                DeleteParam(connection, transaction, DecryptForTimePrefix + file.FileName);
                AddNewFile(file);
            }
        }

        private void LoadDecryptedFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select Name, Value from EncryptionParams where substr(Name, 1, @Length)=@Prefix", connection, transaction))
            {
                command.SetParamValue("@Length", DecryptForTimePrefix.Length);
                command.SetParamValue("@Prefix", DecryptForTimePrefix);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    lock (decryptedFiles)
                    {
                        while (reader.Read())
                        {
                            string[] value = ((string)reader["Value"]).Split(';');
                            EncryptionQueueFile file = new EncryptionQueueFile
                            {
                                FileName = ((string)reader["Name"]).Substring(DecryptForTimePrefix.Length),
                                PutTime = new DateTime(long.Parse(value[0]), DateTimeKind.Utc),
                                Filters = value[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(),
                                IsNewFile = true
                            };
                            decryptedFiles[file.FileName] = file;
                        }
                    }
                }
            }
        }

        private int ReadHandDecryptCount(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            if (ReadParam(connection, transaction, HandDecryptDateName) != DateTime.Today.ToString("yyyy-MM-dd"))
                return 0;
            return int.Parse(ReadParam(connection, transaction, HandDecryptCountName) ?? "0");
        }

        private string ReadParam(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string name)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select Value from EncryptionParams where Name=@Name", connection, transaction))
            {
                command.SetParamValue("@Name", name);
                return command.ExecuteScalar() as string;
            }
        }

        private void WriteParam(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string name, string value)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "insert or replace into EncryptionParams(Name, Value) values(@Name, @Value)", connection, transaction))
            {
                command.SetParamValue("@Name", name);
                command.SetParamValue("@Value", value);
                command.ExecuteNonQuery();
            }
        }

        private void DeleteParam(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string name)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "delete from EncryptionParams where Name=@Name", connection, transaction))
            {
                command.SetParamValue("@Name", name);
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// A file waiting in the encryption queue: due from PutTime, NextTime when it must be checked
    /// again, the content filters known from its footer, and IsNewFile when it is queued by name
    /// rather than in the database.
    /// </summary>
    public class EncryptionQueueFile : DeviceFile
    {
        public EncryptionQueueFile()
        {
            Filters = new List<int>();
        }

        public DateTime PutTime { get; set; }
        public DateTime? NextTime { get; set; }
        public List<int> Filters { get; set; }
        public EFileParseResult ParseResult { get; set; }
        public bool IsNewFile { get; set; }
    }
}
