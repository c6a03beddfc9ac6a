/*
 * Builds and applies file-set updates between local folders and an HTTP update service. On the
 * publishing side, BuildVersion empties the destination folder, writes Version.xml and
 * SubVersion.xml describing the source folder's top-level files and its x64 and x32 subfolders,
 * and moves gzip copies of those files into the destination. On the client side, CheckNewVersion
 * compares the server's version list with local last-write ticks to produce a per-file action map.
 * UpdateVersion then turns that map into a freshly rebuilt destination folder by downloading and
 * unpacking changed files and copying unchanged ones. Both sides read the HostName, SorcFolderName
 * and DestFolderName properties on every call.
 */
using Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;


namespace ZalvaTor
{
    /// <summary>
    /// Action chosen per file by BuildFileActions and carried out by UpdateVersion; Delete only
    /// means the file is left out of the rebuilt destination folder.
    /// </summary>
    public enum UpdateFileAction
    {
        NotChange = 0,
        DownLoad = 1,
        Delete = 2
    }

    public class UpdateVersionProcessor
    {
        /// <summary>
        /// Manifest of top-level source files, written by CreateVersionFile into the source folder
        /// and then moved to the destination.
        /// </summary>
        private const string VersionFileName = "Version.xml";
        /// <summary>
        /// Manifest of files in the x64 and x32 subfolders, built and moved the same way as
        /// VersionFileName.
        /// </summary>
        private const string SubVersionFileName = "SubVersion.xml";

        /// <summary>
        /// Path segment placed between HostName and the method name when ExecuteRequest builds a
        /// URL.
        /// </summary>
        private const string UpdateControllerName = "api/ClientUpdate";

        private const string ClearFolderMethodName = "ClearFolder";

        /// <summary>
        /// Chunk size in bytes (1 MiB) used by the compression, decompression and download copy
        /// loops.
        /// </summary>
        private const int BufferSize = 1048576;

        /// <summary>
        /// Suffix added to each file name for its gzip copy, both when publishing and when
        /// downloading.
        /// </summary>
        private const string ArchiveExtension = ".gz";

        private const string GetVersionsMethodName = "GetVersionsNew";
        private const string GetFileMethodName = "GetFileEx";
        private const string GetFileAttributesMethodName = "GetFileAttributesEx";

        /// <summary>
        /// Updater program: UpdateVersion unpacks it into the source folder instead of the
        /// destination, never copies it as unchanged, and refuses to mark it for deletion;
        /// ExecuteCmdFile starts it from the source folder.
        /// </summary>
        private const string UpdateFileName = "AFAgentUpdate.exe";

        /// <summary>
        /// One of the names IsLocalFile keeps out of download and delete decisions.
        /// </summary>
        private const string ServiceConfigFileName = "AFServiceConfig.dat";


        /// <summary>
        /// A null ExcludeFiles means nothing is excluded, and FromDebug 0 is the debug value every
        /// request sends until it is changed.
        /// </summary>
        public UpdateVersionProcessor()
        {
            HostName = "";
            SorcFolderName = "";
            DestFolderName = "";
            ExcludeFiles = null;
            FromDebug = 0;
        }

        /// <summary>
        /// Request failures are rethrown through this so the message names the server method that
        /// failed.
        /// </summary>
        private WebException CreateMethodException(string methodName, string message)
        {
            return new WebException(string.Format("Error calling method {0}. {1}", methodName, message));
        }

        #region Execute-requests

