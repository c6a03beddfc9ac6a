/*
 * Holds the agent's process-wide shared state as static properties: queues, caches, processors,
 * rule and classifier dictionaries, counters and stop/offline flags. The static constructor
 * creates all of them together before any member is first used, so callers never see them null.
 * DeviceIdentifier is the exception: it stays null until InitDeviceIdentifier is called, which
 * reconciles the registry value with a copy in a file. The remaining helpers read settings through
 * ServerApi and AgentConfigurationManager to answer small questions, such as server addresses and
 * whether reads may update last-access times. CountProcessEvent adds to per-process tallies under
 * a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalneVia.Helpers;
using DalneVia.Queues;
using Entities;
using Microsoft.Win32;
using TaldaLin;
using AFAgentServiceCommon.Classes;
using DalneVia.EaseFilter;

namespace DalneVia.Common
{
    /// <summary>
    /// Tallies events for one process. Folders and Extensions map a key to its event count and
    /// start empty, so CountProcessEvent can index them without null checks.
    /// </summary>
    public class ProcessCount
    {
        public ProcessCount()
        {
            ProcessName = "";
            Folders = new Dictionary<string, int>();
            Extensions = new Dictionary<string, int>();
        }

        public string ProcessName { get; set; }

        public Dictionary<string, int> Folders { get; set; }

        public Dictionary<string, int> Extensions { get; set; }
    }

    public class AgentGlobal
    {
        public const string LogMainTag = "main";
        public const string LogWTCH = "wtch";
        public const string LogSCAN = "scan";

        public static string DeviceIdentifier { get; set; }

        public static IAgentLog Log { get; set; }

        public static FileStatisticLogger StatisticLogger { get; set; }

        public static string SystemUserName { get; set; }

        #region Local Data Collections
        public static EncryptionKernel EncryptionKernel { get; private set; }

        public static CPUCounter CPUCounter { get; private set; }

        static private ActionLogger logger;

        /// <summary>
        /// Returns the shared ActionLogger only when actType equals the configured RunActionLogger.
        /// If Settings or ParsedSettings is null, the lifted comparison is false and null is
        /// returned, so callers must handle null.
        /// </summary>
        static public ActionLogger Logger(EActType actType)
        {
            if (actType == ServerApi.Settings?.ParsedSettings?.RunActionLogger)
                return logger;
            else
                return null;
        }

        public static FileLocker FileLocker { get; private set; }

        public static ProgressSender ProgressSender { get; private set; }

        public static RegisterDeviceSender RegisterDeviceSender { get; private set; }

        public static AgentInitializationPlace InitializationPlace { get; set; }

        public static long NativeEventCount { get; set; }

        public static long EventCount { get; set; }

        /// <summary>
        /// Keyed by process name. CountProcessEvent writes to it while holding a lock on this same
        /// dictionary, so any reader should take that lock too.
        /// </summary>
        public static Dictionary<string, ProcessCount> ProcessCounts { get; private set; }

        public static Dictionary<int, AgentClassifier> ContentFilters { get; private set; }

        public static Dictionary<AgentChannelKey, AgentStatisticChannel> Channels { get; private set; }

        public static Dictionary<int, AgentRule> Rules { get; private set; }

        public static FileDataCache FileDataCache { get; private set; }

        public static PersistentQueue PersistentQueue { get; private set; }

        public static ContentSearchQueue ContentSearchQueue { get; private set; }

        public static OnFlyFilterQueue OnFlyFilterQueue { get; private set; }

        public static EncryptionQueue EncryptionQueue { get; private set; }

        public static FailedCommitUploadQueue FailedCommitUploadQueue { get; private set; }

        public static RulesProcessor RulesProcessor { get; private set; }

        public static CloudSourcesCacheNew CloudSourcesCache { get; private set; }

        public static int ContentCrashesCount { get; set; }

        public static EncryptionChangeBuilderNew EncryptionChangeBuilder { get; private set; }

        #endregion

        public static AgentConfigurationManager AgentConfigurationManager { get; private set; }

        public static bool NeedStop { get; set; }
        public static bool OfflineMode { get; set; }

        #region Class Constructor and Initialization

        /// <summary>
        /// Runs once, before the first access to any member of AgentGlobal. The member-wise
        /// ordering matters only if one of these constructors itself reads AgentGlobal, because it
        /// would then see properties not yet assigned.
        /// </summary>
        static AgentGlobal()
        {
            DeviceIdentifier = null;
            ProcessCounts = new Dictionary<string, ProcessCount>();
            CPUCounter = new CPUCounter();
            FileDataCache = new DalneVia.Helpers.FileDataCache();

            PersistentQueue = new PersistentQueue();
            ContentSearchQueue = new ContentSearchQueue();
            OnFlyFilterQueue = new OnFlyFilterQueue();
            RulesProcessor = new RulesProcessor();
            EncryptionKernel = new EncryptionKernel();

            EncryptionQueue = new EncryptionQueue();

            FailedCommitUploadQueue = new FailedCommitUploadQueue();

            FileLocker = new FileLocker();

            ProgressSender = new ProgressSender();

            CloudSourcesCache = new CloudSourcesCacheNew();

            ContentCrashesCount = 0;

            EncryptionChangeBuilder = new EncryptionChangeBuilderNew();

            ContentFilters = new Dictionary<int, AgentClassifier>();
            Channels = new Dictionary<AgentChannelKey, AgentStatisticChannel>();
            Rules = new Dictionary<int, AgentRule>();

            RegisterDeviceSender = new RegisterDeviceSender();
            AgentConfigurationManager = new AgentConfigurationManager();

            logger = new ActionLogger();

            NeedStop = false;

            OfflineMode = false;
        }

        static string ReadDeviceIdentifierRegistry()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software", false);
            // Throws if HKLM\Software cannot be opened. A missing Welravex subkey, or a value that
            // is not a string, yields null or "" rather than an error.
            key = key.OpenSubKey(@"Welravex");
            if (key != null)
            {
                return key.GetValue("DeviceIdentifier", "") as string;
            }
            return "";
        }

        static string ReadDeviceIdentifierFile()
        {
            // The file path is built by string concatenation, so a trailing backslash is ensured
            // first.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!path.EndsWith("\\"))
            {
                path = path + "\\";
            }
            if (File.Exists(path + "Identifier.Welravex"))
            {
                using (FileStream fs = new FileStream(path + "Identifier.Welravex", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        // Returns the content verbatim without trimming. A trailing newline in the
                        // file therefore makes it differ from the registry value, and
                        // InitDeviceIdentifier rewrites both stores.
                        return reader.ReadToEnd();
                    }
                }
            }
            return "";
        }

        static void WriteDeviceIdentifierRegistry(string id)
        {
            // CreateSubKey opens Welravex if it exists and creates it otherwise. Any exception
            // from opening HKLM\Software for writing propagates to InitDeviceIdentifier's caller.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software", true);
            key.CreateSubKey("Welravex").SetValue("DeviceIdentifier", id);
        }

        static void WriteDeviceIdentifierFile(string id)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!path.EndsWith("\\"))
            {
                path = path + "\\";
            }
            // FileMode.Create truncates an existing file, so a shorter identifier leaves no old
            // bytes behind.
            using (FileStream fs = new FileStream(path + "Identifier.Welravex", FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(id);
                }
            }
        }

        /// <summary>
        /// Makes the registry and the file hold the same identifier, with the registry winning. For
        /// example, registry "A" and file "B" give "A" written to both. Registry empty and file "B"
        /// give "B" copied to the registry. Both empty give a new GUID written to both. Equal
        /// non-empty values cause no writes.
        /// </summary>
        public static void InitDeviceIdentifier()
        {
            string identifierRegistry = ReadDeviceIdentifierRegistry();
            string identifierFile = ReadDeviceIdentifierFile();
            // An empty registry value always takes the reconciling branch, even when the file is
            // empty too.
            if (identifierRegistry != identifierFile || string.IsNullOrEmpty(identifierRegistry))
            {
                //again the registry has higher priority
                if (!string.IsNullOrEmpty(identifierRegistry))
                {
                    DeviceIdentifier = identifierRegistry;
                }
                else if (!string.IsNullOrEmpty(identifierFile))
                {
                    DeviceIdentifier = identifierFile;
                }
                else
                {
                    DeviceIdentifier = Guid.NewGuid().ToString();
                }
                WriteDeviceIdentifierRegistry(DeviceIdentifier);
                WriteDeviceIdentifierFile(DeviceIdentifier);
            }
            else
            {
                DeviceIdentifier = identifierRegistry;
            }
        }
        #endregion

        /// <summary>
        /// True only when settings are loaded, UpdateLastAccessed is on and the icon shell
        /// extension is off.
        /// </summary>
        public static bool IsUpdateLastAccessDate()
        {
            var deviceSetting = ServerApi.Settings?.Device;

            return ServerApi.Settings != null && deviceSetting.UpdateLastAccessed && !deviceSetting.IconShellExtensionEnabled;
        }

        public static FileStream CreateReadableFileStream(string path, FileShare share)
        {
            // Passes the last-access decision through, so every stream opened here follows the
            // current device settings.
            return SystemUtils.CreateReadableFileStream(path, share, IsUpdateLastAccessDate());
        }

        /// <summary>
        /// Files the content search has given up on; counting also rewrites the list in
        /// Log\UnprocessedFiles.csv.
        /// </summary>
        public static int BlackListSize
        {
            // Each read calls ProcessContentCrashes again and recomputes the value, so reading it
            // is not a cheap field access.
            get { return ContentCrashesHelper.ProcessContentCrashes(); }
        }

        /// <summary>
        /// withSlash adds a trailing "/" to a non-empty address.
        /// </summary>
        public static string GetServerURL(bool withSlash)
        {
            // For example, "host/api" with withSlash becomes "host/api/". An empty address stays
            // "" even when withSlash is set.
            string url = AgentConfigurationManager.GetServerURL();
            if (withSlash && url.Length > 0 && !url.EndsWith("/"))
                url += "/";
            return url;
        }

        /// <summary>
        /// The V2 backend's address, "" when none is configured.
        /// </summary>
        public static string GetServerURLV2()
        {
            return AgentConfigurationManager.GetAppSetting("ServerURLV2") ?? "";
        }

        /// <summary>
        /// Counts a driver event for the CPU report: by process, by folder and by extension.
        /// </summary>
        public static void CountProcessEvent(string processName, string fileName, string extension)
        {
            // Nulls become "" because Dictionary rejects null keys.
            string name = processName ?? "";
            // GetDirectoryName gives null for a root path or null input, and that is counted under
            // the "" folder.
            string folder = Path.GetDirectoryName(fileName) ?? "";
            string ext = extension ?? "";
            lock (ProcessCounts)
            {
                ProcessCount count;
                if (!ProcessCounts.TryGetValue(name, out count))
                    ProcessCounts[name] = count = new ProcessCount { ProcessName = name };
                // Read-then-increment inside the lock. The first event for "C:\a\b.txt" with
                // ".txt" sets Folders["C:\a"] and Extensions[".txt"] to 1, and a second such event
                // raises both to 2.
                count.Folders[folder] = (count.Folders.TryGetValue(folder, out int inFolder) ? inFolder : 0) + 1;
                count.Extensions[ext] = (count.Extensions.TryGetValue(ext, out int withExtension) ? withExtension : 0) + 1;
            }
        }
    }
}
