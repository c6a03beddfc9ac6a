/*
 * Publishes and applies file-based updates through an HTTP update service under api/ClientUpdate.
 * On the publishing side, BuildVersion empties the destination folder and writes Version.xml and
 * SubVersion.xml manifests listing file write-time ticks. It then gzip-compresses each file and
 * moves the manifests and archives into the destination folder. On the client side,
 * CheckNewVersion compares the server's version list with local timestamps to build a per-file
 * action map, UpdateVersion rebuilds the destination folder from downloads and unchanged local
 * copies, and ExecuteCmdFile starts the updater. Every built path is checked to stay inside
 * SorcFolderName or DestFolderName.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using DalneVia.Common;
using Newtonsoft.Json;
using Entities;

namespace ZalvaTor
{
	/// <summary>
	/// What UpdateVersion does with one file: keep the local copy, fetch it from the server, or
	/// leave it out of the rebuilt folder.
	/// </summary>
	public enum UpdateFileAction { NotChange, DownLoad, Delete }

	public class UpdateVersionProcessor
	{
		private const string VersionFileName = "Version.xml";
		private const string SubVersionFileName = "SubVersion.xml";
		private const string UpdateControllerName = "api/ClientUpdate";
		private const string ClearFolderMethodName = "ClearFolder";
		/// <summary>
		/// Chunk size of 1 MiB, used for compressing, decompressing and downloading.
		/// </summary>
		private const int BufferSize = 0x100000;
		private const string ArchiveExtension = ".gz";
		private const string GetVersionsMethodName = "GetVersionsNew";
		private const string GetFileMethodName = "GetFileEx";
		private const string GetFileAttributesMethodName = "GetFileAttributesEx";
		/// <summary>
		/// The updater executable is handled specially: it is extracted into the source folder, is
		/// never copied as unchanged, and a Delete action for it throws.
		/// </summary>
		private const string UpdateFileName = "LanveVanUpdate.exe";
		/// <summary>
		/// BelnoNixConfig.dat and the two .exe.config files named in IsLocalFile are
		/// machine-specific; they are never downloaded or deleted, only kept.
		/// </summary>
		private const string ServiceConfigFileName = "BelnoNixConfig.dat";

		public UpdateVersionProcessor()
		{
			HostName = "";
			SorcFolderName = "";
			DestFolderName = "";
			ExcludeFiles = null;
			FromDebug = 0;
		}

		/// <summary>
		/// All request failures surface as WebException, with the failing method name in front of
		/// the message.
		/// </summary>
		private WebException CreateMethodException(string methodName, string message)
		{
			return new WebException(string.Format("Error calling method {0}. {1}", methodName, message));
		}

		/// <summary>
		/// Builds a GET URL as HostName/api/ClientUpdate/method?key=value&amp;... and returns the
		/// open response, which the caller must dispose.
		/// </summary>
		private HttpWebResponse ExecuteRequest(string methodName, string contentType, Dictionary<string, string> parameters = null)
		{
			if (parameters == null)
				parameters = new Dictionary<string, string>();
			// The "debug" entry is added to the caller's own dictionary. Dictionary.Add throws on
			// a duplicate key, so a dictionary must not be reused across calls or already hold
			// "debug".
			parameters.Add("debug", FromDebug.ToString());

			string url = HostName + "/" + UpdateControllerName + "/" + methodName;
			if ((parameters != null) && (parameters.Count > 0))
			{
				string Params = "";
				foreach (KeyValuePair<string, string> keyValue in parameters)
				{
					if (Params != "")
						Params += "&";
					Params += keyValue.Key + "=" + keyValue.Value;
				}
				url += "?" + Params;
			}
			HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
			request.Method = "GET";
			request.ContentType = contentType;
			try
			{
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				if (response.StatusCode != HttpStatusCode.OK)
					throw new WebException("Bad HttpStatusCode: " + response.StatusCode.ToString());
				return response;
			}
			catch (Exception e)
			{
				// Every failure, including the status check above, is rethrown as a WebException
				// carrying only the message text.
				throw CreateMethodException(methodName, e.Message);
			}
		}

		/// <summary>
		/// Returns the raw response body; the JSON is parsed by the caller.
		/// </summary>
		private string ExecuteJosnRequest(string methodName, Dictionary<string, string> parameters = null)
		{
			using (HttpWebResponse response = (HttpWebResponse)ExecuteRequest(methodName, "application/json; charset=utf-8", parameters))
			{
				string result = null;
				using (Stream stream = response.GetResponseStream())
				{
					result = new StreamReader(stream).ReadToEnd();
				}
				return result;
			}
		}

		/// <summary>
		/// The server answers with a JSON string: empty means success, and any other text becomes
		/// the exception message.
		/// </summary>
		private void ExecuteSimpleJosnRequest(string methodName, Dictionary<string, string> parameters = null)
		{
			var Result = JsonConvert.DeserializeObject<string>(ExecuteJosnRequest(methodName));
			if (Result != "")
				throw CreateMethodException(methodName, Result);
		}

		/// <summary>
		/// Compares full paths against the base plus a trailing backslash; an empty base means the
		/// current directory. For example, with base C:\Upd, the path C:\Upd\..\x.dll resolves to
		/// C:\x.dll and throws, and C:\Updates\a also throws because it lacks the "C:\Upd\" prefix.
		/// </summary>
		private static void CheckInsideFolder(string baseFolder, string path)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
			if (!basePath.EndsWith("\\"))
				basePath += "\\";
			if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new IOException(string.Format("File name {0} is outside of folder {1}", path, basePath));
		}

		/// <summary>
		/// Joins SorcFolderName and a relative name with a backslash, rejects paths that escape the
		/// folder, and creates the parent directory as a side effect.
		/// </summary>
		private string MakeSorcFileName(string fileName)
		{
			string result = SorcFolderName;
			if ((result != "") && (result[result.Length - 1] != '\\'))
				result += "\\";
			result += fileName;
			CheckInsideFolder(SorcFolderName, result);
			string folder = Path.GetDirectoryName(result);
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			return result;
		}

		/// <summary>
		/// Same as MakeSorcFileName but rooted at DestFolderName.
		/// </summary>
		private string MakeDestFileName(string fileName)
		{
			string result = DestFolderName;
			if ((result != "") && (result[result.Length - 1] != '\\'))
				result += "\\";
			result += fileName;
			CheckInsideFolder(DestFolderName, result);
			string folder = Path.GetDirectoryName(result);
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			return result;
		}

		private void ClearServerFolder()
		{
			ExecuteSimpleJosnRequest(ClearFolderMethodName);
		}

		private void RecreateDestFolder()
		{
			// Recursively removes everything left from a previous build or update.
			if (Directory.Exists(DestFolderName))
				Directory.Delete(DestFolderName, true);
			Directory.CreateDirectory(DestFolderName);
		}

		private void GetFileAttributes(string fileName, out FileAttributes attributes, out DateTime creationTime, out DateTime accessTime, out DateTime writeTime)
		{
			attributes = File.GetAttributes(fileName);
			creationTime = File.GetCreationTime(fileName);
			accessTime = File.GetLastAccessTime(fileName);
			writeTime = File.GetLastWriteTime(fileName);
		}

		private void SetFileAttributes(string fileName, FileAttributes attributes, DateTime creationTime, DateTime accessTime, DateTime writeTime)
		{
			File.SetAttributes(fileName, attributes);
			File.SetCreationTime(fileName, creationTime);
			File.SetLastAccessTime(fileName, accessTime);
			File.SetLastWriteTime(fileName, writeTime);
		}

		/// <summary>
		/// Gzip-compresses a file, then copies the source's attributes and timestamps onto the
		/// archive.
		/// </summary>
		private void CompressFile(string sorcFileName, string destFileName)
		{
			FileAttributes attributes;
			DateTime creationTime;
			DateTime accessTime;
			DateTime writeTime;
			GetFileAttributes(sorcFileName, out attributes, out creationTime, out accessTime, out writeTime);

			using (FileStream SourceStream = new FileStream(sorcFileName, FileMode.Open, FileAccess.Read))
			{
				using (FileStream TargetStream = new FileStream(destFileName, FileMode.Create, FileAccess.Write))
				{
					using (GZipStream gzip = new GZipStream(TargetStream, CompressionMode.Compress))
					{
						byte[] buffer = new byte[BufferSize];
						int count;
						do
						{
							count = SourceStream.Read(buffer, 0, BufferSize);
							if (count != 0)
							{
								gzip.Write(buffer, 0, count);
							}
						}
						while (count == BufferSize);
					}
				}
			}

			// The archive keeps the original write time, so a client that receives this file's
			// timestamps can restore them on the extracted file.
			SetFileAttributes(destFileName, attributes, creationTime, accessTime, writeTime);
		}

		private void DecompressFile(string sorcFileName, string destFileName)
		{
			FileAttributes attributes;
			DateTime creationTime;
			DateTime accessTime;
			DateTime writeTime;
			GetFileAttributes(sorcFileName, out attributes, out creationTime, out accessTime, out writeTime);

			using (FileStream SourceStream = new FileStream(sorcFileName, FileMode.Open, FileAccess.Read))
			{
				using (FileStream TargetStream = new FileStream(destFileName, FileMode.Create, FileAccess.Write))
				{
					using (GZipStream gzip = new GZipStream(SourceStream, CompressionMode.Decompress))
					{
						byte[] buffer = new byte[BufferSize];
						int count;
						do
						{
							// Reads until the gzip stream reports zero bytes, which marks its end.
							count = gzip.Read(buffer, 0, BufferSize);
							if (count != 0)
							{
								TargetStream.Write(buffer, 0, count);
							}
						}
						while (count != 0);
					}
				}
			}

			SetFileAttributes(destFileName, attributes, creationTime, accessTime, writeTime);
		}

		private void CreateVersionNode(XmlDocument document, XmlNode root, FileInfo file, string folder)
		{
			// A file named database.db3 (any case) is listed with a fixed date instead of its
			// write time, so its Version does not follow edits to it.
			DateTime dt = file.Name.ToLower() != "database.db3" ? file.LastWriteTime : new DateTime(2017, 5, 1);

			XmlElement elem = document.CreateElement("File");
			if (!string.IsNullOrEmpty(folder))
			{
				XmlAttribute attrFol = document.CreateAttribute("Folder");
				attrFol.Value = folder;
				elem.Attributes.Append(attrFol);
			}
			XmlAttribute attr = document.CreateAttribute("Name");
			attr.Value = file.Name;
			elem.Attributes.Append(attr);
			attr = document.CreateAttribute("DateTime");
			attr.Value = dt.ToString();
			elem.Attributes.Append(attr);
			root.AppendChild(elem);
			attr = document.CreateAttribute("Version");
			// Version is the ticks of that date, the same unit GetLocalFileVersions reads from
			// local write times.
			attr.Value = dt.Ticks.ToString();
			elem.Attributes.Append(attr);
			root.AppendChild(elem);		
		}

		/// <summary>
		/// Lists only top-level, non-excluded files. It runs before UploadFiles creates any .gz
		/// files, so the manifest holds no archive names.
		/// </summary>
		private void CreateVersionFile()
		{
			string fileName = MakeSorcFileName(VersionFileName);

			DirectoryInfo dir = new DirectoryInfo(SorcFolderName);
			XmlDocument doc = new XmlDocument();
			XmlElement Files = doc.CreateElement("Files");
			doc.AppendChild(Files);
			foreach (FileInfo file in dir.GetFiles())
			{
				if (!IsExcludeFile(file.Name))
					CreateVersionNode(doc, Files, file, "");
			}
			using (TextWriter writer = new StreamWriter(fileName, false, System.Text.Encoding.UTF8))
			{
				doc.Save(writer);
			}
		}

		/// <summary>
		/// Lists every file in the x64 and x32 subfolders with a Folder attribute; ExcludeFiles is
		/// not applied here.
		/// </summary>
		private void CreateSubVersionFile()
		{
			string fileName = MakeSorcFileName(SubVersionFileName);

			DirectoryInfo dir = new DirectoryInfo(SorcFolderName);
			XmlDocument doc = new XmlDocument();
			XmlElement Files = doc.CreateElement("Files");
			doc.AppendChild(Files);
			foreach (DirectoryInfo subDir in dir.GetDirectories())
			{
				if ((subDir.Name == "x64") || (subDir.Name == "x32"))
				{
					DirectoryInfo cur = new DirectoryInfo(subDir.FullName);
					foreach (FileInfo file in cur.GetFiles())
						CreateVersionNode(doc, Files, file, subDir.Name);
				}
			}
			using (TextWriter writer = new StreamWriter(fileName, false, System.Text.Encoding.UTF8))
			{
				doc.Save(writer);
			}
		}

		/// <summary>
		/// Moves rather than copies, so the file leaves the source folder. It lands under the same
		/// relative name in the destination.
		/// </summary>
		private void UploadFile(string name)
		{
			string sorcFileName = MakeSorcFileName(name);
			string destFileName = MakeDestFileName(name);
			File.Move(sorcFileName, destFileName);
		}

		private void UploadVersionFileName()
		{
			CreateVersionFile();
			CreateSubVersionFile();
			try
			{
				UploadFile(VersionFileName);
				UploadFile(SubVersionFileName);
			}
			finally
			{
				// This cleans up if a move failed. After a successful move the files are already
				// gone, and File.Delete does nothing for a missing file.
				File.Delete(MakeSorcFileName(VersionFileName));
				File.Delete(MakeSorcFileName(SubVersionFileName));
			}
		}

		/// <summary>
		/// Compares names case-insensitively. ExcludeFiles must be assigned first, because the
		/// constructor leaves it null and a foreach over null throws.
		/// </summary>
		public bool IsExcludeFile(string fileName)
		{
			foreach (string item in ExcludeFiles)
			{
				if (string.Compare(item, fileName, true) == 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Each file is compressed next to itself as name.gz and moved to the destination. If the
		/// move fails, the temporary archive is removed before the exception propagates.
		/// </summary>
		public void UploadFiles()
		{
			DirectoryInfo dir = new DirectoryInfo(SorcFolderName);
			foreach (FileInfo file in dir.GetFiles())
			{
				if (IsExcludeFile(file.Name))
					continue;

				string tempName = file.Name + ArchiveExtension;
				CompressFile(MakeSorcFileName(file.Name), MakeSorcFileName(tempName));
				try
				{					
					UploadFile(tempName);
				}
				catch
				{
					File.Delete(MakeSorcFileName(tempName));
					throw;
				}
			}
			foreach (DirectoryInfo subDir in dir.GetDirectories())
			{
				if ((subDir.Name == "x64") || (subDir.Name == "x32"))
				{
					DirectoryInfo cur = new DirectoryInfo(subDir.FullName);
					foreach (FileInfo file in cur.GetFiles())
					{
						// Keeps the subfolder prefix, e.g. x64\a.dll.gz, so MakeDestFileName
						// recreates the x64 folder in the destination.
						string tempName = subDir.Name + "\\" + file.Name + ArchiveExtension;
						Console.WriteLine(tempName);
						CompressFile(MakeSorcFileName(subDir.Name + "\\" + file.Name), MakeSorcFileName(tempName));
						try
						{
							UploadFile(tempName);
						}
						catch
						{
							File.Delete(MakeSorcFileName(tempName));
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// The order matters. Clearing comes first because it deletes the destination. Manifests
		/// are moved out before UploadFiles scans the source, so they are not archived.
		/// </summary>
		public void BuildVersion()
		{
			RecreateDestFolder();
			UploadVersionFileName();
			UploadFiles();
		}

		/// <summary>
		/// Keys are upper-cased Folder\FileName, e.g. X64\A.DLL, matching GetLocalFileVersions. A
		/// duplicate name from the server makes Add throw.
		/// </summary>
		public Dictionary<string, FileVersion> GetServerFileVersions()
		{
			var Result = JsonConvert.DeserializeObject<ClientUpdateGetVersionsResult>(ExecuteJosnRequest(GetVersionsMethodName));
			if (Result.ErrorMessage != "")
				throw CreateMethodException(GetVersionsMethodName, Result.ErrorMessage);
			var Versions = new Dictionary<string, FileVersion>();
			foreach (var item in Result.Versions)
			{
				string Name = ((!string.IsNullOrEmpty(item.Folder)) ? item.Folder + "\\" : "") + item.FileName;
				Versions.Add(Name.ToUpper(), item);
			}
			return Versions;
		}

		/// <summary>
		/// Version is the local LastWriteTime in ticks. Names starting with _temp_ (case-sensitive)
		/// are skipped at the top level only.
		/// </summary>
		public Dictionary<string, FileVersion> GetLocalFileVersions()
		{
			Dictionary<string, FileVersion> Result = new Dictionary<string, FileVersion>();
			var Dir = new DirectoryInfo(SorcFolderName);
			var Files = Dir.GetFiles("*.*", SearchOption.TopDirectoryOnly);
			foreach (var item in Files)
			{
				if (item.Name.StartsWith("_temp_"))
					continue;
				Result.Add(item.Name.ToUpper(), new FileVersion("", item.Name, item.LastWriteTime.Ticks));
			}
			var Dirs = Dir.GetDirectories();
			foreach (var subDir in Dirs)
			{
				if ((subDir.Name == "x32") || (subDir.Name == "x64"))
				{
					var cur = new DirectoryInfo(subDir.FullName);
					Files = cur.GetFiles("*.*", SearchOption.TopDirectoryOnly);
					foreach (var item in Files)
						Result.Add((subDir.Name + "\\" + item.Name).ToUpper(), new FileVersion(subDir.Name, item.Name, item.LastWriteTime.Ticks));
				}
			}
			return Result;
		}

		/// <summary>
		/// Case-insensitive, so it also matches the upper-cased dictionary keys.
		/// </summary>
		private bool IsLocalFile(string fileName)
		{
			return (string.Compare(fileName, ServiceConfigFileName, true) == 0) ||
				(string.Compare(fileName, "LanveVanService.exe.config", true) == 0) ||
				(string.Compare(fileName, "PriviMex.exe.config", true) == 0);
		}

		/// <summary>
		/// Equal ticks never update. Times under a day apart with the same second and the same last
		/// minute digit are treated as equal, e.g. 10:23:45 vs 11:23:45 or 10:33:45. Otherwise an
		/// update is needed only when the server copy is newer.
		/// </summary>
		private bool IsUpdateNeed(string fileName, long localVersion, long serverVersion)
		{
			if (localVersion == serverVersion)
				return false;

			DateTime _Local = new DateTime(localVersion);
			DateTime _Server = new DateTime(serverVersion);
			TimeSpan _Delta = (_Server - _Local).Duration();
			if (_Delta.Days < 1 && _Local.Second == _Server.Second && _Local.Minute % 10 == _Server.Minute % 10)
				return false;

			return localVersion < serverVersion;
		}

		/// <summary>
		/// Action keys use the server's original casing with the folder prefix. Missing or outdated
		/// files get DownLoad, and the rest get NotChange.
		/// </summary>
		private Dictionary<string, UpdateFileAction> BuildFileActions(Dictionary<string, FileVersion> serverVersions, Dictionary<string, FileVersion> localVersions, out bool updateNeed)
		{
			updateNeed = false;
			var Actions = new Dictionary<string, UpdateFileAction>();
			foreach (var serverItem in serverVersions)
			{
				if (!IsLocalFile(serverItem.Key))
				{
					if (!(localVersions.ContainsKey(serverItem.Key)) || IsUpdateNeed(serverItem.Key, localVersions[serverItem.Key].Version, serverItem.Value.Version))
					{
						Actions.Add(((!string.IsNullOrEmpty(serverItem.Value.Folder)) ? serverItem.Value.Folder + "\\" : "") + serverItem.Value.FileName, UpdateFileAction.DownLoad);
						AgentGlobal.Log.AddLine("updateNeed Add/Update " + serverItem.Key.ToString(), "main");
						if (localVersions.ContainsKey(serverItem.Key))
						{
							AgentGlobal.Log.AddLine("      " + new DateTime(localVersions[serverItem.Key].Version).ToString() + "<" + new DateTime(serverItem.Value.Version).ToString(), "main");
						}
						else
						{
							AgentGlobal.Log.AddLine("      not ContainsKey", "main");
						}
						updateNeed = true;
					}
					else
						Actions.Add(((!string.IsNullOrEmpty(serverItem.Value.Folder)) ? serverItem.Value.Folder + "\\" : "") + serverItem.Value.FileName, UpdateFileAction.NotChange);
				}
			}
			// With nothing to download, the result is null even if local files are absent from the
			// server.
			if (!updateNeed)
				return null;
			// Local-only files become Delete, keyed by bare FileName. Machine-specific files are
			// always kept.
			foreach (var localItem in localVersions)
			{
				if (!(IsLocalFile(localItem.Key)))
				{
					if (!(serverVersions.ContainsKey(localItem.Key)))
					{
						updateNeed = true;
						AgentGlobal.Log.AddLine("updateNeed Delete " + localItem.Key.ToString(), "main");
						Actions.Add(localItem.Value.FileName, UpdateFileAction.Delete);
					}
				}
				else
					Actions.Add(localItem.Value.FileName, UpdateFileAction.NotChange);
			}				
			return Actions;
		}

		/// <summary>
		/// Streams the server file into DestFolderName under the same relative name, e.g.
		/// x64\a.dll.gz.
		/// </summary>
		public void GetServerFile(string name)
		{
			string methodName = GetFileMethodName;
			string contentType = "application/octet-stream";
			var Parameters = new Dictionary<string, string>();
			Parameters.Add("name", name);
			using (HttpWebResponse response = (HttpWebResponse)ExecuteRequest(methodName, contentType, Parameters))
			{
				using (Stream stream = response.GetResponseStream())
				{
					byte[] buffer = new byte[BufferSize];
					using (FileStream fileStream = File.Create(MakeDestFileName(name)))
					{
						int readCount;
						do
						{
							readCount = stream.Read(buffer, 0, BufferSize);
							if (readCount != 0)
							{
								fileStream.Write(buffer, 0, readCount);
							}
						} while (readCount != 0);
					}
				}
			}
		}

		private void GetServerFileAttributes(string name, out FileAttributes attributes, out DateTime creationTime, out DateTime accessTime, out DateTime writeTime)
		{
			var Parameters = new Dictionary<string, string> { { "name", name } };
			var Result = JsonConvert.DeserializeObject<ClientUpdateGetFileAttributesResult>(ExecuteJosnRequest(GetFileAttributesMethodName, Parameters));
			if (Result.ErrorMessage != "")
				throw CreateMethodException(GetFileAttributesMethodName, Result.ErrorMessage);
			attributes = Result.Attributes;
			creationTime = Result.CreationTime;
			accessTime = Result.AccessTime;
			writeTime = Result.WriteTime;
		}

		/// <summary>
		/// Attributes are applied only after the body is written, since setting them needs the file
		/// to exist.
		/// </summary>
		private void DownloadFile(string name)
		{
			GetServerFile(name);
			FileAttributes attributes;
			DateTime creationTime;
			DateTime accessTime;
			DateTime writeTime;
			GetServerFileAttributes(name, out attributes, out creationTime, out accessTime, out writeTime);
			SetFileAttributes(MakeDestFileName(name), attributes, creationTime, accessTime, writeTime);
		}

		/// <summary>
		/// Returns null when updateNeed is false.
		/// </summary>
		public Dictionary<string, UpdateFileAction> CheckNewVersion(out bool updateNeed)
		{
			Dictionary<string, FileVersion> serverVersions = GetServerFileVersions();
			Dictionary<string, FileVersion> localVersions = GetLocalFileVersions();
			return BuildFileActions(serverVersions, localVersions, out updateNeed);
		}

		/// <summary>
		/// Starts the updater from the source folder without a window and does not wait for it.
		/// UpdateVersion places a freshly downloaded updater there.
		/// </summary>
		public void ExecuteCmdFile()
		{
			string cmdFileName = MakeSorcFileName(UpdateFileName);
			Process Proc = new Process();
			Proc.StartInfo.FileName = cmdFileName;
			Proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			Proc.StartInfo.CreateNoWindow = true;
			bool Successful = Proc.Start();
			if (!Successful)
				throw new Exception("Executing update file was unsuccessful");
		}
		
		/// <summary>
		/// Rebuilds DestFolderName from the action map. Downloaded archives are extracted, then the
		/// .gz files are removed. Unchanged files are copied from the source folder, and Delete
		/// entries are left out.
		/// </summary>
		public void UpdateVersion(Dictionary<string, UpdateFileAction> actions)
		{
			RecreateDestFolder();
			foreach (var Action in actions)
			{
				switch (Action.Value)
				{
					case UpdateFileAction.DownLoad:
						string ArchiveName = Action.Key + ArchiveExtension;
						DownloadFile(ArchiveName);
						// The updater goes into the source folder, where ExecuteCmdFile looks for
						// it, instead of the destination.
						if (string.Compare(Action.Key, UpdateFileName, true) != 0)
							DecompressFile(MakeDestFileName(ArchiveName), MakeDestFileName(Action.Key));
						else
							DecompressFile(MakeDestFileName(ArchiveName), MakeSorcFileName(Action.Key));
						File.Delete(MakeDestFileName(ArchiveName));
						break;
					case UpdateFileAction.NotChange:
						if (string.Compare(Action.Key, UpdateFileName, true) != 0)
							File.Copy(MakeSorcFileName(Action.Key), MakeDestFileName(Action.Key));
						break;
					case UpdateFileAction.Delete:
						// Deleting the updater is refused; any other Delete needs no work because
						// the destination was emptied.
						if (string.Compare(Action.Key, UpdateFileName, true) == 0)
							throw new Exception(string.Format("File {0} cannot be deleted", UpdateFileName));
						break;
				}
			}			
		}

		/// <summary>
		/// Base URL prefix; a slash and the controller path are appended to it.
		/// </summary>
		public string HostName { get; set; }
		public string SorcFolderName { get; set; }
		public string DestFolderName { get; set; }
		public string[] ExcludeFiles { get; set; }
		/// <summary>
		/// Sent as the debug query parameter on every request.
		/// </summary>
		public int FromDebug { get; set; }
	}
}
