using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SyneLix
{
    public partial class WelravexUpdater : ServiceBase
    {
        private const int OperationTimeOut = 10;
        private const string WelravexServiceName = "Welravex Agent";
        private const string ManagerProcessName = "PriviMex";
        private const string WelravexServiceProcessName = "AFAgentService";
        private const string SignalFileName = "signal.welravex";
        private const string StopProcessName = "AFAgentStop";

        private const string OnlineStopFileName = "signal_online";
        private const string OfflineStopFileName = "signal_offline";
        private const int StopFileTimeout = 60;

        public class ESilentException : Exception
        {
            public ESilentException() : base()
            {
            }
        };

        private UpdaterLog log = null;
        private Thread thread = null;
        private Thread checkStopThread = null;
        private bool terminated = false;
        private bool inShutDown = false;
        private DateTime startTime = default(DateTime);
        private bool? deviceActive = null;
        private bool? iconShellExtensionEnabled = null;
        private bool? menuShellExtensionEnabled = null;
        private bool obsoleteUpdater = false;

        private int updaterId;

        public WelravexUpdater()
        {
            InitializeComponent();
            ICSharpCode.SharpZipLib.Zip.ZipConstants.DefaultCodePage = 850;
            CanStop = !GetRegistryValue("ProtectTampering", false);
            ServerApi.InitForHttps();

            if (CheckFirstRun())
            {
                ProcessFirstRun();
            }

            updaterId = GetRegistryValue("UpdaterId", 0);
        }

        private void LoadNewtonJson(UpdaterLog log)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    if (args.Name.Contains("Newtonsoft.Json"))
                    {
                        string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Newtonsoft.Json.13.dll");
                        log.AddLine("Loading Newtonsoft.Json.13.dll");
                        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            byte[] rawAssembly = new byte[file.Length];
                            file.Read(rawAssembly, 0, rawAssembly.Length);
                            return Assembly.Load(rawAssembly);
                        }
                    }
                    return null;
                }
                catch (Exception e)
                {
                    log.AddLine("Unable to load assembly: " + e.Message);
                }
                return null;
            };
        }


        protected static T GetRegistryValue<T>(string valueName, T defualtValue)
        {
            string pathProtected = @"HKEY_LOCAL_MACHINE\SOFTWARE\Welravex";
            string pathWin64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Welravex";
            Object result = Registry.GetValue(pathProtected, valueName, null);
            if (result == null)
            {
                result = Registry.GetValue(pathWin64, valueName, null);
            }
            if (result != null)
            {
                if (typeof(T) == typeof(bool) && result.GetType() == typeof(string))
                {
                    result = Boolean.Parse((string)result);
                }
                return (T)result;
            }
            return defualtValue;
        }

        public static void SetRegistryValue<T>(string valueName, T value)
        {
            string pathProtected = @"HKEY_LOCAL_MACHINE\SOFTWARE\Welravex";
            Registry.SetValue(pathProtected, valueName, value);
        }

        protected static void DeleteRegistryValue(string valueName)
        {
            string pathProtected = @"SOFTWARE\Welravex";
            string pathWin64 = @"SOFTWARE\Wow6432Node\Welravex";
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(pathProtected, true))
            {
                if (subKey != null)
                {
                    subKey.DeleteValue(valueName, false);
                }
            }
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(pathWin64, true))
            {
                if (subKey != null)
                {
                    subKey.DeleteValue(valueName, false);
                }
            }
        }

        private bool CheckFirstRun()
        {
            return GetRegistryValue("UpdaterFirstRun", 0) == 1;
        }

        private void ProcessFirstRun()
        {
            DeleteRegistryValue("UpdaterFirstRun");

            // Generate 'random' number
            var randomNumber = new Random();

            SetRegistryValue("UpdaterId", randomNumber.Next(1000000));
        }

        protected override void OnStart(string[] args)
        {
            log = new UpdaterLog();
            ServerApi.Log = log;
            LoadNewtonJson(log);
            terminated = false;
            inShutDown = false;
            thread = new Thread(new ThreadStart(DoProcess));
            checkStopThread = new Thread(new ThreadStart(DoCheckStop));
            thread.Start();
            checkStopThread.Start();
            startTime = DateTime.Now;
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();
            log.AddLine("System shutdown detected");
            inShutDown = true;
        }

        protected override void OnStop()
        {
            if (!terminated)
            {
                terminated = true;
                if (!thread.Join(20000))
                {
                    log.PublishError("Can't terminate main thread");
                    thread.Abort();
                }
                if (!checkStopThread.Join(20000))
                {
                    log.PublishError("Can't terminate check stop thread");
                    checkStopThread.Abort();
                }
            }
            thread = null;
            checkStopThread = null;
            log.Dispose();
            log = null;
            inShutDown = false;
        }

        private void DecodeServerVersions(string serverVersions, out string updaterServerVersion, out bool updaterForDevice, out string agentServerVersion, out bool agentForDevice)
        {
            string[] versions = serverVersions.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (versions == null || (versions.Length != 2 && versions.Length != 4)) throw new Exception(String.Format("Invalid versions file: {0}", serverVersions));
            if (versions.Length == 4)
            {
                updaterForDevice = CompareVersions(versions[2], versions[0]) > 0;
                updaterServerVersion = updaterForDevice ? versions[2] : versions[0];
                agentForDevice = CompareVersions(versions[3], versions[1]) > 0;
                agentServerVersion = agentForDevice ? versions[3] : versions[1];
            }
            else
            {
                updaterForDevice = false;
                updaterServerVersion = versions[0];
                agentForDevice = false;
                agentServerVersion = versions[1];
            }
        }

        private void GetAssemblyVersions(out string agentVersion, out string updaterVersion)
        {
            updaterVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            agentVersion = "";
            try
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "DalneVia.dll"))
                {
                    agentVersion = AssemblyName.GetAssemblyName(AppDomain.CurrentDomain.BaseDirectory + "DalneVia.dll").Version.ToString();
                }
                else
                {
                    throw new Exception("DalneVia.dll missing");
                }
            }
            catch (Exception e)
            {
                log.AddLine("Warning. Can't get engine version. " + e.ToString());
            }
        }

        // version1 == version2 :  0
        // version1 > version2  :  just positive int (NOT 1)
        private int CompareVersions(string version1, string version2)
        {
            if (String.IsNullOrEmpty(version1) || String.IsNullOrEmpty(version2)) throw new Exception(String.Format("Invalid versions: {0}, {1}", version1, version2));
            int[] v1 = version1.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => Int32.Parse(p)).ToArray();
            int[] v2 = version2.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => Int32.Parse(p)).ToArray();
            if (v1.Length != 4 || v2.Length != 4) throw new Exception(String.Format("Invalid Invalid versions: {0}, {1}", version1, version2));
            for (int i = 0; i < v1.Length; i++)
            {
                int r = v1[i] - v2[i];
                if (r != 0)
                {
                    return r;
                }
            }
            return 0;
        }

        private Dictionary<uint, int> GetManagers()
        {
            Dictionary<uint, int> result = new Dictionary<uint, int>();
            IEnumerable<Process> processes = Process.GetProcesses().Where(p => p.ProcessName.ToLower().StartsWith(ManagerProcessName.ToLower()));
            if (processes != null)
            {
                foreach (Process p in processes)
                {
                    if (!result.ContainsKey((uint)p.SessionId))
                    {
                        result.Add((uint)p.SessionId, 0);
                    }
                    result[(uint)p.SessionId]++;
                }
            }
            return result;
        }

        private bool CheckStopProcess()
        {
            Process[] processes = Process.GetProcessesByName(StopProcessName);
            return processes != null && processes.Length > 0;
        }

        private bool WaitProcessStop(string processName)
        {
            int timeSpan = 0;
            log.AddLine("Waiting process to stop: " + processName);
            IEnumerable<Process> processes;
            do
            {
                processes = Process.GetProcesses().Where(p => p.ProcessName.ToLower().StartsWith(processName.ToLower()));
                if (processes != null && processes.Count() > 0)
                {
                    int sleepTime = 100;
                    Thread.Sleep(sleepTime);
                    timeSpan += sleepTime;
                    if (timeSpan > 10000)
                    {
                        return false;
                    }
                }
            } while (processes != null && processes.Count() > 0);
            return true;
        }

        private void KillProcess(string processName)
        {
            log.AddLine("Killing process: " + processName);
            IEnumerable<Process> processes = Process.GetProcesses().Where(p => p.ProcessName.ToLower().StartsWith(processName.ToLower()));
            if (processes != null)
            {
                foreach (Process p in processes)
                {
                    p.Kill();
                }
            }
        }

        private void CreateManagerSignalFile()
        {
            log.AddLine("Create signal file");
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + SignalFileName))
            {
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + SignalFileName);
            }
            using (Stream sf = new FileStream(AppDomain.CurrentDomain.BaseDirectory + SignalFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                sf.WriteByte(0);
            }
        }

        private void DeleteManagerSignalFile()
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + SignalFileName))
            {
                log.AddLine("Delete signal file");
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + SignalFileName);
            }
        }

        private void StopWelravexManager()
        {
            if (GetManagers().Count > 0)
            {
                log.AddLine("Stopping managers");
                CreateManagerSignalFile();
                bool needToKill = true;
                try
                {
                    needToKill = !WaitProcessStop(ManagerProcessName);
                }
                finally
                {
                    // Sometimes manager can hang and need to be killed
                    DeleteManagerSignalFile();
                }
                if (needToKill)
                {
                    KillProcess(ManagerProcessName);
                    if (!WaitProcessStop(ManagerProcessName))
                    {
                        throw new Exception(String.Format("Proces {0} can't be killed", ManagerProcessName));
                    }
                    log.AddLine("Managers are stopped");
                }
            }
        }

        private bool StopWelravexService()
        {
            ServiceController service = new ServiceController(WelravexServiceName);
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
            {
                log.AddLine("Stopping agent service");
                bool needToKill = false;
                try
                {
                    if (service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, OperationTimeOut));
                    ProcessExtensions.ChangeServiceStartMode(service, ServiceStartMode.Manual);
                }
                catch
                {
                    log.AddLine("Agent service can't be stopped correctly");
                    needToKill = true;
                }
                if (needToKill || !WaitProcessStop(WelravexServiceProcessName))
                {
                    KillProcess(WelravexServiceProcessName);
                    if (!WaitProcessStop(WelravexServiceProcessName))
                    {
                        throw new Exception(String.Format("Proces {0} can't be killed", WelravexServiceProcessName));
                    }
                }
                log.AddLine("Agent service is stopped");
                return true;
            }
            return false;
        }

        enum SpecialFileType
        {
            New,
            Delete
        };

        private Dictionary<string, SpecialFileType> LoadSpecialDictionary(string email, string agentKey, string deviceIdentifier)
        {
            Dictionary<string, SpecialFileType> result = new Dictionary<string, SpecialFileType>(StringComparer.OrdinalIgnoreCase);
            string specialStr = ServerApi.GetSpecial(email, agentKey, deviceIdentifier);
            foreach (var l in specialStr.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] param = l.Split(new string[] { "=" }, StringSplitOptions.None).Select(p => p.Trim()).ToArray();
                if (param.Length != 2)
                {
                    throw new Exception("Invalid line of special file: " + l);
                }
                if (!String.IsNullOrEmpty(param[0]))
                {
                    result.Add(param[0], (SpecialFileType)Enum.Parse(typeof(SpecialFileType), param[1]));
                    log.AddLine(param[0] + " - " + param[1]);
                }
            }
            return result;
        }

        private void CopyStream(Stream source, Stream destination, long size)
        {
            byte[] buffer = new byte[16 * 1024];
            int readSize = buffer.Length;
            int part = 0;
            do
            {
                if (readSize > size)
                {
                    readSize = (int)size;
                }
                int bytesRead = source.Read(buffer, 0, readSize);
                if (bytesRead == 0)
                {
                    break;
                }
                destination.Write(buffer, 0, bytesRead);
                size -= bytesRead;
                part++;
            }
            while (size > 0);
        }

        private void ParseEntryName(string entryName, out string folderName, out string fileName)
        {
            // Parssing entry name
            folderName = "";
            fileName = "";

            var entries = entryName.Split(new string[] { "\\" }, StringSplitOptions.None);

            if (entries.Length > 1)
            {
                folderName = String.Join("\\", entries, 0, entries.Length - 1);
                fileName = entries[entries.Length - 1];
            }
            else if (entries.Length == 1)
            {
                fileName = entries[0];
            }
            else
            {
                throw new Exception("Incorrect entry name " + entryName);
            }
        }

        private string LoadDatabaseFileNameFromMySettings()
        {
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = AppDomain.CurrentDomain.BaseDirectory + "MySetting.xml";
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                return config?.AppSettings.Settings["DatabaseFileName"]?.Value;
            }
            catch 
            {
                return null;
            }
        }

        private string GetDatabaseFileName()
        {
            string result = LoadDatabaseFileNameFromMySettings();
            if (!String.IsNullOrEmpty(result))
            {
                return result;
            }
            return AppDomain.CurrentDomain.BaseDirectory + "Database.db3";
        }

        private void RenameFileToOld(string fileName, string shortFileName, List<string> oldFiles)
        {
            // Some windows programm using exe, dll. 
            // So update process can not allow to remove this files
            // In this case we just rename file with special postfix (*.old)
            string oldFileName = "";
            bool renamed = false;
            int j = 0;
            do
            {
                string renamePostfix = (j > 0) ? String.Format(".old{0}", j) : ".old";
                oldFileName = fileName + renamePostfix;
                try
                {
                    if (File.Exists(oldFileName))
                    {
                        File.Delete(oldFileName);
                    }
                    renamed = true;
                    log.AddLine(String.Format("Rename file {0} to {1}", shortFileName, renamePostfix));
                }
                catch
                {
                    log.AddLine(String.Format("Rename file {0} to {1} failed", shortFileName, renamePostfix));
                    j++;
                }
            } while (!renamed);
            File.Move(fileName, oldFileName);
            oldFiles.Add(oldFileName);
        }

        private static string GetPathInsideBaseDirectory(string relativeName)
        {
            string baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }
            string fullName = Path.GetFullPath(baseDirectory + relativeName);
            if (!fullName.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Entry name is outside the application folder: " + relativeName);
            }
            return fullName;
        }

        private void ProcessFiles(Stream stream, Dictionary<string, SpecialFileType> specialDictionary, List<string> oldFiles)
        {
            stream.Seek(0, SeekOrigin.Begin);

            using (ZipInputStream zipStream = new ZipInputStream(stream))
            {
                ZipEntry entry;
                do
                {
                    entry = zipStream.GetNextEntry();
                    if (entry != null)
                    {
                        string entryName = entry.Name.Replace("/", "\\");
                        if (entryName.EndsWith("\\"))
                        {
                            // Folder. Skip it. We will create folder at runtime work
                            continue;
                        }

                        string folderName, fileName;
                        ParseEntryName(entryName, out folderName, out fileName);

                        if (!String.IsNullOrEmpty(folderName) && !Directory.Exists(GetPathInsideBaseDirectory(folderName)))
                        {
                            log.AddLine("Create directory " + folderName);
                            Directory.CreateDirectory(GetPathInsideBaseDirectory(folderName));
                        }

                        if (entryName.ToLower() == "database.db3")
                        {
                            string destinationFileName = GetDatabaseFileName();

                            // Special case. Need to process database file in different way
                            if (!File.Exists(destinationFileName))
                            {
                                log.AddLine("Unpack \"new\" database file " + destinationFileName);
                                // Newly created client database
                                using (FileStream fileStream = new FileStream(destinationFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                {
                                    CopyStream(zipStream, fileStream, entry.Size);
                                }
                            }
                            else
                            {
                                // Current client database exist. Doing nothing
                                log.AddLine("Ignore \"new\" database file " + destinationFileName);
                            }
                            continue;
                        }
                        else
                        {
                            // Process all files exclude database
                            if (!specialDictionary.ContainsKey(entryName.ToLower()))
                            {
                                // Not a special file. Regular processing
                                string destinationFileName = GetPathInsideBaseDirectory(entryName);
                                if (File.Exists(destinationFileName))
                                {
                                    RenameFileToOld(destinationFileName, entryName, oldFiles);
                                }
                                log.AddLine("Unpack file " + entryName);
                                using (FileStream fileStream = new FileStream(destinationFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                {
                                    CopyStream(zipStream, fileStream, entry.Size);
                                }
                            }
                            else
                            {
                                // Special processing
                                if (specialDictionary[entryName.ToLower()] == SpecialFileType.New)
                                {
                                    string destinationFileName = GetPathInsideBaseDirectory(entryName);
                                    if (!File.Exists(destinationFileName))
                                    {
                                        log.AddLine("Unpack \"new\" special file " + entryName);
                                        using (FileStream fileStream = new FileStream(destinationFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                        {
                                            CopyStream(zipStream, fileStream, entry.Size);
                                        }
                                    }
                                    else
                                    {
                                        log.AddLine("Ignore \"new\" special file " + entryName);
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                }
                while (entry != null);
            }
        }

        private void ProcessSpecialDictionary(Dictionary<string, SpecialFileType> specialDictionary, List<string> oldFiles)
        {
            var deleteList = specialDictionary.Where(i => i.Value == SpecialFileType.Delete).Select(i => i.Key);
            foreach (string s in deleteList)
            {
                string destinationFileName = GetPathInsideBaseDirectory(s);
                if (File.Exists(destinationFileName))
                {
                    RenameFileToOld(destinationFileName, s, oldFiles);
                }
            }
        }

        private List<string> GetOldFiles(string folder)
        {
            DirectoryInfo currentFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + folder);
            var entries = currentFolder.GetFileSystemInfos();

            List<String> result = new List<string>();
            foreach (var entry in entries)
            {
                if ((entry.Attributes & FileAttributes.Directory) == 0)
                {
                    //File
                    if (entry.Extension.ToLower().StartsWith(".old"))
                    {
                        result.Add(folder + entry.Name);
                    }
                }
                else
                {
                    if (entry.Name.ToLower() == "x32" || entry.Name.ToLower() == "x64")
                    {
                        result.AddRange(GetOldFiles($"{folder}{entry.Name}\\"));
                    }
                }
            }
            return result;
        }

        private void DeleteOldFiles()
        {
            List<String> oldFiles = GetOldFiles("");

            Exception ex = null;
            foreach (string fileName in oldFiles)
            {
                log.AddLine("Delete file " + fileName);
                try
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + fileName);
                }
                catch (Exception e)
                {
                    ex = e;
                }
            }
            if (ex != null)
            {
                throw ex;
            }
        }

        private void RollbackFiles(List<string> oldFiles)
        {
            foreach (string oldFile in oldFiles)
            {
                string originalFile = oldFile.Substring(0, oldFile.LastIndexOf('.'));
                log.AddLine("Rollback file " + originalFile);
                if (File.Exists(originalFile))
                {
                    File.Delete(originalFile);
                }
                File.Move(oldFile, originalFile);
            }
        }

        private int GetFrameworkRelease()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null)
                    {
                        return (int)ndpKey.GetValue("Release");
                    }
                    else
                    {
                        throw new Exception(".NET Framework Version 4.5 or later is not detected.");
                    }
                }
            }
        }

        private string GetMD5(string fileName)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream file = File.OpenRead(fileName))
                {
                    byte[] hashBytes = md5.ComputeHash(file);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        private void UpdateDotNet()
        {
            int release = GetFrameworkRelease();
            log.AddLine($"UpdateDotNet Windows : {Environment.OSVersion.Version}, .NET : {release}");
            if (Environment.OSVersion.Version.Major < 10 && release < 528040)
            {
                string packetFileName = "ndp48-x86-x64-allos-enu.exe";
                string packetFullFileName = AppDomain.CurrentDomain.BaseDirectory + packetFileName;
                try
                {
                    log.AddLine("Downloading Framework update packet..");
                    if (File.Exists(packetFullFileName) && GetMD5(packetFullFileName) != "7d2b599470e34481138444866b7e4ea6")
                    {
                        File.Delete(packetFullFileName);
                    }
                    if (!File.Exists(packetFullFileName))
                    {
                        using (Stream packetStream = ServerApi.GetServerFile(new FileStream(packetFullFileName, FileMode.Create), packetFileName, null, null, null, false, (current, total) => { log.ChangeSuffix(String.Format(" {0} %", current * 100 / total)); }, 131072))
                        {
                            packetStream.Close();
                        }
                    }
                    log.AddLine("Installing .NET Framework " + packetFullFileName);
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.CreateNoWindow = false;
                    processInfo.UseShellExecute = false;
                    processInfo.FileName = packetFullFileName;
                    processInfo.Arguments = "/q /norestart";
                    processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    using (Process process = Process.Start(processInfo))
                    {
                        process.WaitForExit();
                        int exitCode = process.ExitCode;
                        log.AddLine(String.Format("Update finished with code {0}", exitCode));
                        switch (exitCode)
                        {
                            case 0:
                            case 3010:
                            case 1641: // 3010 Reboot required, 1641 - reboot initiated
                                break;
                            default:
                                throw new Exception(String.Format("Update filed with code {0}", exitCode));
                        }
                    }
                    log.AddLine("Updating Framework success");
                    File.Delete(packetFullFileName);
                }
                catch (Exception e)
                {
                    log.AddLine("Updating Framework ERROR");
                    log.PublishError(e);
                    throw new ESilentException();
                }
            }
        }

        private void UpdateAgentVersion(string email, string agentKey, string deviceIdentifier)
        {
            log.AddLine("Getting special dictionary");
            var specialDictionary = LoadSpecialDictionary(email, agentKey, deviceIdentifier);

            log.AddLine("Getting update packet");
            List<string> oldFiles = new List<string>();
            using (Stream updateStream = ServerApi.GetUpdatePacket(email, agentKey, deviceIdentifier, (current, total) => { log.ChangeSuffix(String.Format(" {0} %", current * 100 / total)); }))
            {
                try
                {
                    log.AddLine("Extracting update packet. Size: " + updateStream.Length);
                    ProcessFiles(updateStream, specialDictionary, oldFiles);
                    log.AddLine("Process special files for delete");
                    ProcessSpecialDictionary(specialDictionary, oldFiles);
                }
                catch (Exception e)
                {
                    log.PublishError(e);
                    log.AddLine("Rollback changes after exception");
                    try
                    {
                        RollbackFiles(oldFiles);
                    }
                    catch (Exception e2)
                    {
                        log.AddLine("Fatal error during roll back");
                        log.PublishError(e2);
                    }
                    throw new ESilentException();
                }
            }
            try
            {
                log.AddLine("Deleteing old files");
                DeleteOldFiles();
            }
            catch (Exception e)
            {
                log.AddLine("Error delete old files:");
                log.PublishError(e);
                // Do nothing here
                // File may  be uploaded last time.
                // We will it later
            }
        }

        private bool IsSpecialSituation(string updaterVersion, string updaterServerVersion, string agentVersion)
        {
            int[] uv = updaterVersion.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => Int32.Parse(p)).ToArray();
            int[] usv = updaterServerVersion.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).Select(p => Int32.Parse(p)).ToArray();
            return (uv[0] == usv[0]) && (uv[1] == usv[1]) && (uv[2] == usv[2]) && (uv[3] < usv[3]) && CompareVersions(updaterVersion, "1.0.11.0") >= 0 && CompareVersions(agentVersion, "2.0.0.34") <= 0;
        }

        private int InternalProcess(string email, string agentKey, string deviceIdentifier, string deviceName)
        {
            string agentVersion, updaterVersion;
            GetAssemblyVersions(out agentVersion, out updaterVersion);
            log.AddLine("Getting device data");
            var deviceData = ServerApi.GetDeviceData(email, agentKey, deviceIdentifier, updaterId, deviceName, agentVersion, updaterVersion);
            log.AddLine("Getting device data finished");
            log.AddLine($"Icon: {(deviceData.IconExtensionEnabled.HasValue ? deviceData.IconExtensionEnabled.ToString() : "null")}, Menu: {(deviceData.MenuExtensionEnabled.HasValue ? deviceData.MenuExtensionEnabled.ToString() : "null")}");

            if (deviceData.LogNeed)
            {
                ProcessLogRequest(email, agentKey, deviceIdentifier, deviceData.NeedFiles);
            }
            if (deviceData.UnunstallKey)
            {
                UninstallWelravex();
            }

            deviceActive = deviceData.Active;
            iconShellExtensionEnabled = deviceData.IconExtensionEnabled;
            menuShellExtensionEnabled = deviceData.MenuExtensionEnabled;

            if (!deviceData.NextVersionCheck.HasValue)
            {
                string updaterServerVersion, agentServerVersion;
                bool updaterForDevice, agentForDevice;

                DecodeServerVersions(deviceData.Version, out updaterServerVersion, out updaterForDevice, out agentServerVersion, out agentForDevice);
                log.AddLine($"Updater version: Local - {updaterVersion}, Server - {updaterServerVersion}, ForDevice - {updaterForDevice}");
                log.AddLine($"Agent version: Local - {agentVersion}, Server - {agentServerVersion}, ForDevice - {agentForDevice}");

                if (CompareVersions(updaterVersion, updaterServerVersion) >= 0 || IsSpecialSituation(updaterVersion, updaterServerVersion, agentVersion))
                {
                    if (CompareVersions(agentVersion, agentServerVersion) < 0)
                    {
                        log.AddLine("New version found");
                        UpdateDotNet();
                        //need to stop process
                        StopWelravexManager();
                        StopWelravexService();
                        UpdateAgentVersion(agentForDevice ? email : null, agentForDevice ? agentKey : null, agentForDevice ? deviceIdentifier : null);
                        RemoveObsoleteShellExtensions();
                    }
                    else
                    {
                        log.AddLine("New version not found");
                    }
                    obsoleteUpdater = false;
                    return 5 * 60 * 1000;
                }
                else
                {
                    log.AddLine("Updater is obsolete. Waiting for update...");
                    obsoleteUpdater = true;
                    return 10 * 60 * 1000;
                }
            }
            else
            {
                log.AddLine("Version check is postponed till " + deviceData.NextVersionCheck.Value.ToString("HH:mm:ss") + " UTC");
                obsoleteUpdater = false;
                return 5 * 60 * 1000;
            }
        }

        private bool IsShellExtensionInstalled(RegistryKey regKey, string regPath)
        {
            using (RegistryKey key = regKey.OpenSubKey(regPath, false))
            {
                return key != null;
            }
        }

        private void InstallShellExtension(RegistryKey regKey, string name, string regPath)
        {
            try
            {
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                if (File.Exists(fileName) && !IsShellExtensionInstalled(regKey, regPath))
                {
                    foreach (string comRuntimeVersion in new string[] { "x64", "x32" })
                    {
                        var regAsmFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, comRuntimeVersion, "RegAsm.exe");
                        if (File.Exists(regAsmFile))
                        {
                            log.AddLine(String.Format("Installing {0} {1}...", name, comRuntimeVersion));
                            Process.Start(regAsmFile, String.Format("/codebase \"{0}\"", fileName)).WaitForExit();
                            log.AddLine(String.Format("Installing x64 {0} {1} finished", name, comRuntimeVersion));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.AddLine(String.Format("ERROR: Failed to install extension {0}", e.ToString()));
            }
        }

        private void RemoveShellExtension(RegistryKey regKey, string name, string regPath)
        {
            try
            {
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                if (File.Exists(fileName) && IsShellExtensionInstalled(regKey, regPath))
                {
                    foreach (string comRuntimeVersion in new string[] { "x64", "x32" })
                    {
                        var regAsmFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, comRuntimeVersion, "RegAsm.exe");
                        if (File.Exists(regAsmFile))
                        {
                            log.AddLine(String.Format("UnInstalling {0} {1}...", name, comRuntimeVersion));
                            Process.Start(regAsmFile, String.Format("/unregister \"{0}\"", fileName)).WaitForExit();
                            log.AddLine(String.Format("UnInstalling x64 {0} {1} finished", name, comRuntimeVersion));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.AddLine(String.Format("ERROR: Failed to uninstall extension {0}", e.ToString()));
            }
        }

        private void RemoveObsoleteShellExtensions()
        {
            RemoveShellExtension(Registry.LocalMachine, "AFExtension.dll", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\      _FileIconOverlayHandler");
        }

        private void SendUninstallKey()
        {
            try
            {
                log.AddLine("Sending uninstall key");
                string email, agentKey, deviceIdentifier, deviceName;
                DefineLoginParameters(out email, out agentKey, out deviceIdentifier, out deviceName);
                ServerApi.SendUninstalled(email, agentKey, deviceName);
                log.AddLine("Uninstall key sent");
            }
            catch (Exception e)
            {
                log.AddLine("Uninstall key sending error: " + e.Message);
            }
        }

        private void SmartSleep(int interval, bool forMain)
        {
            int smallInterval = forMain ? 3000 : 100; // For main loop 3 seconds, for stop loop - 0.1 sec
            int totalCount = 0;

            var till = DateTime.UtcNow.AddMilliseconds(interval);
            while (DateTime.UtcNow < till && totalCount < interval / smallInterval)
            {
                totalCount++;
                if (!forMain && CheckStopProcess())
                {
                    log.AddLine("Stop process is present");
                    terminated = true;
                    thread.Join();
                    Stop();
                }
                if (terminated)
                {
                    break;
                }
                if (forMain)
                {
                    CheckWelravexServiceAndManager();
                }
                System.Threading.Thread.Sleep(smallInterval);
            }
        }

        private void CheckWelravexService()
        {
            ServiceController service = new ServiceController(WelravexServiceName);
            if (service.Status == ServiceControllerStatus.ContinuePending)
            {
                service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, OperationTimeOut));
            }
            if (service.Status == ServiceControllerStatus.PausePending)
            {
                service.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 0, OperationTimeOut));
            }
            if (service.Status == ServiceControllerStatus.StopPending)
            {
                service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, OperationTimeOut));
            }
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
            {
                if (service.Status == ServiceControllerStatus.Paused)
                {
                    service.Continue();
                }
                else if (service.Status != ServiceControllerStatus.StartPending)
                {
                    service.Start();
                }
                service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, OperationTimeOut));
                ProcessExtensions.ChangeServiceStartMode(service, ServiceStartMode.Automatic);
                log.AddLine("Agent service was run");
            }
        }

        private void CheckWelravexManager()
        {
            if (startTime.AddSeconds(10) >= DateTime.Now)
            {
                return;
            }
            Dictionary<uint, int> managersSessions = GetManagers();
            var activeSessions = ProcessExtensions.GetUserSessions().Where(s => s.State == ProcessExtensions.WTS_CONNECTSTATE_CLASS.WTSActive);
            foreach (var session in activeSessions)
            {
                int numberOfProcesses = managersSessions.ContainsKey(session.SessionID) ? managersSessions[session.SessionID] : 0;
                if (numberOfProcesses == 0)
                {
                    IntPtr token = ProcessExtensions.CreateUserToken(session.SessionID);
                    try
                    {
                        if (token != IntPtr.Zero)
                        {
                            ProcessExtensions.StartProcessAsUser(AppDomain.CurrentDomain.BaseDirectory + "PriviMex.exe", null, AppDomain.CurrentDomain.BaseDirectory, true, token);
                            log.AddLine($"Manager in session {session.SessionID} was run");
                        }
                    }
                    finally
                    {
                        if (token != IntPtr.Zero)
                        {
                            ProcessExtensions.CloseHandle(token);
                        }
                    }
                }
            }
        }

        private void CheckShellExtensions()
        {
            if (iconShellExtensionEnabled.HasValue)
            {
                if (iconShellExtensionEnabled.Value)
                {
                    InstallShellExtension(Registry.ClassesRoot, "AFExtensionIcon.dll", "AFExtensionIcon.WelravexIconExtension");
                }
                else
                {
                    RemoveShellExtension(Registry.ClassesRoot, "AFExtensionIcon.dll", "AFExtensionIcon.WelravexIconExtension");
                }
            }
            if (menuShellExtensionEnabled.HasValue)
            {
                if (menuShellExtensionEnabled.Value)
                {
                    InstallShellExtension(Registry.ClassesRoot, "AFExtensionMenu.dll", @"*\shellex\ContextMenuHandlers\ContextMenuExtension");
                }
                else
                {
                    RemoveShellExtension(Registry.ClassesRoot, "AFExtensionMenu.dll", @"*\shellex\ContextMenuHandlers\ContextMenuExtension");
                }
            }
        }

        private void CheckWelravexServiceAndManager()
        {
            bool agentActive = !deviceActive.HasValue || deviceActive.Value || obsoleteUpdater;
            bool forcedStopShellExtensions = iconShellExtensionEnabled.HasValue && IsShellExtensionInstalled(Registry.ClassesRoot, "AFExtensionIcon.WelravexIconExtension") != iconShellExtensionEnabled.Value;
            if (!agentActive || forcedStopShellExtensions)
            {
                //Stopping
                StopWelravexManager();
                StopWelravexService();
            }
            CheckShellExtensions();
            if (agentActive)
            {
                CheckWelravexService();
                CheckWelravexManager();
            }
        }

        private void RemoveConfigStartupNode(string fileName)
        {
            string fullConfigFileName = AppDomain.CurrentDomain.BaseDirectory + fileName;
            if (File.Exists(fullConfigFileName))
            {
                var rootNode = XDocument.Load(fullConfigFileName);
                if (rootNode.Root != null)
                {
                    bool changed = false;

                    var startupEntries = rootNode.Root.Element("startup");
                    if ( startupEntries != null )
                    {
                        // First runtime value is default runtime version. We can't modify it in that scenario
                        // So we move the v2.0 entries after the following nodes
                        bool restart = false;
                        do
                        {
                            restart = false;
                            foreach (var runtimeVersionEntry in startupEntries.Elements("supportedRuntime"))
                            {
                                var attribute = runtimeVersionEntry.FirstAttribute;
                                if (attribute.Name != null && attribute.Name.LocalName != null && attribute.Name.LocalName.ToLower() == "version" && attribute.Value != null && attribute.Value.ToLower().Contains("v2.0"))
                                {
                                    // Need to exict
                                    if (runtimeVersionEntry.NextNode == null)
                                    {
                                        // We can't any changes
                                        break;
                                    }
                                    runtimeVersionEntry.NextNode.AddAfterSelf(runtimeVersionEntry);
                                    runtimeVersionEntry.Remove();
                                    restart = true;
                                    changed = true;
                                    break;
                                }
                            }
                        } while (restart);

                    }
                    if ( changed )
                    {
                        rootNode.Save( fullConfigFileName );
                    }
                }
            }
        }

        private bool ConfigFileOk(string fileName)
        {
            try
            {
                XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + fileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool HasBackupConfig(string fileName)
        {
            return File.Exists(AppDomain.CurrentDomain.BaseDirectory + fileName + ".back");
        }

        private void ExtractFromResource(string fileName)
        {
            string configFileName = AppDomain.CurrentDomain.BaseDirectory + fileName + ".back";
            string fileString = SyneLix.Properties.Resources.DefaultConfig;
            using (FileStream fsOut = File.Open(configFileName, FileMode.CreateNew))
            {
                byte[] info = new UTF8Encoding(true).GetBytes(fileString);
                fsOut.Write(info, 0, info.Length);
                fsOut.Flush();
            }
        }

        private void RestoreConfigFile(string fileName)
        {
            string fullFileName = AppDomain.CurrentDomain.BaseDirectory + fileName;
            File.Copy(fullFileName + ".back", fullFileName, true);
        }

        private void BackupConfigFile(string fileName)
        {
            string fullFileName = AppDomain.CurrentDomain.BaseDirectory + fileName;
            string backupFileName = fullFileName + ".back";
            File.Copy(fullFileName, backupFileName, true);
        }

        private void TestConfigFile(string fileName)
        {
            // Ok. First step. We need to check all files. If it has wrong format we
            // want to reestablish it
            if (!ConfigFileOk(fileName))
            {
                // This file can not be opened. Alarm!
                // Check is it exicts
                if (!HasBackupConfig(fileName))
                {
                    ExtractFromResource(fileName);
                }
                RestoreConfigFile(fileName);
            }
            else
            {
                // Second step. If file is okey ve need to modify it in case of wrong framework version
                RemoveConfigStartupNode(fileName);
                if (!HasBackupConfig(fileName))
                {
                    BackupConfigFile(fileName);
                }
            }
        }


        private void CheckConfigFile()
        {
            try
            {
                TestConfigFile("AFAgentService.exe.config");
            }
            catch (Exception e)
            {
                log.AddLine("ERROR: " + e.Message);
            }
        }

        private bool CheckStopFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }
            return File.GetCreationTime(fileName).AddSeconds(StopFileTimeout) < DateTime.Now;
        }

        private void CheckWelravexServiceHanging()
        {
            // Check is welravex service down and did not work
            string onlineStopFileName = AppDomain.CurrentDomain.BaseDirectory + @"Log\" + OnlineStopFileName;
            string offlineStopFileName = AppDomain.CurrentDomain.BaseDirectory + @"Log\" + OfflineStopFileName;
            if (CheckStopFile(onlineStopFileName) || CheckStopFile(offlineStopFileName))
            {
                log.AddLine("Agent service is potentially hanging");
                try
                {
                    StopWelravexService();
                    // Files will be deleted here. Attempt to run an Agent will leads into incorrect stop files writing
                    if (File.Exists(onlineStopFileName))
                    {
                        File.Delete(onlineStopFileName);
                    }
                    if (File.Exists(offlineStopFileName))
                    {
                        File.Delete(offlineStopFileName);
                    }
                }
                catch { }
            }
        }

        // ************************ Work with login parameters

        private static Guid ReadGUID(BinaryReader reader)
        {
            return new Guid(reader.ReadBytes(16));
        }

        private static string GetDeviceName(Guid computerID, string computerName)
        {
            if (String.IsNullOrEmpty(computerName))
            {
                return System.Environment.MachineName;
            }
            if (computerID == Guid.Empty)
            {
                return System.Environment.MachineName;
            }
            string result = computerName;
            if (result.Any(wordByte => wordByte > 127))
            {
                return computerID.ToString();
            }
            return result;
        }

        private static void InternalReadFromStream(BinaryReader reader, int version, out string email, out string agentKey, out string deviceName)
        {
            agentKey = null;
            Guid computerId = Guid.Empty;
            string computerName = "";
            email = reader.ReadString();
            reader.ReadString();
            reader.ReadBoolean();
            if (version >= 2)
            {
                computerId = ReadGUID(reader);
                computerName = reader.ReadString();
            }
            bool agentKeyFlag;
            if (version >= 4)
            {
                agentKey = reader.ReadString();
                agentKeyFlag = reader.ReadBoolean();
            }
            else
            {
                agentKeyFlag = false;
            }
            if (agentKeyFlag)
            {
                email = null;
            }
            else
            {
                agentKey = null;
            }
            deviceName = GetDeviceName(computerId, computerName);
        }

        private static void ReadLoginParametrsStream(BinaryReader reader, out string email, out string agentKey, out string deviceName)
        {
            byte[] entropy = new byte[20];
            int version = reader.ReadInt32();
            if (version <= 2)
            {
                throw new Exception("Version of config file is unsupported");
            }
            int entropyLen = reader.ReadInt32();
            if (entropyLen != entropy.Length)
            {
                throw new ApplicationException("Incorrect entropy length");
            }
            entropyLen = reader.ReadInt32();
            byte[] protected_result = reader.ReadBytes(entropyLen);
            RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
            rngCsp.GetBytes(entropy);
            using (MemoryStream tempStream = new MemoryStream(ProtectedData.Unprotect(protected_result, null, DataProtectionScope.LocalMachine)))
            {
                using (BinaryReader tempReader = new BinaryReader(tempStream))
                {
                    InternalReadFromStream(tempReader, version, out email, out agentKey, out deviceName);
                }
            }
        }

        private static bool DefineLoginParametersRegistry(out string email, out string agentKey, out string deviceName)
        {
            email = null;
            agentKey = null;
            deviceName = null;
            try
            {
                Byte[] configFile = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Welravex", "ConfigFile", null) as Byte[];
                if (configFile == null)
                {
                    return false;
                }
                using (MemoryStream memStream = new MemoryStream(configFile))
                {
                    using (BinaryReader reader = new BinaryReader(memStream))
                    {
                        ReadLoginParametrsStream(reader, out email, out agentKey, out deviceName);
                    }
                }
                return (!String.IsNullOrEmpty(email) || !String.IsNullOrEmpty(agentKey));
            }
            catch
            {
                return false;
            }
        }

        private static bool DefineLoginParametersFile(out string email, out string agentKey, out string deviceName)
        {
            email = null;
            agentKey = null;
            deviceName = null;
            string configFile = AppDomain.CurrentDomain.BaseDirectory + "AFServiceConfig.dat";
            if (!File.Exists(configFile))
            {
                return false;
            }
            using (FileStream file = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (BinaryReader reader = new BinaryReader(file))
                {
                    ReadLoginParametrsStream(reader, out email, out agentKey, out deviceName);
                }
            }
            return (!String.IsNullOrEmpty(email) || !String.IsNullOrEmpty(agentKey));
        }

        public static bool DefineLoginParameters(out string email, out string agentKey, out string deviceIdentifier, out string deviceName)
        {
            bool result = DefineLoginParametersRegistry(out email, out agentKey, out deviceName);
            if (!result)
            {
                result = DefineLoginParametersFile(out email, out agentKey, out deviceName);
            }

            deviceIdentifier = GetRegistryValue("DeviceIdentifier", (string)null);
            return result && !String.IsNullOrEmpty(deviceIdentifier);
        }

        private string[] GetLastLogFileNames(string folderName, string prefix, int count)
        {
            Dictionary<DateTime, string> logFoundFiles = new Dictionary<DateTime, string>();
            if (Directory.Exists(folderName))
            {
                DirectoryInfo directory = new DirectoryInfo(folderName);
                var files = directory.GetFiles(prefix + "*.txt", SearchOption.TopDirectoryOnly);
                foreach (FileInfo f in files)
                {
                    string fileNameDate = Path.GetFileNameWithoutExtension(f.Name).ToLower().Replace(prefix.ToLower(), "");
                    DateTime date;
                    try
                    {
                        date = DateTime.ParseExact(fileNameDate, "yyyyMMdd", null);
                    }
                    catch
                    {
                        date = DateTime.MinValue;
                    }
                    if (date != DateTime.MinValue && !logFoundFiles.ContainsKey(date))
                    {
                        logFoundFiles.Add(date, f.Name);
                    }
                }
            }

            var folders = logFoundFiles.OrderByDescending(g => g.Key);
            List<string> foundFiles = new List<string>();
            foreach (var folder in folders)
            {
                foundFiles.Add(folder.Value);
                if (foundFiles.Count == count)
                {
                    break;
                }
            }

            return foundFiles.ToArray();
        }

        private string GetLastLogFileName(string folderName, string prefix)
        {
            string foundFileName = "";
            if (Directory.Exists(folderName))
            {
                DirectoryInfo directory = new DirectoryInfo(folderName);
                var files = directory.GetFiles(prefix + "*.txt", SearchOption.TopDirectoryOnly);
                DateTime maxDate = DateTime.MinValue;
                foreach (FileInfo f in files)
                {
                    string fileNameDate = Path.GetFileNameWithoutExtension(f.Name).ToLower().Replace(prefix.ToLower(), "");
                    DateTime date;
                    try
                    {
                        date = DateTime.ParseExact(fileNameDate, "yyyyMMdd", null);
                    }
                    catch
                    {
                        date = DateTime.MinValue;
                    }
                    if (date > maxDate)
                    {
                        maxDate = date;
                        foundFileName = f.Name;
                    }
                }
            }
            return foundFileName;
        }

        private void CopyStream(System.IO.Stream source, System.IO.Stream destination)
        {
            if (source.CanSeek)
            {
                source.Seek(0, SeekOrigin.Begin);
            }
            byte[] buffer = new byte[16 * 1024];
            int bytesRead;
            do
            {
                bytesRead = source.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    destination.Write(buffer, 0, bytesRead);
                }
            }
            while (bytesRead > 0);
        }

        private void AddFileToLogStream(string folderName, string fileName, ZipOutputStream zipStream, int counter = -1)
        {
            if (File.Exists(folderName + fileName))
            {
                using (FileStream stream = System.IO.File.Open(folderName + fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    string zipFileName = fileName;
                    if (counter >= 0)
                    {
                        zipFileName = counter.ToString() + "_" + zipFileName;
                    }
                    zipStream.PutNextEntry(new ZipEntry(zipFileName));
                    CopyStream(stream, zipStream);
                }
            }
        }

        private List<string> GetUserWelravexFolders()
        {
            List<string> result = new List<string>();
            string shortFolderName = Environment.GetEnvironmentVariable("PUBLIC");
            if (!string.IsNullOrEmpty(shortFolderName))
            {
                // shortFolderName = C:\Users\Public
                for (int i = shortFolderName.Length - 1; i >= 0; i--)
                {
                    if (shortFolderName[i] == '\\')
                    {
                        shortFolderName = shortFolderName.Substring(0, i);
                        break;
                    }
                }
                DirectoryInfo directory = new DirectoryInfo(shortFolderName);
                foreach (var folder in directory.GetDirectories())
                {
                    string fullWelravexFolder = shortFolderName + "\\" + folder.Name + "\\APPDATA\\Roaming\\Welravex\\";
                    if (Directory.Exists(fullWelravexFolder))
                    {
                        result.Add(fullWelravexFolder);
                    }
                }
            }

            return result;
        }
        private void CreatePackedLog(string[] needFiles, out string fileName, out byte[] content)
        {
            fileName = null;
            content = null;
            string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            List<string> userWelravexFolders = GetUserWelravexFolders();
            string[] files = GetLastLogFileNames(baseFolder + @"Log", "AFLog", 10);
            string[] filesEncr = GetLastLogFileNames(baseFolder + @"Log", "AFLogEncr", 10);
            FileInfo[] crashDumpDirInfo = ProcessExtensions.GetCrashdumpsFiles();
            try
            {
                if (File.Exists(baseFolder + @"Log\" + "af.txt"))
                {
                    //File is incorrect. Need to remove
                    File.Delete(baseFolder + @"Log\" + "af.txt");
                }
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (ZipOutputStream zipStream = new ZipOutputStream(memStream))
                    {
                        zipStream.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.Off;
                        foreach (string f in files)
                        {
                            using (System.IO.FileStream stream = System.IO.File.Open(baseFolder + @"Log\" + f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                zipStream.PutNextEntry(new ZipEntry(f));
                                CopyStream(stream, zipStream);
                            }
                        }

                        foreach (string f in filesEncr)
                        {
                            using (System.IO.FileStream stream = System.IO.File.Open(baseFolder + @"Log\" + f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                zipStream.PutNextEntry(new ZipEntry(f));
                                CopyStream(stream, zipStream);
                            }
                        }

                        foreach (FileInfo f in crashDumpDirInfo)
                        {
                            using (System.IO.FileStream stream = System.IO.File.Open(f.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                zipStream.PutNextEntry(new ZipEntry(f.Name));
                                CopyStream(stream, zipStream);
                            }
                        }
                        AddFileToLogStream(baseFolder + @"Log\", "UpdateLog.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "UpdaterLog.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "AFAgentService_0.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "AFAgentService_1.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "UnprocessedFiles.csv", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "eventsfilter_0.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "eventsfilter_1.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "urlhistory_0.txt", zipStream);
                        AddFileToLogStream(baseFolder + @"Log\", "urlhistory_1.txt", zipStream);
                        AddFileToLogStream(baseFolder, "AFAgentService.exe.config", zipStream);
                        AddFileToLogStream(baseFolder, "PriviMex.exe.config", zipStream);
                        AddFileToLogStream(baseFolder, "SyneLix.exe.config", zipStream);
                        AddFileToLogStream(baseFolder, "AFAgentStop.exe.config", zipStream);
                        AddFileToLogStream(baseFolder, "CommonSetting.xml", zipStream);

                        int counter = 1;
                        foreach (string userFolder in userWelravexFolders)
                        {
                            AddFileToLogStream(userFolder + @"Log\", GetLastLogFileName(userFolder + @"Log", "MENLog"), zipStream, counter);
                            counter++;
                        }

                        if (needFiles != null)
                        {
                            foreach (string nf in needFiles)
                            {
                                string folderPath = Path.GetDirectoryName(nf);
                                string fileNameShort = Path.GetFileName(nf);
                                if (!folderPath.EndsWith(@"\"))
                                {
                                    folderPath += @"\";
                                }
                                AddFileToLogStream(folderPath, fileNameShort, zipStream);
                            }
                        }
                        zipStream.Finish();
                        zipStream.Close();
                        fileName = files.Length > 0 ? Path.GetFileNameWithoutExtension(files[0]) : "AFLog" + DateTime.Today.ToString("yyyyMMdd");
                        content = memStream.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                // Try to send one file
                using (System.IO.FileStream stream = System.IO.File.Open(baseFolder + @"Log\" + files[0], System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    using (System.IO.MemoryStream log = new MemoryStream())
                    {
                        CopyStream(stream, log);
                        fileName = files[0];
                        StreamWriter writer = new StreamWriter(log)
                        {
                            AutoFlush = true
                        };
                        writer.WriteLine("\n ------------------ Exception:");
                        writer.WriteLine(e.Message);
                        writer.WriteLine(e.StackTrace);
                        content = log.ToArray();
                    }
                }
            }
        }

        private void ProcessLogRequest(string email, string agentKey, string deviceIdentifier, string[] needFiles)
        {
            log.AddLine("Sending log");
            try
            {
                if (String.IsNullOrEmpty(email) && String.IsNullOrEmpty(agentKey))
                {
                    return;
                }
                string fileName;
                byte[] content;
                CreatePackedLog(needFiles, out fileName, out content);
                if (fileName != null && content != null)
                {
                    ServerApi.SendLogToServer(email, agentKey, deviceIdentifier, fileName, content);
                    log.AddLine("Agent log was sent to server");
                }
                else
                {
                    log.AddLine("Unable to create log file packet");
                }
            }
            catch (Exception e)
            {
                log.PublishError(e);
                try
                {
                    ServerApi.RegisterDeviceException(email, agentKey, deviceIdentifier, e);
                }
                catch { }
            }
        }

        private void UninstallWelravex()
        {
            StopWelravexManager();
            StopWelravexService();
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.CreateNoWindow = false;
            processInfo.UseShellExecute = false;
            processInfo.FileName = "MSIEXEC.EXE";
            processInfo.Arguments = @"/uninstall {0D13F554-E542-4590-AACB-AA60CAE75A64} /quiet";
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (var process = Process.Start(processInfo))
            {
                log.AddLine("Uninstalling Welravex");
                process.WaitForExit((int)TimeSpan.FromMinutes(2).TotalMilliseconds);
                int exitCode = process.ExitCode;
                log.AddLine("Uninstalling Welravex exit code: " + exitCode);
            }
        }

        private void DoProcess()
        {
            log.AddLine("");
            log.AddLine("=======================================");
            log.AddLine(String.Format("Updater service started. Server: {0}, CanStop: {1}", ServerApi.GetServerURL(), CanStop));
            log.AddLine("");
            System.Threading.Thread.Sleep(3000);
            while (!terminated)
            {
                if (inShutDown)
                {
                    System.Threading.Thread.Sleep(100);
                }
                else
                {
                    int sleepInterval;
                    try
                    {
                        CheckConfigFile();
                        CheckWelravexServiceHanging();
                        string email, agentKey, deviceIdentifier, deviceName;
                        DefineLoginParameters(out email, out agentKey, out deviceIdentifier, out deviceName);
                        if (String.IsNullOrEmpty(deviceName))
                        {
                            deviceName = System.Environment.MachineName;
                        }
                        log.AddLine($"Email: {email ?? ""}, Key: {(String.IsNullOrEmpty(agentKey) ? "" : "***")}, Device: {deviceName}, Identifier: {deviceIdentifier ?? ""}");
                        sleepInterval = InternalProcess(email, agentKey, deviceIdentifier, deviceName);
                    }
                    catch (Exception e)
                    {
                        if (!inShutDown && !(e is ESilentException))
                        {
                            log.PublishError(e);
                        }
                        sleepInterval = 5 * 60 * 1000;
                    }
                    try
                    {
                        SmartSleep(sleepInterval, true);
                    }
                    catch (Exception e)
                    {
                        if (!inShutDown)
                        {
                            log.PublishError(e);
                            System.Threading.Thread.Sleep(60000);
                        }
                    }
                    log.AddLine("");
                }
            }
            if (log != null)
            {
                log.AddLine("Updater service finished");
            }
        }

        private void DoCheckStop()
        {
            while (!terminated)
            {
                SmartSleep(1000, false);
            }
        }
    }
}
