/*
 * Keeps a local SQLite record of the device's files (DeviceFiles) and a queue of files waiting to
 * be sent (UploadQueue), and moves files through that queue. Full scans, file-watcher events and a
 * deleted-file search all feed changes in through ApplyFileChanged and ApplyFileDeleted, each of
 * which adds the file to UploadQueue. The upload cycle runs GetFilesToUpload, then UploadFinish,
 * which records the SendTime, then GetUncommittedFiles, then CommitFiles, which removes a queue
 * row once the server confirms the file. Between a fetch and its result, duringUploadIds collects
 * files queued again so their stale results are skipped. pendingActual and PendingCount cache the
 * number of pending rows until a change makes them stale.
 */
using DalneVia.Common;
using DalneVia.EaseFilter;
using DalneVia.Helpers;
using TaldaLin;
using AFAgentServiceCommon.Classes;
using Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace DalneVia.Queues
{
  /// <summary>
  /// Each public entry point takes the pooled connection, opens its own ReadCommitted transaction
  /// and commits it. Private helpers take the connection and transaction as arguments, so several
  /// writes land in one commit. pendingActual and PendingCount are declared in BaseQueue. Setting
  /// pendingActual to false makes the next GetFilesToUpload recount the pending rows.
  /// </summary>
  public class PersistentQueue: BaseQueue
  {
    /// <summary>
    /// Seconds. This is the minimum age of SendTime before a sent row is checked again, and it is
    /// also the step of the back-off in CheckAskingCountDelay.
    /// </summary>
    public const int AskingDelay = 60;
    /// <summary>
    /// Once a row's AskingCount reaches this, CommitFiles stops waiting for confirmation, removes
    /// the queue row and hands the file to FailedCommitUploadQueue.
    /// </summary>
    public const int MaxAskingCount = 10;

    /// <summary>
    /// Leaves the scan and deleted-file buffers null until their Started methods run.
    /// duringUploadIds is created only in Prepare, so Prepare must run before any method that locks
    /// or reads it.
    /// </summary>
    public PersistentQueue()
      : base()
    {
      scanFiles = null;
      deletedFiles = null;
      eventFiles = null;

      this.totalFileCount = 0;
      this.scanCount = 0;
      this.deletedCount = 0;
      this.scanInProcess = false;

      // ProcessFileToUpload reads TenantId and DeviceName from Creds when it creates new ids, so
      // Creds must be set before queued files without an id are fetched.
      this.Creds = null;
    }

    /// <summary>
    /// Reports the row count to ProgressSender as the total, as a side effect of the check. Returns
    /// true when the count is zero or no row comes back.
    /// </summary>
    private bool IsDeviceFilesEmpty(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(@"select count(*) FileCount from DeviceFiles", connection, transaction))
      using (SQLiteDataReader queueReader = cmd.ExecuteReader())
      {
        if (queueReader.Read())
        {
          // SQLite returns count(*) as a 64-bit integer, so the value is unboxed as long before it
          // is narrowed to int.
          int fileCount = (int)(long)queueReader["FileCount"];
          AgentGlobal.ProgressSender.SetTotalCount(fileCount);
          return fileCount == 0;
        }
        else
          return true;
      }
    }

    /// <summary>
    /// Removes every row. Prepare runs this and the refill in one transaction, so a failure
    /// part-way through the refill does not commit the emptied table.
    /// </summary>
    private void DoClearDeviceFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(@"delete from DeviceFiles", connection, transaction))
      {
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Walks from the file's folder up the RootId chain, putting each folder name in front of the
    /// result. For example, file "a.txt" in folder 5 "docs", whose RootId 2 is "C:" with no RootId,
    /// gives "C:" + sep + "docs" + sep + "a.txt". Every id on the chain must be a key in folders,
    /// or the indexer throws KeyNotFoundException.
    /// </summary>
    private string BuildFileName(Dictionary<int, AgentFolderInfo> folders, AgentFileInfo file)
    {
      string result = "";

      int? currentId = file.FolderId;
      while (currentId.HasValue)
      {
        AgentFolderInfo currentFolder = folders[currentId.Value];
        result = currentFolder.Name + Path.DirectorySeparatorChar + result;

        currentId = currentFolder.RootId;
      }

      result += file.Name;
      return result;
    }

    private bool IsTextDocument(string fileName)
    {
      return OtherFunc.IsTextDocument(Path.GetExtension(fileName));
    }

    /// <summary>
    /// Insert and update share these parameters, so both write the same derived columns: the name
    /// hash, the text flag and the extension. An empty amazonId becomes null, so it is stored as
    /// NULL rather than as an empty string.
    /// </summary>
    private void FillDeviceFileParams(SqlCePooledCommand command, string fileName, long size, DateTime lastModified, 
      string amazonId, bool deleted)
    {
      if (amazonId == "")
      {
        amazonId = null;
      }

      command.SetParamValue("@FileName", fileName);
      command.SetParamValue("@Size", size);
      command.SetParamValue("@LastModified", lastModified);
      // The hash is taken from the lowercased name, so names that differ only in case get the same
      // hash. TempRemoveDuplicates matches rows on this column together with FileName.
      command.SetParamValue("@FileNameHash", fileName.ToLower().GetHashCode());
      command.SetParamValue("@IsText", IsTextDocument(fileName) ? 1 : 0);

      command.SetParamValue("@AmazonId", SQLLiteHelper.GetParamNullableValue(amazonId));
      command.SetParamValue("@Deleted", deleted ? 1 : 0);

      string extension = Path.GetExtension(fileName);
      // The length check stops a name without an extension, where GetExtension returns "", from
      // being indexed. ".TXT" becomes "TXT".
      if ((extension.Length > 0) && (extension[0] == '.'))
      {
        extension = extension.Substring(1);
      }
      command.SetParamValue("@Extension", extension);
    }

    private void InsertDeviceFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
      string fileName, long size, DateTime lastModified, string amazonId, bool deleted)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(@"insert into DeviceFiles(FileName,Size,LastModified,FileNameHash,IsText,AmazonId,Deleted,Extension)  
  values(@FileName,@Size,@LastModified,@FileNameHash,@IsText,@AmazonId,@Deleted,@Extension)", connection, transaction))
      {
        FillDeviceFileParams(cmd, fileName, size, lastModified, amazonId, deleted);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Always passes deleted=false, so a file whose row was marked deleted and then appears again
    /// is revived in place with its old Id.
    /// </summary>
    private void UpdateDeviceFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
      int id, string fileName, long size, DateTime lastModified, string amazonId)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"update DeviceFiles set 
  FileName=@FileName, 
  Size=@Size, 
  LastModified=@LastModified, 
  FileNameHash=@FileNameHash, 
  IsText=@IsText, 
  AmazonId=@AmazonId, 
  Deleted=@Deleted, 
  Extension=@Extension
where Id=@Id",
        connection, transaction))
      {
        cmd.SetParamValue("@Id", id);
        FillDeviceFileParams(cmd, fileName, size, lastModified, amazonId, false);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Keeps the row and only flags it, so its Id and AmazonId stay available for the delete
    /// upload. ProcessFileToUpload removes the row only when the file never got an id.
    /// </summary>
    private void MarkDeviceFileDeleted(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int id)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"update DeviceFiles set 
  Deleted=1
where Id=@Id", connection, transaction))
      {
        cmd.SetParamValue("@Id", id);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Throws when no row matched. The exception then leaves UploadFinish or CommitFiles before
    /// their Commit runs.
    /// </summary>
    private void UpdateDeviceFileAmazonId(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
      int id, string amazonId)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"update DeviceFiles set 
  AmazonId=@AmazonId
where Id=@Id",
        connection, transaction))
      {
        cmd.SetParamValue("@Id", id);
        cmd.SetParamValue("@AmazonId", SQLLiteHelper.GetParamNullableValue(amazonId));
        if (cmd.ExecuteNonQuery() == 0)
        {
          throw new Exception("No device file found");
        }
      }
    }

    /// <summary>
    /// Records the id in duringUploadIds first, under the lock, so that UploadFinish and
    /// CommitFiles ignore results for this file from a batch fetched earlier. Returns true when a
    /// row was inserted, or when an already-sent row was reset to pending. Returns false when the
    /// file already waits unsent, because the reset's condition "SendTime is not null" matches
    /// nothing.
    /// </summary>
    private bool AddFileToUploadQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
    {
      bool result = false;
      lock (duringUploadIds)
      {
        duringUploadIds.Add(fileId);
      }
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"insert into UploadQueue(FileId,PutTime) values(@FileId,@PutTime)",
        connection, transaction))
      {
        cmd.SetParamValue("@FileId", fileId);
        cmd.SetParamValue("@PutTime", DateTime.Now);

        try
        {
          cmd.ExecuteNonQuery();
          result = true;
        }
        catch (Exception exc)
        {
          // A failure whose message names UploadQueue.FileId means a row for this file already
          // exists. Every other error is rethrown, and the caller's transaction does not reach
          // Commit.
          if (exc.Message.Contains("UploadQueue.FileId"))
          {
            using (SqlCePooledCommand cmdUpd = new SqlCePooledCommand(@"update UploadQueue set SendTime=null, AskingCount=0 
where FileId=@FileId and SendTime is not null", connection, transaction))
            {
              cmdUpd.SetParamValue("@FileId", fileId);
              if (cmdUpd.ExecuteNonQuery() > 0)
              {
                result = true;
              }
            }
          }
          else
          {
            throw;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Two SQL variants are kept so that AskingCount is overwritten only when the caller passes a
    /// value; null keeps the stored count. Passing a null sendTime writes NULL, which makes the row
    /// eligible for GetFilesToUpload again when ErrorKey is 0.
    /// </summary>
    private void UpdateFileInUploadQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction,
      int fileId, DateTime putTime, bool errorKey, string errorMessage, DateTime? sendTime = null, int? askingCount = null)
    {
      if (errorMessage == "")
      {
        errorMessage = null;
      }

      using (SqlCePooledCommand cmd = new SqlCePooledCommand(askingCount.HasValue ?
@"update UploadQueue set 
  PutTime=@PutTime, 
  ErrorKey=@ErrorKey, 
  ErrorMessage=@ErrorMessage, 
  SendTime=@SendTime, 
  AskingCount=@AskingCount 
where FileId=@FileId" :
@"update UploadQueue set 
  PutTime=@PutTime, 
  ErrorKey=@ErrorKey, 
  ErrorMessage=@ErrorMessage, 
  SendTime=@SendTime
where FileId=@FileId"
        , connection, transaction))
      {
        cmd.SetParamValue("@FileId", fileId);
        cmd.SetParamValue("@PutTime", putTime);
        cmd.SetParamValue("@ErrorKey", errorKey ? 1 : 0);
        cmd.SetParamValue("@ErrorMessage", SQLLiteHelper.GetParamNullableValue(errorMessage));
        cmd.SetParamValue("@SendTime", SQLLiteHelper.GetParamNullableValue(sendTime));
        if (askingCount.HasValue)
        {
          cmd.SetParamValue("@AskingCount", askingCount);
        }
        cmd.ExecuteNonQuery();
      }
    }

    private void DeleteFileFromUploadQueue(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"delete from UploadQueue where FileId=@FileId",
        connection, transaction))
      {
        cmd.SetParamValue("@FileId", fileId);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Inserts each server file under its rebuilt path with the server's size, time, id and deleted
    /// flag, all inside the caller's transaction.
    /// </summary>
    private void FillDeviceFiles(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
      Dictionary<int, AgentFolderInfo> folders, List<AgentFileInfo> files)
    {
      foreach (AgentFileInfo file in files)
      {
        string fileName = BuildFileName(folders, file);
        InsertDeviceFile(connection, transaction, fileName, file.Size, file.LastModified, 
          file.AmazonFileId, file.Deleted);
      }
    }

    /// <summary>
    /// After this, the next Prepare finds the table empty and reloads the file list from the
    /// server.
    /// </summary>
    public void ClearDeviceFiles()
    {
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        DoClearDeviceFiles(connection, transaction);
        transaction.Commit();
      }
    }

    /// <summary>
    /// Deletes every row for which a row with a higher Id has the same hash and name, so only the
    /// highest Id for each name remains. For example, with Ids 3, 7 and 9 for one name, 3 and 7 are
    /// deleted.
    /// </summary>
    private void TempRemoveDuplicates(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
    {
      // A new object serves as the key that pairs the start and finish lines of this iteration in
      // the log.
      object iterationKey = new object();
      AgentGlobal.Log.AddIterationOperLine(iterationKey, false, "!!! Remove deviceFiles...", "bckp");

      using (SqlCePooledCommand cmdClear = new SqlCePooledCommand(
@"delete from devicefiles where Id in (
  select f1.Id from devicefiles f1
  where exists (select f2.Id from DeviceFiles f2 where f2.FileNameHash=f1.FileNameHash and f2.FileName=f1.FileName and f2.Id>f1.Id)
)", connection, transaction))
      {
        int cnt = cmdClear.ExecuteNonQuery();
        AgentGlobal.Log.AddLine("!!! Deleted: " + cnt.ToString(), "main");
      }

      AgentGlobal.Log.AddIterationOperLine(iterationKey, true, "!!! Remove deviceFiles Ok", "bckp");
    }

    /// <summary>
    /// Resets the per-run state and creates duringUploadIds. When DeviceFiles is empty, it seeds
    /// the table from the server's file list, so later scans compare against what the server
    /// already has.
    /// </summary>
    public override void Prepare()
    {
      base.Prepare();

      eventFiles = null;

      scanInProcess = false;
      duringUploadIds = new HashSet<int>();

      SqlCePooledConnection connection = SqlCePool.GetConnection();
      Dictionary<int, AgentFolderInfo> folders;
      List<AgentFileInfo> files;

      bool isEmpty = false;
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        // The count runs in its own short transaction that commits before GetServerFiles, so no
        // transaction is held open during the server request.
        isEmpty = IsDeviceFilesEmpty(connection, transaction);
        transaction.Commit();
      }

      if (isEmpty)
      {
        AgentGlobal.Log.AddIterationOperLine(connection, false, "Load server files...", "bckp");
        
        // Offline there is no source to seed an empty table from, so Prepare fails instead of
        // starting with no baseline.
        if (AgentGlobal.OfflineMode)
        {
          throw new Exception("DeviceFiles is empty. Can't work offline");
        }

        ServerApi.GetServerFiles(connection, out folders, out files);
        AgentGlobal.Log.AddIterationOperLine(connection, false, "Load server files. Saving to DB...", "bckp");
        
        using (SqlCePooledTransaction transaction =
          connection.BeginTransaction(IsolationLevel.ReadCommitted))
        {
          DoClearDeviceFiles(connection, transaction);
          FillDeviceFiles(connection, transaction, folders, files);
          transaction.Commit();
        }

        AgentGlobal.Log.AddIterationOperLine(connection, true, "Load server files Ok", "bckp");
      }
    }

    /// <summary>
    /// Compares only LastModified. A size change with the same timestamp counts as unchanged. Both
    /// values pass through SystemUtils.TruncDateTime before they get here.
    /// </summary>
    private bool IsFileDifferent(DeviceFile deviceFile, DateTime lastModified)
    {
      bool result = false;
      result = deviceFile.LastModified != lastModified;
      return result;
    }

    /// <summary>
    /// The tick count is printed alongside the text time, so two values that look the same to the
    /// second can still be told apart in the log.
    /// </summary>
    private string DateTimeToLog(DateTime value)
    {
      return string.Format("{0} ({1})", value.ToString("MM-dd-yyyy HH:mm:ss"), value.Ticks);
    }

    /// <summary>
    /// Logs a new file, a revived file, or a live file whose time changed. A live file with the
    /// same time logs nothing.
    /// </summary>
    private void LogScanChangedFile(string fileName, DateTime lastModified, DeviceFile deviceFile)
    {
      if (deviceFile != null)
      {
        if (!deviceFile.Deleted)
        {
          if (deviceFile.LastModified != lastModified)
          {
            AgentGlobal.Log.AddLine(string.Format("-- Changed File: {0}. LastModified: {1}, old LastModified: {2}",
              fileName, DateTimeToLog(lastModified), DateTimeToLog(deviceFile.LastModified)), "main");
          }
        }
        else
        {
          AgentGlobal.Log.AddLine(string.Format("-- New File (previously deleted): {0}. LastModified: {1}",
            fileName, DateTimeToLog(lastModified)), "main");
        }
      }
      else
      {
        AgentGlobal.Log.AddLine(string.Format("-- New File: {0}. LastModified: {1}",
          fileName, DateTimeToLog(lastModified)), "main");
      }
    }

    /// <summary>
    /// Handles a scanned or watched file. For a known row, the file is processed when the row is
    /// deleted, when the reason is Resync, or when the time differs: the row is updated, cached
    /// data is dropped, the content-search and encryption queues are told, and the file is queued.
    /// Otherwise a non-scan reason only notifies the encryption queue when that queue is inactive.
    /// An unknown file is inserted, then handled the same way. Returns whether a queue row was
    /// added or reset, and always sets deviceFileId.
    /// </summary>
    private bool ApplyFileChanged(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
      DeviceFile deviceFile, string fileName, long size, DateTime lastModified, 
      EApplyFileReason reason, out int deviceFileId)
    {
      // Truncated before logging and comparing, to match FillDeviceFileFromReader, which truncates
      // the stored value the same way.
      lastModified = SystemUtils.TruncDateTime(lastModified);
      if ((ServerApi.Settings?.ParsedSettings?.LogScanChangedFiles == true) && (reason == EApplyFileReason.Scan))
      {
        LogScanChangedFile(fileName, lastModified, deviceFile);
      }

      if (deviceFile != null)
      {
        deviceFileId = deviceFile.Id;
        // For example, a stored time of 10:00:00 with a new time of 10:00:05 is processed. The
        // same time with reason Resync is processed anyway, and with reason Scan it is skipped.
        bool processFile = deviceFile.Deleted || (reason == EApplyFileReason.Resync) || IsFileDifferent(deviceFile, lastModified);
        if (processFile)
        {
          // Passes the existing AmazonId, so a changed file keeps its server id and is sent as an
          // update.
          UpdateDeviceFile(connection, transaction, deviceFile.Id, fileName, size, lastModified, deviceFile.AmazonId);
          AgentGlobal.FileDataCache.DeleteDatabaseData(fileName);
          AgentGlobal.FileDataCache.DeleteEncryption(fileName);
          AgentGlobal.ContentSearchQueue.FileChanged(connection, transaction, deviceFile.Id, IsTextDocument(fileName));
          AgentGlobal.EncryptionQueue.FileChanged(connection, transaction, deviceFile.Id);
          
          return AddFileToUploadQueue(connection, transaction, deviceFile.Id);
        }
        else if (!AgentGlobal.EncryptionQueue.IsActive && (reason != EApplyFileReason.Scan))
        {
          AgentGlobal.EncryptionQueue.FileChanged(connection, transaction, deviceFile.Id);
        }
      }
      else
      {
        InsertDeviceFile(connection, transaction, fileName, size, lastModified, null, false);
        // Reads the id right after the insert on the same connection and transaction, before any
        // other insert could change the last inserted id.
        deviceFileId = SQLLiteHelper.GetLastInsertedId(connection, transaction);
        AgentGlobal.ContentSearchQueue.FileChanged(connection, transaction, deviceFileId, IsTextDocument(fileName));
        AgentGlobal.EncryptionQueue.FileChanged(connection, transaction, deviceFileId);

        return AddFileToUploadQueue(connection, transaction, deviceFileId);
      }

      return false;
    }

    private void DeleteContentCrashes(SqlCePooledConnection connection, SqlCePooledTransaction transaction, int fileId)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"delete from ContentCrashes where FileId=@FileId", connection, transaction))
      {
        cmd.SetParamValue("@FileId", fileId);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Flags the row deleted, drops its ContentCrashes rows and queues the file. Returns
    /// AddFileToUploadQueue's result.
    /// </summary>
    private bool ApplyFileDeleted(SqlCePooledConnection connection, SqlCePooledTransaction transaction, BaseDeviceFile deviceFile)
    {
      MarkDeviceFileDeleted(connection, transaction, deviceFile.Id);
      DeleteContentCrashes(connection, transaction, deviceFile.Id);

      return AddFileToUploadQueue(connection, transaction, deviceFile.Id);
    }

    /// <summary>
    /// Has no where clause, so every CurrentState row gets the name. Null marks the scan as
    /// complete. ReadCurrentState hands this value to the ScanStarted caller as the point to resume
    /// from.
    /// </summary>
    private void UpdateLastScanFile(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
      string fileName)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"update CurrentState set LastScannedFile=@FileName",
        connection, transaction))
      {
        cmd.SetParamValue("@FileName", SQLLiteHelper.GetParamNullableValue(fileName));
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Flushes the buffered scan results in one transaction. Names in eventFiles are skipped,
    /// because a watcher event during the scan already applied a newer state. The first loop
    /// registers every name with the batch, and the second looks them up, so the batch can read its
    /// rows together. Start/FinishFileChanged bracket the work in try/finally, so Finish runs even
    /// when applying fails.
    /// </summary>
    private void ApplyScanFiles(bool last)
    {
      // Counts every buffered file, including those skipped because of events. ScanFinished
      // reports this as the progress total.
      totalFileCount += scanFiles.Count;
      AgentGlobal.EncryptionQueue.StartFileChanged();
      try
      {
        SqlCePooledConnection connection = SqlCePool.GetConnection();
        using (SqlCePooledTransaction transaction =
          connection.BeginTransaction(IsolationLevel.ReadCommitted))
        {
          using (DeviceFileReadingBatch batch = new DeviceFileReadingBatch(connection, transaction))
          {
            foreach (EaseFilterFileInfo file in scanFiles)
            {
              if (!eventFiles.Contains(file.TempFullName.ToLower()))
              {
                batch.Add(file.TempFullName.ToLower());
              }
            }

            foreach (EaseFilterFileInfo file in scanFiles)
            {
              if (!eventFiles.Contains(file.TempFullName.ToLower()))
              {
                DeviceFile deviceFile = batch.FindValue(file.TempFullName.ToLower());

                int deviceFileId;
                if (ApplyFileChanged(connection, transaction, deviceFile, file.TempFullName, file.Size, file.LastModified,
                  EApplyFileReason.Scan, out deviceFileId))
                {
                  scanCount++;
                }
              }
            }

            // A middle flush stores the batch's last name as the resume point. The last flush
            // stores null and never calls Last(), so an empty final batch does not throw.
            UpdateLastScanFile(connection, transaction, last ? null : scanFiles.Last().TempFullName);

            transaction.Commit();
            // Rows may have been queued, so the cached pending count is marked stale.
            pendingActual = false;
          }
        }
      }
      finally
      {
        AgentGlobal.EncryptionQueue.FinishFileChanged();
      }

      scanFiles.Clear();
    }

    /// <summary>
    /// Returns null and false when CurrentState has no row.
    /// </summary>
    private void ReadCurrentState(out string lastScannedFile, out bool firstScanFinished)
    {
      lastScannedFile = null;
      firstScanFinished = false;
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        using (SqlCePooledCommand cmd = new SqlCePooledCommand(
          @"select LastScannedFile, FirstScanFinished from CurrentState",
          connection, transaction))
        using (SQLiteDataReader reader = cmd.ExecuteReader())
        {
          if (reader.Read())
          {
            lastScannedFile = (string)SQLLiteHelper.GetFieldNullableValue(reader["LastScannedFile"]);
            firstScanFinished = (bool)reader["FirstScanFinished"];
          }
        }

        transaction.Commit();
      }
    }

    /// <summary>
    /// Throws when a scan is running. Creates the scan buffer and eventFiles; a non-null eventFiles
    /// makes EventUpdateFiles record touched names. Resets scanCount and returns the stored resume
    /// point and first-scan flag.
    /// </summary>
    public void ScanStarted(out string lastScannedFile, out bool firstScanFinished)
    {
      if (scanInProcess)
      {
        throw new Exception("Scan is already started");
      }
      scanFiles = new List<EaseFilterFileInfo>();
      using (SqlCePooledTransaction transaction =
        SqlCePool.GetConnection().BeginTransaction(IsolationLevel.ReadCommitted))
      {
        eventFiles = new HashSet<string>();
        transaction.Commit();
      }
      scanCount = 0;
      scanInProcess = true;
      ReadCurrentState(out lastScannedFile, out firstScanFinished);
    }

    /// <summary>
    /// Expects the columns Id, FileName, Size, LastModified, AmazonId and Deleted in the reader, so
    /// it serves every query that selects them. LastModified is truncated and then tagged Utc so it
    /// compares equal with values from DefineFileParams. Deleted is true only for the stored value
    /// 1.
    /// </summary>
    internal static void FillDeviceFileFromReader(DeviceFile deviceFile, SQLiteDataReader reader)
    {
      deviceFile.Id = (int)(long)reader["Id"];
      deviceFile.FileName = (string)reader["FileName"];
      deviceFile.Size = (long)reader["Size"];
      deviceFile.LastModified = SystemUtils.TruncDateTime((DateTime)reader["LastModified"]);
      deviceFile.AmazonId = (string)SQLLiteHelper.GetFieldNullableValue(reader["AmazonId"]);
      deviceFile.Deleted = (int)reader["Deleted"] == 1;
      deviceFile.LastModified = DateTime.SpecifyKind(deviceFile.LastModified, DateTimeKind.Utc);
    }
    
    /// <summary>
    /// Flushes the rest with last=true, which clears the resume point, and ends the scan.
    /// eventFiles is kept until FindDeletedFilesFinished, so the deleted-file search also skips
    /// files changed by events.
    /// </summary>
    public void ScanFinished()
    {
      ApplyScanFiles(true);
      scanFiles = null;
      AgentGlobal.Log.AddLine($"Full scan finished. {scanCount} files was added to upload queue", "bckp");
      scanInProcess = false;
      AgentGlobal.ProgressSender.SetTotalCount(totalFileCount);
    }

    /// <summary>
    /// Requires ScanStarted first, because scanFiles is null before it. Flushes after every 100
    /// files, so at most 100 scan results wait in memory.
    /// </summary>
    public void ScanUpdateFile(EaseFilterFileInfo file)
    {
      scanFiles.Add(file);
      if (scanFiles.Count >= 100)
      {
        ApplyScanFiles(false);
      }
    }

    public void WriteFirstScanFinished()
    {
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        using (SqlCePooledCommand cmd = new SqlCePooledCommand(
          @"update CurrentState set FirstScanFinished=1",
          connection, transaction))
        {
          cmd.ExecuteNonQuery();
        }

        transaction.Commit();
      }
    }

    /// <summary>
    /// Returns false when the file does not exist, or when locking it or reading its info throws.
    /// The error is logged and the file is skipped. Unlock sits in finally, so the lock is released
    /// even when FileInfo fails. A write time earlier than CommonConstants.MinFileDate is replaced
    /// by MinFileDate.
    /// </summary>
    private bool DefineFileParams(string fileName, out long size, out DateTime lastModified)
    {
      size = 0;
      lastModified = new DateTime();
      if (FileUtils.Exists(fileName))
      {
        try
        {
          AgentGlobal.FileLocker.Lock(fileName, FileAccess.Read, "DefineFileParams");
          try
          {
            FileInfo fileInfo = FileUtils.CreateFileInfo(fileName);
            lastModified = (fileInfo.LastWriteTime >= CommonConstants.MinFileDate) ? fileInfo.LastWriteTimeUtc : CommonConstants.MinFileDate;
            size = fileInfo.Length;
            return true;
          }
          finally
          {
            AgentGlobal.FileLocker.Unlock(fileName);
          }
        }
        catch (Exception exc)
        {
          AgentGlobal.Log.PublishErrorMessage(string.Format("Watcher ignored the file {0} because of '{1}' ", fileName, exc.Message), true, "main");
        }
      }
      return false;
    }

    /// <summary>
    /// Applies a batch of watcher events in one transaction. A change event is skipped when the
    /// file cannot be read. A delete event marks only a known, live row; a delete for an unknown or
    /// already deleted file does nothing. resync forces reprocessing. The StartSubAction calls and
    /// CommitSubAction calls pair up, innermost first, so the logger's nesting stays balanced on
    /// success.
    /// </summary>
    public void EventUpdateFiles(List<StandartWatcherEvent> events, bool resync = false)
    {
      Common.AgentGlobal.Logger(EActType.EsetScan)?.Clear();
      Common.AgentGlobal.Logger(EActType.EsetScan)?.StartSubAction("EventUpdateFile");
      int cnt = 0;
      AgentGlobal.EncryptionQueue.StartFileChanged();
      try
      {
        Common.AgentGlobal.Logger(EActType.EsetScan)?.StartSubAction("AroundConnection");

        SqlCePooledConnection connection = SqlCePool.GetConnection();
        using (SqlCePooledTransaction transaction =
          connection.BeginTransaction(IsolationLevel.ReadCommitted))
        {
          // eventFiles exists only from ScanStarted until FindDeletedFilesFinished. Recording the
          // names lets the scan and the deleted-file search skip files that events already
          // handled.
          if (eventFiles != null)
          {
            foreach (StandartWatcherEvent event_ in events)
            {
              eventFiles.Add(event_.FileName.ToLower());
            }
          }

          Common.AgentGlobal.Logger(EActType.EsetScan)?.StartSubAction("InsideTransaction");
          using (DeviceFileReadingBatch batch = new DeviceFileReadingBatch(connection, transaction))
          {
            foreach (StandartWatcherEvent event_ in events)
            {
              batch.Add(event_.FileName.ToLower());
            }

            foreach (StandartWatcherEvent event_ in events)
            {
              Common.AgentGlobal.Logger(EActType.EsetScan)?.StartSubAction("ReadingBatch");
              DeviceFile deviceFile = batch.FindValue(event_.FileName.ToLower());
              Common.AgentGlobal.Logger(EActType.EsetScan)?.CommitSubAction();
              if (!event_.DeleteKey)
              {
                long size;
                DateTime lastModified;
                if (DefineFileParams(event_.FileName, out size, out lastModified))
                {
                  EApplyFileReason reason = resync ? EApplyFileReason.Resync : EApplyFileReason.Event;

                  int deviceFileId;
                  if (ApplyFileChanged(connection, transaction, deviceFile, event_.FileName, size, lastModified,
                    reason, out deviceFileId))
                  {
                    cnt++;
                  }
                }
              }
              else
              {
                if (deviceFile != null)
                {
                  if (!deviceFile.Deleted)
                  {
                    if (ApplyFileDeleted(connection, transaction, deviceFile))
                    {
                      cnt++;
                    }
                  }
                }
              }
            }
          }

          Common.AgentGlobal.Logger(EActType.EsetScan)?.StartSubAction("Commit");
          transaction.Commit();
          Common.AgentGlobal.Logger(EActType.EsetScan)?.CommitSubAction();

          pendingActual = false;
          Common.AgentGlobal.Logger(EActType.EsetScan)?.CommitSubAction();
        }
        Common.AgentGlobal.Logger(EActType.EsetScan)?.CommitSubAction();
      }
      finally
      {
        AgentGlobal.EncryptionQueue.FinishFileChanged();
      }

      Common.AgentGlobal.Logger(EActType.EsetScan)?.CommitSubAction();
      Common.AgentGlobal.Logger(EActType.EsetScan)?.WriteToLog(Common.AgentGlobal.Log);

      if (cnt > 0)
      {
        // Logs the size of the whole batch once at least one event queued a file.
        AgentGlobal.Log.AddLine($"{events.Count} events were added to upload queue", "bckp");
      }
    }

    /// <summary>
    /// Reopens errored rows put more than an hour ago. A row is reset when its message is empty,
    /// when it starts with "locked:", or when it was put more than a day ago. For example, a
    /// "timeout" error from two hours ago stays errored until it is a day old. A reset sets
    /// ErrorKey 0, PutTime now, SendTime null and AskingCount 0.
    /// </summary>
    public void ClearUploadErrors()
    {
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        using (SqlCePooledCommand cmd = new SqlCePooledCommand(
          @"select FileId,PutTime,ErrorMessage from UploadQueue where ErrorKey=1 and PutTime<@PutTime", 
          connection, transaction))
        {
          cmd.SetParamValue("@PutTime", DateTime.UtcNow.AddHours(-1));

          List<int> clearFileIds = new List<int>();
          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            while (reader.Read())
            {
              int fileId = (int)reader["FileId"];
              DateTime putTime = (DateTime)reader["PutTime"];
              string errorMessage = (string)SQLLiteHelper.GetFieldNullableValue(reader["ErrorMessage"]);
              putTime = DateTime.SpecifyKind(putTime, DateTimeKind.Utc);

              bool needClear = false;
              if (string.IsNullOrEmpty(errorMessage))
              {
                needClear = true;
              }
              else if (errorMessage.StartsWith("locked:"))
              {
                needClear = true;
              }
              else if (putTime < DateTime.UtcNow.AddDays(-1))
              {
                needClear = true;
              }
              if (needClear)
              {
                clearFileIds.Add(fileId);
              }
            }
          }

          // The cached count is marked stale only when some rows were actually reset.
          bool clearAny = (clearFileIds.Count > 0);
          foreach (int fileId in clearFileIds)
          {
            UpdateFileInUploadQueue(connection, transaction, fileId, DateTime.UtcNow, false, null, null, 0);
          }

          transaction.Commit();
          if (clearAny)
          {
            pendingActual = false;
          }
        }
      }
    }

    /// <summary>
    /// Chooses by which of the two ids is present. With neither: a deleted file never reached the
    /// server, so its row is removed; otherwise a new id is created, stored on the queue row and
    /// marked IsNew. With only the queue id: it was created by an earlier fetch and not yet
    /// confirmed, so it is reused. With only the device id: the file is already known to the
    /// server. With both, the file is only logged. The SQL is collected and runs after the reader
    /// in DoGetFilesToUpload is disposed.
    /// </summary>
    private void ProcessFileToUpload(SqlCePooledTransaction transaction, PersistentQueueFile queueFile, 
      string queueAmazonId, List<PersistentQueueFile> updateList, List<PersistentQueueFile> deleteList,
      List<string> commands)
    {
      if (string.IsNullOrEmpty(queueFile.AmazonId) && string.IsNullOrEmpty(queueAmazonId))
      {
        if (queueFile.Deleted)
        {
          commands.Add(string.Format("delete from DeviceFiles where Id={0}", queueFile.Id));
        }
        else
        {
          queueFile.AmazonId = OtherFunc.CreateAmazonId(Creds.TenantId, Creds.DeviceName);
          queueFile.IsNew = true;
          // Single quotes are doubled because the value is written straight into the SQL literal.
          commands.Add(string.Format("update UploadQueue set AmazonId='{1}' where FileId={0}", queueFile.Id, 
            (queueFile.AmazonId ?? "").Replace("'", "''")));
          updateList.Add(queueFile);
        }
      }
      else if (string.IsNullOrEmpty(queueFile.AmazonId) && !string.IsNullOrEmpty(queueAmazonId))
      {
        queueFile.AmazonId = queueAmazonId;
        queueFile.IsNew = true;

        if (queueFile.Deleted)
        {
          deleteList.Add(queueFile);
        }
        else
        {
          updateList.Add(queueFile);
        }
      }
      else if (!string.IsNullOrEmpty(queueFile.AmazonId) && string.IsNullOrEmpty(queueAmazonId))
      {
        if (queueFile.Deleted)
        {
          deleteList.Add(queueFile);
        }
        else
        {
          updateList.Add(queueFile);
        }
      }
      else
      {
        AgentGlobal.Log.AddLine($"ProcessFileToUpload. Both AmazonId are not null for file {queueFile.Id}/{queueFile.FileName}", "main");
      }
    }

    /// <summary>
    /// Reads pending rows (ErrorKey 0, SendTime null) and stops once either list reaches
    /// StoreFileRequestSize. Returns the longer list, with deleted true only when deletes outnumber
    /// adds; a tie returns the adds. For example, with a size of 50, 50 adds and 10 deletes return
    /// the adds. The deletes stay pending, and ids created for unsent files are reused next time
    /// from the queue row.
    /// </summary>
    private List<PersistentQueueFile> DoGetFilesToUpload(SqlCePooledConnection connection, SqlCePooledTransaction transaction, out bool deleted)
    {
      List<PersistentQueueFile> resultAdd = new List<PersistentQueueFile>();
      List<PersistentQueueFile> resultDelete = new List<PersistentQueueFile>();
      List<string> commands = new List<string>();

      int requestSize = ServerApi.Settings.Device.StoreFileRequestSize;
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"select f.Id, f.FileName, f.Size, f.LastModified, f.AmazonId, f.Deleted, q.AmazonId QueueAmazonId 
  from UploadQueue q 
  left join DeviceFiles f on f.Id=q.FileId 
  where q.ErrorKey=0 and q.SendTime is null", connection, transaction))
      using (SQLiteDataReader reader = cmd.ExecuteReader())
      {
        while (reader.Read())
        {
          PersistentQueueFile deviceFile = new PersistentQueueFile();
          FillDeviceFileFromReader(deviceFile, reader);

          string queueAmazonId = (string)SQLLiteHelper.GetFieldNullableValue(reader["QueueAmazonId"]);

          ProcessFileToUpload(transaction, deviceFile, queueAmazonId, resultAdd, resultDelete, commands);
          if (resultAdd.Count >= requestSize)
          {
            break;
          }
          if (resultDelete.Count >= requestSize)
          {
            break;
          }
        }
      }

      foreach (string s in commands)
      {
        using (SqlCePooledCommand cmd = new SqlCePooledCommand(s, 
          connection, transaction))
        {
          cmd.ExecuteNonQuery();
        }
      }

      deleted = resultAdd.Count < resultDelete.Count;
      return deleted ? resultDelete : resultAdd;
    }

    /// <summary>
    /// Counts the same rows that DoGetFilesToUpload selects, so PendingCount matches what can still
    /// be fetched.
    /// </summary>
    private int GetUploadQueueSize(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
    {
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"select count(*) RecCount from UploadQueue where ErrorKey=0 and SendTime is null",
        connection, transaction))
      using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
      {
        if (reader.Read())
        {
          return (int)(long)reader["RecCount"];
        }
        else
        {
          return 0;
        }
      }
    }

    /// <summary>
    /// Returns an empty list when the cached count is current and zero. Clearing duringUploadIds
    /// starts a new window, so any id added after this fetch marks a file whose result in this
    /// batch is stale. The count is refreshed in the same transaction when it is stale.
    /// </summary>
    public List<PersistentQueueFile> GetFilesToUpload(out bool deleted)
    {
      deleted = false;
      if (pendingActual && (PendingCount == 0))
      {
        return new List<PersistentQueueFile>();
      }
      lock (duringUploadIds)
      {
        duringUploadIds.Clear();
      }
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        List<PersistentQueueFile> result = DoGetFilesToUpload(connection, transaction, 
          out deleted);

        if (!pendingActual)
        {
          PendingCount = GetUploadQueueSize(connection, transaction);
          pendingActual = true;
        }

        transaction.Commit();

        return result;
      }
    }

    /// <summary>
    /// Skips files queued again since the fetch. For a file the server reports as sent without an
    /// error: when sendTime is given, the row is marked sent and waits for CommitFiles. With no
    /// sendTime, the new id is saved and the queue row removed. An error sets ErrorKey, stores the
    /// message and resets SendTime and AskingCount. A file missing from sentFiles has its queue row
    /// removed.
    /// </summary>
    public void UploadFinish(List<PersistentQueueFile> queueFiles, Dictionary<int, string> errors, DateTime? sendTime, List<string> sentFiles)
    {
      // A sent file needs a SendTime for CommitFiles to compare against, so a missing value with
      // sent files is refused before any write.
      if (!sendTime.HasValue && (sentFiles.Count > 0))
      {
        throw new Exception("UploadQueue. Null SentTime from V2Backend");
      }
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        int cnt = 0;
        foreach (PersistentQueueFile queueFile in queueFiles)
        {
          if (!duringUploadIds.Contains(queueFile.Id))
          {
            if (sentFiles.Contains(queueFile.AmazonId))
            {
              if (!errors.ContainsKey(queueFile.Id))
              {
                if (queueFile.IsNew && !sendTime.HasValue)
                {
                  UpdateDeviceFileAmazonId(connection, transaction, queueFile.Id, queueFile.AmazonId);
                }
                if (!sendTime.HasValue)
                {
                  DeleteFileFromUploadQueue(connection, transaction, queueFile.Id);
                }
                else
                {
                  UpdateFileInUploadQueue(connection, transaction, queueFile.Id, DateTime.UtcNow, false, null, sendTime, null);
                }
              }
              else
              {
                UpdateFileInUploadQueue(connection, transaction, queueFile.Id, DateTime.UtcNow, true, errors[queueFile.Id], null, 0);
              }
            }
            else
            {
              DeleteFileFromUploadQueue(connection, transaction, queueFile.Id);
            }
            cnt++;
          }
        }

        transaction.Commit();
        // Above 10000 pending rows, the count is lowered by the number of handled files instead of
        // being recounted. Smaller queues are simply recounted on the next fetch.
        if (PendingCount > 10000)
        {
          PendingCount -= cnt;
        }
        else
        {
          pendingActual = false;
        }
      }
    }

    /// <summary>
    /// The delay grows with each attempt. AskingCount 0 requires SendTime to be older than 60 s,
    /// and AskingCount 3 requires older than 240 s. A row without a SendTime never passes.
    /// </summary>
    private bool CheckAskingCountDelay(PersistentQueueFile queueFile)
    {
      DateTime? sendTime = queueFile.SendTime;
      DateTime checkTime = DateTime.UtcNow.AddSeconds(-AskingDelay * (queueFile.AskingCount + 1));
      return (sendTime.HasValue && (sendTime.Value < checkTime));
    }

    /// <summary>
    /// Takes the oldest sent rows older than AskingDelay, limited to StoreFileRequestSize, and then
    /// applies the per-row back-off. So fewer rows than the limit can come back even when more
    /// eligible rows lie past it. A missing device id is taken from the queue row and marked IsNew.
    /// </summary>
    private List<PersistentQueueFile> DoGetUncommittedFiles(SqlCePooledConnection connection, 
      SqlCePooledTransaction transaction)
    {
      List<PersistentQueueFile> result = new List<PersistentQueueFile>();

      int requestSize = ServerApi.Settings.Device.StoreFileRequestSize;
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(
        @"select f.Id, f.FileName, f.Size, f.LastModified, f.AmazonId, f.Deleted, q.AmazonId QueueAmazonId, q.SendTime, q.AskingCount 
  from UploadQueue q 
  left join DeviceFiles f on f.Id=q.FileId 
  where q.SendTime is not null and q.SendTime<@SendTime
  order by q.SendTime
  limit " + requestSize.ToString(), connection, transaction))
      {
        cmd.SetParamValue("@SendTime", DateTime.UtcNow.AddSeconds(-AskingDelay));
        using (SQLiteDataReader reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            PersistentQueueFile queueFile = new PersistentQueueFile();
            FillDeviceFileFromReader(queueFile, reader);
            if (string.IsNullOrEmpty(queueFile.AmazonId))
            {
              queueFile.AmazonId = (string)SQLLiteHelper.GetFieldNullableValue(reader["QueueAmazonId"]);
              queueFile.IsNew = true;
              if (string.IsNullOrEmpty(queueFile.AmazonId))
              {
                AgentGlobal.Log.PublishErrorMessage($"DoGetUncommittedFiles. AmazonId is null for file {queueFile.Id}/{queueFile.FileName}", true, "main");
              }
            }
            queueFile.SendTime = (DateTime?)SQLLiteHelper.GetFieldNullableValue(reader["SendTime"]);
            queueFile.AskingCount = (int)reader["AskingCount"];
            if (CheckAskingCountDelay(queueFile))
            {
              result.Add(queueFile);
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Clears duringUploadIds so that files queued again after this fetch are skipped by
    /// CommitFiles.
    /// </summary>
    public List<PersistentQueueFile> GetUncommittedFiles()
    {
      lock (duringUploadIds)
      {
        duringUploadIds.Clear();
      }
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        List<PersistentQueueFile> result = DoGetUncommittedFiles(connection, transaction);
        transaction.Commit();
        return result;
      }
    }

    /// <summary>
    /// Matches each file to the server item with the same AmazonId. A file counts as confirmed when
    /// the item exists, its deleted flag agrees, and either the file is deleted or the item's
    /// UploadedTime matches SendTime by CompareSendTime. A confirmed file, or one out of attempts,
    /// gets its id saved and its queue row removed. Returns true when any row was finished.
    /// </summary>
    public bool CommitFiles(List<PersistentQueueFile> queueFiles, List<AgentGetFilesItem> items)
    {
      bool result = false;

      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        foreach (PersistentQueueFile queueFile in queueFiles)
        {
          if (!duringUploadIds.Contains(queueFile.Id))
          {
            AgentGetFilesItem getItem = items.Where(i => i.AmazonId == queueFile.AmazonId).FirstOrDefault();
            bool processed =
              (getItem != null)
              && (queueFile.Deleted == getItem.IsDeleted)
              && (queueFile.Deleted || (getItem.UploadedTime.HasValue && OtherFunc.CompareSendTime(getItem.UploadedTime.Value, queueFile.SendTime.Value)));
            if (processed || (queueFile.AskingCount >= MaxAskingCount))
            {
              if (queueFile.IsNew)
              {
                UpdateDeviceFileAmazonId(connection, transaction, queueFile.Id, queueFile.AmazonId);
              }

              DeleteFileFromUploadQueue(connection, transaction, queueFile.Id);
              if (!processed)
              {
                AgentSendFailedCommitOperation type = queueFile.Deleted ? AgentSendFailedCommitOperation.DeleteFiles : AgentSendFailedCommitOperation.StoreFiles;
                AgentGlobal.FailedCommitUploadQueue.AddFileToQueue(connection, transaction, 
                  type, queueFile.FileName, queueFile.AmazonId, queueFile.SendTime);
              }
              result = true;
            }
            else
            {
              // Clears SendTime, so the file becomes pending again and is re-sent. AskingCount
              // survives the re-send because UploadFinish passes no count. The attempts therefore
              // build up until MaxAskingCount is reached.
              UpdateFileInUploadQueue(connection, transaction, queueFile.Id, DateTime.UtcNow, false, null, null, queueFile.AskingCount + 1);
              pendingActual = false;
            }
          }
        }
        transaction.Commit();
      }

      return result;
    }

    /// <summary>
    /// Queues each key inside the caller's transaction and does not commit; the caller owns the
    /// transaction. Only the dictionary keys are used.
    /// </summary>
    public void ChangeFilesEncryption(SqlCePooledConnection exConnection,
      SqlCePooledTransaction exTransaction, Dictionary<int, bool> changedFiles)
    {
      foreach (KeyValuePair<int, bool> changedFile in changedFiles)
      {
        AddFileToUploadQueue(exConnection, exTransaction, changedFile.Key);
      }
      pendingActual = false;
    }

    /// <summary>
    /// Set by ScanStarted and cleared by ScanFinished. A second ScanStarted throws while this is
    /// set.
    /// </summary>
    private bool scanInProcess;
    /// <summary>
    /// Buffer of scan results, flushed after every 100 files and at ScanFinished.
    /// </summary>
    private List<EaseFilterFileInfo> scanFiles;
    /// <summary>
    /// Buffer for the deleted-file search, flushed after every 100 files and at
    /// FindDeletedFilesFinished.
    /// </summary>
    private List<BaseDeviceFile> deletedFiles;
    /// <summary>
    /// Lowercased names touched by watcher events during a scan and the deleted-file search that
    /// follows. Both skip these names.
    /// </summary>
    private HashSet<string> eventFiles;
    /// <summary>
    /// Sum of all scanned files across flushes, reported as the progress total.
    /// </summary>
    private int totalFileCount;
    private int scanCount;
    private int deletedCount;
    /// <summary>
    /// Ids queued since the last fetch of upload or commit work. Add and Clear take a lock on the
    /// set itself.
    /// </summary>
    private HashSet<int> duringUploadIds;

    /// <summary>
    /// ApplyDeletedFiles reads eventFiles, which only ScanStarted creates, so this search must run
    /// after ScanStarted and end with FindDeletedFilesFinished.
    /// </summary>
    public void FindDeletedFilesStarted()
    {
      deletedCount = 0;
      deletedFiles = new List<BaseDeviceFile>();
    }

    /// <summary>
    /// Pages through live rows by Id, returning those greater than lastFileId in Id order, up to
    /// FindDeletedFilesBatchSize. Starting from 0, the caller passes the last Id of each page to
    /// get the next one. An empty list means there are no more rows.
    /// </summary>
    private void DoFillFilesFotFindDeleted(SqlCePooledConnection connection, 
      SqlCePooledTransaction transaction, List<BaseDeviceFile> deviceFiles, int lastFileId)
    {
      deviceFiles.Clear();

      string sql = 
@"select Id, FileName 
  from DeviceFiles 
  where Id>@Id and Deleted=0 
  order by Id 
  limit ";
      int count = ServerApi.Settings.ParsedSettings.FindDeletedFilesBatchSize;
      using (SqlCePooledCommand cmd = new SqlCePooledCommand(sql + count.ToString(), 
        connection, transaction))
      {
        cmd.SetParamValue("@Id", lastFileId);
        using (SQLiteDataReader reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            BaseDeviceFile deviceFile = new BaseDeviceFile();
            deviceFile.Id = (int)(long)reader["Id"];
            deviceFile.FileName = (string)reader["FileName"];
            deviceFiles.Add(deviceFile);
          }
        }
      }
    }

    /// <summary>
    /// Refills the caller's list in its own transaction. The list is cleared first even when no
    /// rows follow.
    /// </summary>
    public void FillFilesForFindDeleted(List<BaseDeviceFile> deviceFiles, int lastFileId)
    {
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        DoFillFilesFotFindDeleted(connection, transaction, deviceFiles, lastFileId);
        transaction.Commit();
      }
    }

    /// <summary>
    /// Marks each buffered file deleted unless an event touched its name during this cycle. Counts
    /// only those that queued a row.
    /// </summary>
    private void ApplyDeletedFiles()
    {
      SqlCePooledConnection connection = SqlCePool.GetConnection();
      using (SqlCePooledTransaction transaction =
        connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        foreach (BaseDeviceFile deviceFile in deletedFiles)
        {
          if (!eventFiles.Contains(deviceFile.FileName.ToLower()))
          {
            if (ApplyFileDeleted(connection, transaction, deviceFile))
            {
              deletedCount++;
            }
          }
        }

        transaction.Commit();
        pendingActual = false;
      }
      deletedFiles.Clear();
    }

    /// <summary>
    /// Buffers each file reported missing and flushes after every 100.
    /// </summary>
    public void DeletedFileFound(BaseDeviceFile deviceFile)
    {
      deletedFiles.Add(deviceFile);
      if (deletedFiles.Count >= 100)
      {
        ApplyDeletedFiles();
      }
    }

    /// <summary>
    /// Flushes the remaining files and ends the cycle. Nulling eventFiles also stops
    /// EventUpdateFiles from recording names until the next ScanStarted.
    /// </summary>
    public void FindDeletedFilesFinished()
    {
      if (deletedFiles.Count > 0)
      {
        ApplyDeletedFiles();
      }
      deletedFiles = null;
      using (SqlCePooledTransaction transaction =
        SqlCePool.GetConnection().BeginTransaction(IsolationLevel.ReadCommitted))
      {
        eventFiles = null;
        transaction.Commit();
      }

      AgentGlobal.Log.AddLine($"Searching of delete files finished. {deletedCount} files was added to upload queue", "bckp");
    }

    /// <summary>
    /// Provides TenantId and DeviceName for new ids in ProcessFileToUpload.
    /// </summary>
    public RemoteCredentials Creds { get; set; }
  }
}
