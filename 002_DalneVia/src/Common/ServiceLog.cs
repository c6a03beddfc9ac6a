/*
 * Writes timestamped lines into one log file per day in a root directory, plus a separate daily
 * comma-separated file for encryption events. Each file is opened on first use and replaced when
 * the day changes. Main log writes go through SetLastLineInFile under a lock on the instance, so
 * repeated progress lines for one object overwrite the previous line in place. Encryption lines
 * take their own lock and are appended whole. Opening either file also deletes files with the same
 * prefix and extension dated more than maxFileCount days before the current date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace DalneVia.Common
{
	public class ServiceLog : IDisposable, IAgentLog
	{
		#region IDisposable

		public void Dispose()
		{
			// Takes the same lock as the writers, so a line in progress is finished before the
			// stream is closed.
			lock (this)
			{
				if (file != null)
				{
					DisposeFile();
				}
			}
		}

		#endregion

		#region class private fields & propeties

		private FileStream file = null;
		private FileStream encryptionFile = null;
		string rootDirecory;
		string filePrefix;
		string fileExt;
		int maxFileCount;
		DateTime curDate;
		DateTime curEncryptionDate;
		object lastLogObject = null;
		long lastLogTick = 0;

		/// <summary>
		/// Byte length of the last line written, which is left without its line end so it can still
		/// be rewritten; -1 means nothing has been written since the file opened, so no line break
		/// is owed.
		/// </summary>
		int notCommitLinelength;
		#endregion

		#region Constructors & Deconstructors

		public ServiceLog(string rootDirecory, string filePrefix, string fileExt, int maxFileCount)
		{
			this.rootDirecory = rootDirecory;
			this.filePrefix = filePrefix;
			this.fileExt = fileExt;
			this.maxFileCount = maxFileCount;
			encryptionLock = new Object();
			CheckDirectoryExits();
		}

		#endregion

		#region class private methods

		private void CheckDirectoryExits()
		{
			if (!Directory.Exists(rootDirecory))
				Directory.CreateDirectory(rootDirecory);
		}

		private void SetLastLineInFile(object obj, string text, bool last, string process)
		{
			text = GetLinePrefix(process) + text;
			lock (this)
			{
				CheckFile();
				// A null object or a new one starts a new line, and the same object as the
				// previous call overwrites that line. AddLine and the error methods pass null, so
				// they always add a line and end any in-place run.
				if (lastLogObject == null || obj != lastLogObject)
				{
					AddLineToFile(text);
					lastLogObject = obj;
					lastLogTick = DateTime.Now.Ticks;
				}
				else
				{
					ChangeLastlineInFile(text);
				}
				file.Flush();
			}
		}

		private string GetLinePrefix(string process)
		{
			return DateTime.Now.ToString("HH:mm:ss") + "|" + process + "|";
		}

		private void AddLineToFile(string text)
		{
			// The break for the previous line is written only now, just before the next line
			// begins, which is what keeps the last line rewritable.
			if (notCommitLinelength >= 0)
			{ // write end of line
				WriteLineEnd(file);
			}
			byte[] bs = Encoding.UTF8.GetBytes(text);
			file.Write(bs, 0, bs.Length);
			notCommitLinelength = bs.Length;
		}

		private void WriteLineEnd(FileStream destFile)
		{
			byte[] le = { 0x0d, 0x0a };
			destFile.Write(le, 0, le.Length);
		}

		private void ChangeLastlineInFile(string text)
		{
			// Steps back over the last line and writes over it. If the old line took 30 bytes and
			// the new text takes 25, five spaces (one byte each in UTF-8) blank the leftover
			// bytes; if the new text takes 35, the stored length grows to 35.
			if (notCommitLinelength > 0)
			{
				file.Seek(-notCommitLinelength, SeekOrigin.Current);
			}
			int newLength = Encoding.UTF8.GetByteCount(text);
			if (newLength < notCommitLinelength)
			{
				text += new string(' ', notCommitLinelength - newLength);
			}
			byte[] bs = Encoding.UTF8.GetBytes(text);
			file.Write(bs, 0, bs.Length);
			if (newLength > notCommitLinelength)
			{
				notCommitLinelength = newLength;
			}
		}

		private void CheckFile()
		{
			if (file != null)
			{
				// On a new day the old file is closed and the new one is created empty. On first
				// use, today's file is opened and appended to, so a restart keeps earlier lines.
				DateTime newDate = DateTime.Today;
				if (curDate != newDate)
				{
					DisposeFile();
					InitNewFile(newDate, true);
				}
			}
			else
			{
				InitNewFile(DateTime.Today, false);
			}
		}

		private void DisposeFile()
		{
			if (notCommitLinelength >= 0)
			{ // write end of line
				WriteLineEnd(file);
			}
			file.Dispose();
		}

		private void InitNewFile(DateTime newDate, bool clear)
		{
			notCommitLinelength = -1;
			curDate = newDate;
			DeleteOldFiles();
			file = CreateFile(clear);
			if (!clear)
				file.Seek(0L, SeekOrigin.End);
		}

		private FileStream CreateFile(bool clear)
		{
			// The name is appended directly to rootDirecory, so that path must end in a separator
			// for the file to land inside it.
			return new FileStream(rootDirecory + GetFileName(), clear ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
		}

		private string GetFileName()
		{
			return filePrefix + curDate.Year.ToString() + curDate.Month.ToString().PadLeft(2, '0') + curDate.Day.ToString().PadLeft(2, '0') + "." + fileExt;
		}

		#endregion

		#region IAgentLog Members

		void IAgentLog.AddLine(string text, string process)
		{
			SetLastLineInFile(null, text, false, process);
		}

		void IAgentLog.AddIterationOperLine(object obj, bool lastIteration, string text, string process)
		{
			SetLastLineInFile(obj, text, lastIteration, process);
		}

		void IAgentLog.PublishError(Exception ex, bool isWarning, string process)
		{
			string stackDetails = "";
			if (ex != null)
			{
				try
				{
					// If building the text throws, the stack trace is dropped, and if that also
					// throws a fixed text is used, so formatting the exception never stops the
					// report.
					stackDetails = ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace;
				}
				catch
				{
					try
					{
						stackDetails = ex.GetType().Name + ": " + ex.Message;
					}
					catch
					{
						stackDetails = "<Unable to get source exception text>";
					}
				}
			}
			else
				stackDetails = "<Source exception is null>";

			if (stackDetails == null)
				stackDetails = "<Source exception text is null>";

			string fullTxt = (isWarning ? "Warning: " : "Exception occured: ") + stackDetails;

			SetLastLineInFile(null, fullTxt, false, process);
		}

		void IAgentLog.PublishErrorMessage(string message, bool isWarning, string process)
		{
			string fullTxt = (isWarning ? "Warning: " : "") + message;
			SetLastLineInFile(null, fullTxt, false, process);
		}

		#endregion

		#region class files functions

		private void DeleteOldFiles()
		{
			DirectoryInfo dir = new DirectoryInfo(rootDirecory);
			foreach (FileSystemInfo fi in dir.GetFileSystemInfos())
			{
				if ((fi.Attributes & FileAttributes.Directory) == 0)
				{ // this is a file
					if (FileNeedDelete(fi))
					{ // need to delete
						try
						{
							File.Delete(fi.FullName);
						}
						catch
						{
						}
					}
				}
			}
		}

		private bool FileNeedDelete(FileSystemInfo writer)
		{
			bool posFix = writer.Name.StartsWith(filePrefix);
			bool posExt = writer.Extension.EndsWith("." + fileExt);

			if (!posFix || !posExt)
				return false;

			// Removes the prefix, the extension and an optional Encr marker in any case; only an
			// eight-character remainder is read as year, month and day.
			string fileDate = writer.Name.Substring(filePrefix.Length);
			int dotPos = fileDate.LastIndexOf(".");
			fileDate = fileDate.Remove(dotPos);

			if (fileDate.ToLower().StartsWith("encr"))
			{
				fileDate = fileDate.Remove(0, 4);
			}
			if (fileDate.Length != 8)
				return false;
			try
			{
				int year = Convert.ToInt32(fileDate.Substring(0, 4), 10);
				int mon = Convert.ToInt32(fileDate.Substring(4, 2), 10);
				int day = Convert.ToInt32(fileDate.Substring(6, 2), 10);
				DateTime tm = new DateTime(year, mon, day);

				// With maxFileCount 7, a file dated 8 days before curDate gives 8 > 7 and is
				// deleted, while one dated 7 days before is kept.
				TimeSpan cur = curDate - tm;
				return cur.TotalDays > this.maxFileCount;
			}
			catch
			{
				return false;
			}
		}
		#endregion

		private object encryptionLock;
		private string GetEncryptionFileName()
		{
			return filePrefix + "Encr" + curEncryptionDate.Year.ToString() + curEncryptionDate.Month.ToString().PadLeft(2, '0') + curEncryptionDate.Day.ToString().PadLeft(2, '0') + "." + fileExt;
		}
		private void InitNewEncryptionFile(DateTime newDate, bool clear)
		{
			curEncryptionDate = newDate;
			DeleteOldFiles();
			encryptionFile = new FileStream(rootDirecory + GetEncryptionFileName(), clear ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

			if (!clear)
				encryptionFile.Seek(0L, SeekOrigin.End);
		}
		private void CheckEncryptionFile()
		{
			if (encryptionFile != null)
			{
				DateTime newDate = DateTime.Today;
				if (curEncryptionDate != newDate)
				{
					encryptionFile.Dispose();
					InitNewEncryptionFile(newDate, true);
				}
			}
			else
			{
				InitNewEncryptionFile(DateTime.Today, false);
			}
		}
		private void AddLineToEncryptionFile(string text)
		{
			byte[] bs = Encoding.UTF8.GetBytes(text);
			encryptionFile.Write(bs, 0, bs.Length);
			WriteLineEnd(encryptionFile);
		}

		void IAgentLog.AddEncryptionLine(string fileName, string operation, string processName, string errorMessage)
		{
			//Time, FileName, Operation, ProcessName, EncryptionStatus
			string text = string.Format("{0},{1},{2},{3},{4}",
				DateTime.Now.ToString("HH:mm:ss"), fileName, operation, processName ?? "", string.IsNullOrEmpty(errorMessage) ? "Ok" : errorMessage.Replace(",", ";"));

			lock (encryptionLock)
			{
				CheckEncryptionFile();
				AddLineToEncryptionFile(text);
				encryptionFile.Flush();
			}
		}
	}
}