        /// <summary>
        /// Builds a GET URL from HostName, the controller path and the method name, appends every
        /// parameter plus debug=FromDebug as a query string, and returns the open response, which
        /// the caller must dispose. For example, HostName H, method GetFileEx and name=a.gz give
        /// H/api/ClientUpdate/GetFileEx?name=a.gz&amp;debug=0.
        /// </summary>
        private HttpWebResponse ExecuteRequest(string methodName, string contentType, Dictionary<string, string> parameters = null)
        {
            if (parameters == null)
                parameters = new Dictionary<string, string>();
            // This adds to the caller's own dictionary, so a dictionary that already holds a debug
            // key makes Add throw, and one dictionary cannot be passed to two calls.
            parameters.Add("debug", this.FromDebug.ToString());

            string url = HostName + "/" + UpdateControllerName + "/" + methodName;

            if (parameters != null)
            {
                if (parameters.Count > 0)
                {
                    string paramStr = "";
                    foreach (KeyValuePair<string, string> pair in parameters)
                    {
                        if (paramStr != "")
                            paramStr += "&";
                        paramStr += pair.Key + "=" + pair.Value;
                    }

                    url += "?" + paramStr;
                }
            }

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "GET";
            request.ContentType = contentType;
            // Any failure, including the status check below and the WebException that GetResponse
            // raises for error statuses, is caught and rethrown as a WebException carrying the
            // method name and the original message.
            try
            {
                HttpWebResponse responce = (HttpWebResponse)request.GetResponse();
                if (responce.StatusCode != HttpStatusCode.OK)
                    throw new WebException("Bad HttpStatusCode: " + responce.StatusCode);

                return responce;
            }
            catch (Exception exc)
            {
                throw CreateMethodException(methodName, exc.Message);
            }
        }

        /// <summary>
        /// Reads the whole response body as text and disposes both the stream and the response
        /// before returning it; the caller deserializes it.
        /// </summary>
        private string ExecuteJosnRequest(string methodName, Dictionary<string, string> parameters = null)
        {
            using (HttpWebResponse responce = ExecuteRequest(methodName, "application/json; charset=utf-8", parameters))
            {
                string result = null;

                using (Stream stream = responce.GetResponseStream())
                {
                    StreamReader streamReader = new StreamReader(stream);
                    result = streamReader.ReadToEnd();
                }

                return result;
            }
        }

        /// <summary>
        /// For server methods that answer with a bare JSON string: an empty string means success,
        /// and any other value, including a JSON null, is thrown as the method's error.
        /// </summary>
        private void ExecuteSimpleJosnRequest(string methodName, Dictionary<string, string> parameters = null)
        {
            string json = ExecuteJosnRequest(methodName, null);
            string errorMessage = JsonConvert.DeserializeObject<string>(json);

            if (errorMessage != "")
                throw CreateMethodException(methodName, errorMessage);
        }

        #endregion

        #region Files

