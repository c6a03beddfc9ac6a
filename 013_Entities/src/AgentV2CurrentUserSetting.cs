/*
 * Models agent settings: CPU usage levels per weekend day and per work-day hour range, the file
 * extensions to parse, debug options parsed from a JSON device settings string, folder rules and
 * the current user. AgentV2UserInfo ties these together. ParseDeviceSettings turns DeviceSettings
 * into ParsedSettings and falls back to defaults. IsTextDocument checks an extension against a
 * fixed list of document types plus every configured extension that has a parse type. Both lookup
 * sets are case-sensitive, so the input is lowercased before checking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Entities
{
    [DebuggerDisplay("Day={Day}, CPUUsage={CPUUsage}")]
    public class AgentV2CPUUsageWeekend
    {
        public AgentV2CPUUsageWeekend ()
        {
            // Sunday and Quarter are only starting values; each entry pairs one day with its CPU
            // level.
            Day = DayOfWeek.Sunday;
            CPUUsage = EAgentCPUUsage.Quarter;
        }

        public DayOfWeek Day { get; set; }
        public EAgentCPUUsage CPUUsage { get; set; }
    }

    [DebuggerDisplay("StartHour={StartHour}, StopHour={StopHour}, CPUUsage={CPUUsage}")]
    public class AgentV2CPUUsageWorkDay
    {
        public AgentV2CPUUsageWorkDay()
        {
            // Both hours start at 0, and nothing here checks that StopHour follows StartHour or
            // stays within a day's range.
            StartHour = 0;
            StopHour = 0;
            CPUUsage = EAgentCPUUsage.Quarter;
        }

        public int StartHour { get; set; }
        public int StopHour { get; set; }
        public EAgentCPUUsage CPUUsage { get; set; }
    }

    [DebuggerDisplay("DefaultCPUUsage={DefaultCPUUsage}")]
    public class AgentV2CPUUsage
    {
        public AgentV2CPUUsage ()
        {
            DefaultCPUUsage = EAgentCPUUsage.Quarter;
            CPUUsageWeekends = new List<AgentV2CPUUsageWeekend>();
            CPUUsageWorkDays = new List<AgentV2CPUUsageWorkDay>();
        }

        public EAgentCPUUsage DefaultCPUUsage { get; set; }
        public List<AgentV2CPUUsageWeekend> CPUUsageWeekends { get; set; }
        public List<AgentV2CPUUsageWorkDay> CPUUsageWorkDays { get; set; }
    }

    [DebuggerDisplay("Extension={Extension}, ParseType={ParseType}")]
    public class AgentV2FileExtension
    {
        public AgentV2FileExtension ()
        {
            Extension = "";
            // A null ParseType keeps this extension out of the configured set that IsTextDocument
            // consults.
            ParseType = null;
        }

        public string Extension { get; set; }
        public EFileParseType? ParseType { get; set; }
    }

    [DebuggerDisplay("LogHttp={LogHttp}, DriverLog={DriverLog}, RunActionLogger={RunActionLogger}")]
    public class AgentV2ParsedSettings
    {
        /// <summary>
        /// These defaults survive for any property missing from the JSON, because
        /// ParseDeviceSettings lets Json.NET fill an instance built by this constructor.
        /// </summary>
        public AgentV2ParsedSettings()
        {
            LogHttp = false;
            DriverLog = 2;
            UrlHistoryEnabled = true;
            UrlHistoryDelay = 1000;
            RunActionLogger = null;
            LogEncryptionBuilder = false;
            AddFilterToQueueBatchSize = 100000;
            EventsFilterDebugMode = false;
            DeleteOldDeviceFiles = true;
            LogScanChangedFiles = false;
        }

        public bool LogHttp { get; set; }
        public int DriverLog { get; set; }
        public bool UrlHistoryEnabled { get; set; }
        public int UrlHistoryDelay { get; set; }
        public EActType? RunActionLogger { get; set; }
        public bool LogEncryptionBuilder { get; set; }
        public int AddFilterToQueueBatchSize { get; set; }
        public bool EventsFilterDebugMode { get; set; }
        public bool DeleteOldDeviceFiles { get; set; }
        public bool LogScanChangedFiles { get; set; }
    }

    public class AgentV2UserInfo
    {
        /// <summary>
        /// Lazy cache of the lowercased Extensions entries that have a ParseType. It is built on
        /// the first IsTextDocument call and never rebuilt, so later edits to Extensions are
        /// ignored.
        /// </summary>
        private HashSet<string> withParseTypeExtensions;

        /// <summary>
        /// Fixed, lowercase, dot-free extensions treated as text documents; the set is shared by
        /// every instance.
        /// </summary>
        private static HashSet<string> fileTypes = new HashSet<string>()
        {
            "doc", "dot", "dotm", "docx", "docm", "dotx",
            "txt",
            "xls", "xlt", "xlsx", "xlsm", "xltx", "xltm",
            "ppt", "pps", "pot", "pptx", "ppsx", "potx", "pptm", "potm", "ppsm",
            "odt", "fodt",
            "ods", "fods",
            "odp", "fodp",
            "odf", "fodf",
            "csv",
            "pdf",
            "wpd",
            "wsd",
            "xy"
        };


        public AgentV2UserInfo()
        {
            Extensions = new List<AgentV2FileExtension>();
            PullInterval = 0;
            StoreFileRequestSize = 0;
            ContentSearchBatchSize = 0; 
            EaseLicenseKey = "";
            IgnoreProcesses = null;
            EncryptPassword = "";
            DriverAltitude = 186200;
            FipsChangeRequest = FipsRequest.NoChanges;
            CPUUsage = null;
            DeviceSettings = null;
            // ParsedSettings stays null until ParseDeviceSettings runs.
            ParsedSettings = null;
            FolderRules = new List<AgentFolderRule>();
            CurrentUser = null;
            withParseTypeExtensions = null;
        }

        public List<AgentV2FileExtension> Extensions { get; set; }
        public int PullInterval { get; set; }
        public int StoreFileRequestSize { get; set; }
        public int ContentSearchBatchSize { get; set; }
        public string EaseLicenseKey { get; set; }
        public HashSet<string> IgnoreProcesses { get; set; }
        public string EncryptPassword { get; set; }
        public int DriverAltitude { get; set; }
        public FipsRequest FipsChangeRequest { get; set; }
        public AgentV2CPUUsage CPUUsage { get; set; }
        public string DeviceSettings { get; set; }
        public AgentV2ParsedSettings ParsedSettings { get; set; }
        public List<AgentFolderRule> FolderRules { get; set; }
        public AgentV2CurrentUser CurrentUser { get; set; }

        /// <summary>
        /// Normalises the input by trimming it, lowercasing it and dropping one leading character
        /// with code 46, then checks both sets. For example, " .DOCX " becomes "docx", which is in
        /// fileTypes, so the result is true. Configured entries are compared as lowercased but
        /// without the same leading-character strip. A null extension throws, and so does a null
        /// Extensions list on the first call.
        /// </summary>
        public bool IsTextDocument(string extension)
        {
            if (withParseTypeExtensions == null)
                withParseTypeExtensions = new HashSet<string>(Extensions.Where(e => e.ParseType.HasValue).Select(e => e.Extension.ToLower()));

            extension = extension.Trim().ToLower();
            if (extension.Length > 0 && extension[0] == 46)
                extension = extension.Substring(1);

            return fileTypes.Contains(extension) || withParseTypeExtensions.Contains(extension);
        }

        public void ParseDeviceSettings()
        {
            // After this method ParsedSettings is never null. An empty or null DeviceSettings, or
            // JSON that yields null such as the literal null, leaves a default instance.
            if (!string.IsNullOrEmpty(DeviceSettings))
            {
                // The settings may arrive HTML-escaped, so &quot; is turned back into a quote
                // before parsing. Malformed JSON throws.
                ParsedSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentV2ParsedSettings>(DeviceSettings.Replace("&quot;", "\""));
            }
            else
            {
                ParsedSettings = null;
            }

            if (ParsedSettings == null)
            {
                ParsedSettings = new AgentV2ParsedSettings();
            }
        }
    }
}