        /// <summary>
        /// Rejects names that escape a base folder: both paths are made absolute, and the full name
        /// must start with the base path plus a trailing separator, compared ignoring case. For
        /// example, base C:\App and name C:\App\..\x resolve to C:\App\ and C:\x, so an IOException
        /// is thrown; the added separator also keeps C:\AppOld\f from passing as inside C:\App.
        /// </summary>
        private static void CheckInsideFolder(string baseFolder, string fullName)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (basePath[basePath.Length - 1] != Path.DirectorySeparatorChar)
                basePath += Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(fullName);
            if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format("File name {0} is outside folder {1}", fullName, basePath));
        }

        /// <summary>
        /// Joins the source folder and a relative name with a backslash, checks that the result
        /// stays inside the source folder, and creates its parent directory if missing, so every
        /// call can create folders. For example, SorcFolderName C:\S and x64\a.dll give
        /// C:\S\x64\a.dll and ensure that C:\S\x64 exists.
        /// </summary>
        private string MakeSorcFileName(string fileName)
        {
            string sorcFullName = SorcFolderName;
            if ((sorcFullName != "") && (sorcFullName[sorcFullName.Length - 1] != '\\'))
                sorcFullName += "\\";
            sorcFullName += fileName;
            CheckInsideFolder(SorcFolderName, sorcFullName);
            string folder = Path.GetDirectoryName(sorcFullName);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return sorcFullName;
        }

        /// <summary>
        /// Same as MakeSorcFileName but rooted at DestFolderName; GetServerFile and UpdateVersion
        /// rely on it to create x64 or x32 subfolders in the freshly recreated destination.
        /// </summary>
        private string MakeDestFileName(string fileName)
        {
            string destFullName = DestFolderName;
            if ((destFullName != "") && (destFullName[destFullName.Length - 1] != '\\'))
                destFullName += "\\";
            destFullName += fileName;
            CheckInsideFolder(DestFolderName, destFullName);
            string folder = Path.GetDirectoryName(destFullName);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return destFullName;
        }

        #endregion

        #region Upload new version

        private void ClearServerFolder()
        {
            ExecuteSimpleJosnRequest(ClearFolderMethodName);
        }

        /// <summary>
        /// Deletes the destination folder with everything in it and creates it empty, so
        /// BuildVersion and UpdateVersion each start from nothing; any file already there is lost.
        /// </summary>
        private void RecreateDestFolder()
        {
            if (Directory.Exists(DestFolderName))
                Directory.Delete(DestFolderName, true);
            Directory.CreateDirectory(DestFolderName);
        }

        /// <summary>
        /// Reads the attribute flags and the three timestamps so SetFileAttributes can restore them
        /// on a copy.
        /// </summary>
        private void GetFileAttributes(string fileName, out FileAttributes attributes, out DateTime creationTime,
            out DateTime accessTime, out DateTime writeTime)
        {
            attributes = File.GetAttributes(fileName);
            creationTime = File.GetCreationTime(fileName);
            accessTime = File.GetLastAccessTime(fileName);
            writeTime = File.GetLastWriteTime(fileName);
        }

        /// <summary>
        /// Attributes are set before the times; the write time matters most, because version checks
        /// compare last-write ticks.
        /// </summary>
        private void SetFileAttributes(string fileName, FileAttributes attributes, DateTime creationTime,
            DateTime accessTime, DateTime writeTime)
        {
            File.SetAttributes(fileName, attributes);
            File.SetCreationTime(fileName, creationTime);
            File.SetLastAccessTime(fileName, accessTime);
            File.SetLastWriteTime(fileName, writeTime);
        }

        /// <summary>
        /// Gzips the source into the destination, then copies the source's attributes and
        /// timestamps onto the .gz file, so its last-write time equals the original file's.
        /// </summary>
        private void CompressFile(string sorcFileName, string destFileName)
        {
            FileAttributes attributes;
            DateTime creationTime, accessTime, writeTime;
            GetFileAttributes(sorcFileName, out attributes, out creationTime, out accessTime, out writeTime);

            using (FileStream sorcStream = new FileStream(sorcFileName, FileMode.Open, FileAccess.Read))
            {
                using (FileStream destStream = new FileStream(destFileName, FileMode.Create, FileAccess.Write))
                {
                    using (System.IO.Compression.GZipStream compressedStream = new System.IO.Compression.GZipStream(destStream,
                        System.IO.Compression.CompressionMode.Compress))
                    {
                        int count;
                        byte[] buffer = new byte[BufferSize];
                        do
                        {
                            count = sorcStream.Read(buffer, 0, BufferSize);
                            if (count != 0)
                                compressedStream.Write(buffer, 0, count);
                        }
                        while (count == BufferSize);
                    }
                }
            }

            SetFileAttributes(destFileName, attributes, creationTime, accessTime, writeTime);
        }

        /// <summary>
        /// Unpacks a gzip file until a read returns no data, then copies the .gz file's attributes
        /// and times onto the result. DownloadFile stamps the .gz with the server's times, so an
        /// unpacked file ends up with the published last-write time, which GetLocalFileVersions
        /// later reads as its version.
        /// </summary>
        private void DecompressFile(string sorcFileName, string destFileName)
        {
            FileAttributes attributes;
            DateTime creationTime, accessTime, writeTime;
            GetFileAttributes(sorcFileName, out attributes, out creationTime, out accessTime, out writeTime);

            using (FileStream sorcStream = new FileStream(sorcFileName, FileMode.Open, FileAccess.Read))
            {
                using (FileStream destStream = new FileStream(destFileName, FileMode.Create, FileAccess.Write))
                {
                    using (System.IO.Compression.GZipStream compressedStream = new System.IO.Compression.GZipStream(sorcStream,
                        System.IO.Compression.CompressionMode.Decompress))
                    {
                        int count;
                        byte[] buffer = new byte[BufferSize];
                        do
                        {
                            count = compressedStream.Read(buffer, 0, BufferSize);
                            if (count != 0)
                                destStream.Write(buffer, 0, count);
                        }
                        while (count != 0);
                    }
                }
            }

            SetFileAttributes(destFileName, attributes, creationTime, accessTime, writeTime);
        }

        /// <summary>
        /// Appends a File element with an optional Folder, the Name, a DateTime text and a Version
        /// that holds the same moment as ticks, which the client compares with local last-write
        /// ticks. The Folder attribute is left out for top-level files.
        /// </summary>
        private void CreateVersionNode(XmlDocument document, XmlNode root, FileInfo file, string folder)
        {

            // чтобы не качать каждый раз огромный файл запоминщик времени (сам меняется каждый раз при запуске сервиса)
            // ставит фиксированную дату (пусть будет 20170501)
            DateTime fileDateTime=
                (file.Name.ToLower()== "database.db3") ? new DateTime(2017, 5, 1) : file.LastWriteTime;


            XmlElement node = document.CreateElement("File");
            if (!string.IsNullOrEmpty(folder))
            {
                XmlAttribute folderAttr = document.CreateAttribute("Folder");
                folderAttr.Value = folder;
                node.Attributes.Append(folderAttr);
            }
            XmlAttribute nameAttr = document.CreateAttribute("Name");
            nameAttr.Value = file.Name;
            node.Attributes.Append(nameAttr);
            XmlAttribute timeAttr = document.CreateAttribute("DateTime");
            // ToString uses the current culture's format, so only the Version ticks give a value
            // that compares the same everywhere.
            timeAttr.Value = fileDateTime.ToString();
            node.Attributes.Append(timeAttr);
            root.AppendChild(node);
        
            XmlAttribute versionAttr = document.CreateAttribute("Version");
            versionAttr.Value = fileDateTime.Ticks.ToString();
            node.Attributes.Append(versionAttr);
            root.AppendChild(node);
        }

        /// <summary>
        /// Lists only the top-level files of the source folder that are not in ExcludeFiles and
        /// saves the manifest as UTF-8 into the source folder, from where UploadVersionFileName
        /// moves it.
        /// </summary>
        private void CreateVersionFile()
        {
            string fileName = MakeSorcFileName(VersionFileName);

            DirectoryInfo folder = new DirectoryInfo(SorcFolderName);

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Files");
            document.AppendChild(root);

            foreach (FileInfo file in folder.GetFiles())
            {
                if (!IsExcludeFile(file.Name))
                    CreateVersionNode(document, root, file, "");
            }

            using (TextWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                document.Save(writer);
            }
        }

        /// <summary>
        /// Only subfolders named exactly x64 or x32 are listed, case-sensitively, each file tagged
        /// with its folder; ExcludeFiles is not consulted here.
        /// </summary>
        private void CreateSubVersionFile()
        {
            // also write in SubFolders
            string fileName = MakeSorcFileName(SubVersionFileName);

            DirectoryInfo folder = new DirectoryInfo(SorcFolderName);

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Files");
            document.AppendChild(root);

            foreach (DirectoryInfo subFolder in folder.GetDirectories())
            {
                if ((subFolder.Name == "x64") || (subFolder.Name == "x32"))
                {
                    DirectoryInfo f = new DirectoryInfo(subFolder.FullName);
                    foreach(FileInfo file in f.GetFiles())
                    {
                        CreateVersionNode(document, root, file, subFolder.Name);
                    };
                };
            }

            using (TextWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                document.Save(writer);
            }
        }

        /// <summary>
        /// Moves a file between the two local folders under the same relative name; File.Move
        /// throws if the target already exists, which the emptied destination in BuildVersion
        /// avoids.
        /// </summary>
        private void UploadFile(string name)
        {
            string fileName = MakeSorcFileName(name);
            string destFileName = MakeDestFileName(name);
            File.Move(fileName, destFileName);
        }

        /// <summary>
        /// Writes both manifests and moves them to the destination; the finally removes any source
        /// copies whether or not the moves succeeded, and deleting a file that was already moved
        /// does nothing.
        /// </summary>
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
                File.Delete(MakeSorcFileName(VersionFileName));
                File.Delete(MakeSorcFileName(SubVersionFileName));
            }
        }

        /// <summary>
        /// Case-insensitive match of a bare file name against ExcludeFiles; a null list excludes
        /// nothing.
        /// </summary>
        public bool IsExcludeFile(string fileName)
        {
            foreach(string file in ExcludeFiles ?? new string[0])
            {
                if (string.Compare(file, fileName, true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Top-level files are filtered by ExcludeFiles, gzipped beside themselves in the source
        /// folder as name.gz and moved into the destination; subfolder files go the same way
        /// without the exclusion check. If a move fails, the temporary .gz is deleted from the
        /// source folder and the exception is rethrown, which stops the remaining files.
        /// </summary>
        public void UploadFiles()
        {
            DirectoryInfo folder = new DirectoryInfo(SorcFolderName);

            foreach (FileInfo file in folder.GetFiles())
            {
                if (!IsExcludeFile(file.Name))
                {
                    string fileName = file.Name + ArchiveExtension;
                    CompressFile(MakeSorcFileName(file.Name), MakeSorcFileName(fileName));
                    try
                    {
                        UploadFile(fileName);
                    }
                    catch
                    {
                        File.Delete(MakeSorcFileName(fileName));
                        throw;
                    }
                }
            }

            foreach (DirectoryInfo subFolder in folder.GetDirectories())
            {
                if ((subFolder.Name == "x64") || (subFolder.Name == "x32"))
                {
                    DirectoryInfo f = new DirectoryInfo(subFolder.FullName);
                    foreach (FileInfo file in f.GetFiles())
                    {
                        // A relative name such as x64\a.dll.gz, so MakeSorcFileName and
                        // MakeDestFileName place it in the matching subfolder.
                        string fileName = subFolder.Name+"\\"+file.Name + ArchiveExtension;
                        System.Console.WriteLine(fileName);
                        CompressFile(MakeSorcFileName(subFolder.Name+"\\"+file.Name), MakeSorcFileName(fileName));
                        try
                        {
                            UploadFile(fileName);
                        }
                        catch
                        {
                            File.Delete(MakeSorcFileName(fileName));
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The destination must be emptied first, because both the manifests and the archives reach
        /// it through File.Move, which fails on an existing target.
        /// </summary>
        public void BuildVersion()
        {
            RecreateDestFolder();
            UploadVersionFileName();
            UploadFiles();
        }

        #endregion

        #region Application file version

        /// <summary>
        /// Fetches the server's file list and indexes it by upper-case Folder\FileName, or by
        /// FileName alone for top-level files, the same key shape GetLocalFileVersions builds. A
        /// non-empty ErrorMessage is thrown, and two entries with the same key make Dictionary.Add
        /// throw.
        /// </summary>
        public Dictionary<string, FileVersion> GetServerFileVersions()
        {
            string json = ExecuteJosnRequest(GetVersionsMethodName);
            ClientUpdateGetVersionsResult result = JsonConvert.DeserializeObject<ClientUpdateGetVersionsResult>(json);

            if (result.ErrorMessage != "")
                throw CreateMethodException(GetVersionsMethodName, result.ErrorMessage);

            Dictionary<string, FileVersion> fileVersions = new Dictionary<string, FileVersion>();
            foreach (FileVersion version in result.Versions)
            {
                string key = ((!string.IsNullOrEmpty(version.Folder)) ? (version.Folder + "\\") : "") + version.FileName;
                fileVersions.Add(key.ToUpper(), version);
            }

            return fileVersions;
        }

        /// <summary>
        /// Builds the local side of the comparison from the source folder's top-level files and its
        /// x32 and x64 subfolders, using each file's last-write ticks as its version. Names
        /// starting with _temp_ (case-sensitive) are skipped at the top level only; ExcludeFiles
        /// plays no part.
        /// </summary>
        public Dictionary<string, FileVersion> GetLocalFileVersions()
        {
            Dictionary<string, FileVersion> fileVersions = new Dictionary<string, FileVersion>();

            DirectoryInfo folder = new DirectoryInfo(SorcFolderName);
            foreach (FileInfo file in folder.GetFiles("*.*", SearchOption.TopDirectoryOnly))
            {
                if (!file.Name.StartsWith("_temp_"))
                    fileVersions.Add(file.Name.ToUpper(), new FileVersion("", file.Name, file.LastWriteTime.Ticks));
            }
            foreach (DirectoryInfo subFolder in folder.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                if ((subFolder.Name == "x32") || (subFolder.Name == "x64"))
                {
                    DirectoryInfo f = new DirectoryInfo(subFolder.FullName);
                    foreach (FileInfo file in f.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                    {
                        fileVersions.Add((subFolder.Name + "\\" + file.Name).ToUpper(), new 
                            FileVersion(subFolder.Name, file.Name, file.LastWriteTime.Ticks));
                    };
                };
            }

            return fileVersions;
        }

        /// <summary>
        /// Names that are never downloaded or deleted, compared ignoring case so they match the
        /// upper-case dictionary keys; only top-level keys can match, since subfolder keys carry a
        /// folder prefix.
        /// </summary>
        private bool IsLocalFile(string fileName)
        {
            return (string.Compare(fileName, ServiceConfigFileName, true) == 0) ||
                (string.Compare(fileName, "AFAgentService.exe.config", true) == 0) ||
                (string.Compare(fileName, "PriviMex.exe.config", true) == 0);
        }

        /// <summary>
        /// Decides whether the server copy is newer. Equal ticks mean no update. Otherwise, times
        /// less than a day apart that share the same second and the same last minute digit count as
        /// equal, which covers shifts of whole hours or ten-minute steps: local 10:23:45 against
        /// server 10:33:45 gives no update. Local 10:23:45 against server 12:25:45 differs in the
        /// minute digit (3 against 5), so the later server time returns true; a server time earlier
        /// than the local one never triggers an update.
        /// </summary>
        private bool IsUpdateNeed(string fileName, long localVersion, long serverVersion)
        {
            if (localVersion == serverVersion)
                return false;

            DateTime localDT = new DateTime(localVersion);
            DateTime serverDT = new DateTime(serverVersion);

            // Duration makes the gap positive in either direction, and Days below 1 means less
            // than 24 hours apart.
            TimeSpan diff = (serverDT - localDT).Duration();
            if ((diff.Days < 1) && (localDT.Second == serverDT.Second ) && (localDT.Minute % 10 == serverDT.Minute % 10))
                return false;

            return (localVersion < serverVersion);
        }

        /// <summary>
        /// Produces one action per file keyed by Folder\FileName in the server's spelling. Server
        /// files that are missing locally or newer get DownLoad and are logged with both times;
        /// other server files get NotChange. IsLocalFile names are skipped in the server pass and
        /// added as NotChange in the local pass.
        /// </summary>
        private Dictionary<string, UpdateFileAction> BuildFileActions(Dictionary<string, FileVersion> serverVersions,
            Dictionary<string, FileVersion> localVersions, out bool updateNeed)
        {
            updateNeed = false;
            Dictionary<string, UpdateFileAction> fileActions = new Dictionary<string, UpdateFileAction>();
            foreach (KeyValuePair<string, FileVersion> pair in serverVersions)
            {
                if (!IsLocalFile(pair.Key))
                {
                    if (!localVersions.ContainsKey(pair.Key) || (IsUpdateNeed(pair.Key, localVersions[pair.Key].Version, pair.Value.Version)))
                    {
                        fileActions.Add((!string.IsNullOrEmpty(pair.Value.Folder) ? (pair.Value.Folder+"\\") : "")+ pair.Value.FileName, UpdateFileAction.DownLoad);
                        DalneVia.Common.AgentGlobal.Log.AddLine("updateNeed Add/Update " + pair.Key.ToString(), "main");

                        if (localVersions.ContainsKey(pair.Key))
                        {
                            DalneVia.Common.AgentGlobal.Log.AddLine("      "+new DateTime(localVersions[pair.Key].Version).ToString()+
                                "<"+new DateTime(pair.Value.Version).ToString(), "main");
                        }
                        else
                        {
                            DalneVia.Common.AgentGlobal.Log.AddLine("      not ContainsKey", "main");
                        }
                        updateNeed = true;
                    }
                    else
                        fileActions.Add((!string.IsNullOrEmpty(pair.Value.Folder) ? (pair.Value.Folder + "\\") : "") + pair.Value.FileName, UpdateFileAction.NotChange);
                }
            }

            // Extra local files are looked at only once a download is needed; with nothing to
            // download, the caller gets null with updateNeed false, even if some local files lack
            // a server entry.
            if (!updateNeed)
                return null;

            // Local files without a server entry become Delete, so UpdateVersion leaves them out
            // of the rebuilt folder; these entries use the bare file name as key.
            foreach (KeyValuePair<string, FileVersion> pair in localVersions)
            {
                if (!IsLocalFile(pair.Key))
                {
                    if (!serverVersions.ContainsKey(pair.Key))
                    {
                        updateNeed = true;
                        DalneVia.Common.AgentGlobal.Log.AddLine("updateNeed Delete " + pair.Key.ToString(), "main");

                        fileActions.Add(pair.Value.FileName, UpdateFileAction.Delete);
                    }
                }
                else
                    fileActions.Add(pair.Value.FileName, UpdateFileAction.NotChange);
             }

            return fileActions;
        }

        /// <summary>
        /// Downloads one file by relative name, for example x64\a.dll.gz, streaming the response
        /// straight into the matching path under the destination folder and overwriting any file
        /// already there. No error text is read here; failures surface only as exceptions from
        /// ExecuteRequest.
        /// </summary>
        public void GetServerFile(string name)
        {
            string methodName = GetFileMethodName;
            string contentType = "application/octet-stream";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("name", name);
            using (HttpWebResponse responce = ExecuteRequest(methodName, contentType, parameters))
            {
                using (Stream responceStream = responce.GetResponseStream())
                {

                    byte[] buffer = new byte[BufferSize];

                    using (FileStream destStream = File.Create(MakeDestFileName(name)))
                    {
                        int count;

                        do
                        {
                            count = responceStream.Read(buffer, 0, BufferSize);
                            if (count != 0)
                                destStream.Write(buffer, 0, count);
                        } while (count != 0);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the attributes and the three times of a server file from a JSON reply; a non-empty
        /// ErrorMessage is thrown before any out value is assigned.
        /// </summary>
        private void GetServerFileAttributes(string name, out FileAttributes attributes, out DateTime creationTime,
            out DateTime accessTime, out DateTime writeTime)
        {
            string methodName = GetFileAttributesMethodName;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("name", name);
            string json = ExecuteJosnRequest(methodName, parameters);

            ClientUpdateGetFileAttributesResult result = JsonConvert.DeserializeObject<ClientUpdateGetFileAttributesResult>(json);

            if (result.ErrorMessage != "")
                throw CreateMethodException(GetFileAttributesMethodName, result.ErrorMessage);
            attributes = result.Attributes;
            creationTime = result.CreationTime;
            accessTime = result.AccessTime;
            writeTime = result.WriteTime;
        }

        /// <summary>
        /// GetServerFile has to run first, since the file must exist at its destination path before
        /// its attributes and times can be set.
        /// </summary>
        private void DownloadFile(string name)
        {
            GetServerFile(name);

            FileAttributes attributes;
            DateTime creationTime, accessTime, writeTime;
            GetServerFileAttributes(name, out attributes, out creationTime, out accessTime, out writeTime);

            SetFileAttributes(MakeDestFileName(name), attributes, creationTime, accessTime, writeTime);
        }

        /// <summary>
        /// Client check: fetches the server list, reads the local folders and returns the action
        /// map or null; updateNeed is true only when at least one file must be downloaded.
        /// </summary>
        public Dictionary<string, UpdateFileAction> CheckNewVersion(out bool updateNeed)
        {
            Dictionary<string, FileVersion> serverVersions = GetServerFileVersions();
            Dictionary<string, FileVersion> localVersions = GetLocalFileVersions();

            return BuildFileActions(serverVersions, localVersions, out updateNeed);
        }

        /// <summary>
        /// Starts the updater from the source folder with no window and returns without waiting for
        /// it; a false result from Start becomes an exception.
        /// </summary>
        public void ExecuteCmdFile()
        {
            Process process = new Process();
            process.StartInfo.FileName = MakeSorcFileName(UpdateFileName);
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            if (!process.Start())
                throw new Exception("Executing update file was unsuccessful");
        }

        /// <summary>
        /// Rebuilds the destination folder from an action map, which must not be null, as
        /// CheckNewVersion returns when nothing is needed. For DownLoad, name.gz is fetched into
        /// the destination, unpacked beside it and removed; only the updater is unpacked into the
        /// source folder instead. NotChange copies the current source file across, and Delete
        /// copies nothing, so that file is simply absent from the new folder.
        /// </summary>
        public void UpdateVersion(Dictionary<string, UpdateFileAction> actions)
        {
            RecreateDestFolder();
            foreach (KeyValuePair<string, UpdateFileAction> pair in actions)
            {
                switch (pair.Value)
                {
                    case UpdateFileAction.DownLoad:
                        {
                            string gzName = pair.Key + ArchiveExtension;
                            DownloadFile(gzName);
                            if (string.Compare(pair.Key, UpdateFileName, true) != 0)
                                DecompressFile(MakeDestFileName(gzName), MakeDestFileName(pair.Key));
                            else
                                DecompressFile(MakeDestFileName(gzName), MakeSorcFileName(pair.Key));
                            // The downloaded archive is deleted only after unpacking succeeds; an
                            // exception leaves it in the destination and stops the loop.
                            File.Delete(MakeDestFileName(gzName));
                        }
                        break;

                    case UpdateFileAction.NotChange:
                        // The updater is skipped because it stays in the source folder, from where
                        // ExecuteCmdFile runs it; File.Copy throws if the source file is missing.
                        if (string.Compare(pair.Key, UpdateFileName, true) != 0)
                            File.Copy(MakeSorcFileName(pair.Key), MakeDestFileName(pair.Key));
                        break;

                    case UpdateFileAction.Delete:
                        // Other Delete entries need no work, since the destination was just
                        // emptied; marking the updater for deletion aborts the whole update.
                        if (string.Compare(pair.Key, UpdateFileName, true) == 0)
                            throw new Exception(string.Format("File {0} cannot be deleted", UpdateFileName));
                        break;
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Base address placed before every request URL.
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// Folder that holds the current files; it is read when publishing and checking, and
        /// written only for temporary .gz files, the manifests and the updater.
        /// </summary>
        public string SorcFolderName { get; set; }
        /// <summary>
        /// Folder that RecreateDestFolder deletes entirely and rebuilds on each BuildVersion or
        /// UpdateVersion call.
        /// </summary>
        public string DestFolderName { get; set; }
        /// <summary>
        /// Top-level file names left out of Version.xml and the upload; null means none.
        /// </summary>
        public string[] ExcludeFiles { get; set; }

        /// <summary>
        /// Sent as the debug query parameter on every request.
        /// </summary>
        public int FromDebug { get; set; }

        #endregion
    }
}
