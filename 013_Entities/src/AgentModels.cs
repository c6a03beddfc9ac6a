/*
 * Defines the data objects that a device agent and its server exchange: requests, responses,
 * classifier and rule definitions, and per-user settings. Most classes only hold properties, and
 * their constructors give each property a starting value: -1 for ids, empty strings, empty lists,
 * or null for values that are optional. The device-scoped requests inherit DeviceId from
 * AgentDeviceRequest. AgentClassifier, AgentUserInfo and AgentRuleEncryptionSettings each build a
 * lower-cased lookup set from their lists on first use and keep reusing it.
 * AgentUserInfo.ParseDeviceSettings turns the DeviceSettings JSON text into ParsedSettings, which
 * stays null until that method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Entities
{
    /// <summary>
    /// Links one file, known both by the integer FileId and by the string AmazonFileId and its
    /// version, to the device and folder it came from, its parse outcome and its
    /// AgentFileContentEntry items. AgentContentEntryFile further down carries the same outcome
    /// fields, but it is keyed only by AmazonFileId and holds per-filter counts instead.
    /// </summary>
    [DebuggerDisplay("FileId={FileId}, AmazonFileId={AmazonFileId}, ParseResult={ParseResult}, ExtractedTextSize={ExtractedTextSize}")]
    public class AgentSendContentEntry
    {
        /// <summary>
        /// Integer ids start at -1 and strings start empty. Entries gets a fresh list, so callers
        /// can Add to it right away. BrokenDescription and ExtractedTextSize stay null until set.
        /// </summary>
        public AgentSendContentEntry()
        {
            this.FileId = -1;
            this.AmazonFileId = "";
            this.AmazonVersion = "";
            this.DeviceId = -1;
            this.FolderId = -1;
            this.ParseResult = EFileParseResult.Successful;
            this.BrokenDescription = null;
            this.ExtractedTextSize = null;
            this.Entries = new List<AgentFileContentEntry>();
        }
        public int FileId { get; set; }
        public string AmazonFileId { get; set; }
        public string AmazonVersion { get; set; }
        public int DeviceId { get; set; }
        public int FolderId { get; set; }
        public EFileParseResult ParseResult { get; set; }
        public string BrokenDescription { get; set; }
        public int? ExtractedTextSize { get; set; }
        public List<AgentFileContentEntry> Entries { get; set; }
    }
    /// <summary>
    /// Has no members, so Json.NET writes it as an empty JSON object.
    /// </summary>
    public class AgentEmptyResponse
    {
        public AgentEmptyResponse()
        {
        }
    }
    /// <summary>
    /// The two token requests differ only in which single string they carry. Both start as an empty
    /// string rather than null.
    /// </summary>
    [DebuggerDisplay("AgentKey={AgentKey}")]
    public class AgentTokenByKeyRequest
    {
        public AgentTokenByKeyRequest()
        {
            this.AgentKey = "";
        }
        public string AgentKey { get; set; }
    }
    [DebuggerDisplay("TempKey={TempKey}")]
    public class AgentTokenByTempKeyRequest
    {
        public AgentTokenByTempKeyRequest()
        {
            this.TempKey = "";
        }
        public string TempKey { get; set; }
    }
    [DebuggerDisplay("Identifier={Identifier}, Name={Name}, DeviceType={DeviceType}")]
    public class AgentRegisterDeviceRequest
    {
        /// <summary>
        /// Unless the caller overrides them, a new registration reports a Desktop device type and a
        /// Windows agent type, with empty identifier, name and MAC strings.
        /// </summary>
        public AgentRegisterDeviceRequest()
        {
            this.Identifier = "";
            this.Name = "";
            this.DeviceType = EDeviceType.Desktop;
            this.MacAddress = "";
            this.AgentType = EDeviceAgentType.Windows;
        }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public EDeviceType DeviceType { get; set; }
        public string MacAddress { get; set; }
        public EDeviceAgentType AgentType { get; set; }
    }
    [DebuggerDisplay("DeviceId={DeviceId}, IsNewDeviceAdded={IsNewDeviceAdded}, ResyncKey={ResyncKey}")]
    public class AgentRegisterDeviceResponse
    {
        /// <summary>
        /// A new response has DeviceId -1, both flags false and empty install and uninstall keys.
        /// The caller needs a filled response from the server before any of these mean anything.
        /// </summary>
        public AgentRegisterDeviceResponse()
        {
            this.DeviceId = -1;
            this.IsNewDeviceAdded = false;
            this.ResyncKey = false;
            this.InstallKey = "";
            this.UninstallKey = "";
        }
        public int DeviceId { get; set; }
        public bool IsNewDeviceAdded { get; set; }
        public bool ResyncKey { get; set; }
        public string InstallKey { get; set; }
        public string UninstallKey { get; set; }
    }
    [DebuggerDisplay("uploadedTime={uploadedTime}")]
    public class AgentStoreFileResponse
    {
        /// <summary>
        /// UploadedTime is a non-nullable DateTime, so "not set" is shown as DateTime.MinValue here
        /// rather than null.
        /// </summary>
        public AgentStoreFileResponse()
        {
            this.UploadedTime = DateTime.MinValue;
        }
        public DateTime UploadedTime { get; set; }
    }
    /// <summary>
    /// Base of the device-scoped requests below. It has no constructor, so DeviceId defaults to 0,
    /// not the -1 that other classes here use for ids.
    /// </summary>
    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentDeviceRequest
    {
        public int DeviceId { get; set; }
    }
    public class AgentGetFilesInfoRequest : AgentDeviceRequest
    {
        public AgentGetFilesInfoRequest()
        {
            this.AmazonIds = new List<string>();
        }
        public List<string> AmazonIds { get; set; }
    }
    [DebuggerDisplay("AmazonId={AmazonId}, UploadedTime={UploadedTime}, MonitorEntriesUploadedTime={MonitorEntriesUploadedTime}")]
    public class AgentGetFilesItem
    {
        /// <summary>
        /// Both timestamps are nullable and start null, so an item can report "no time known" apart
        /// from any real date. IsDeleted starts false.
        /// </summary>
        public AgentGetFilesItem()
        {
            this.AmazonId = "";
            this.UploadedTime = null;
            this.MonitorEntriesUploadedTime = null;
            this.IsDeleted = false;
        }
        public string AmazonId { get; set; }
        public DateTime? UploadedTime { get; set; }
        public DateTime? MonitorEntriesUploadedTime { get; set; }
        public bool IsDeleted { get; set; }
    }
    public class AgentGetFilesInfoResponse
    {
        public AgentGetFilesInfoResponse()
        {
            this.Items = new List<AgentGetFilesItem>();
        }
        public List<AgentGetFilesItem> Items { get; set; }
    }
    [DebuggerDisplay("DeviceId={DeviceId}, PendingCount={PendingCount}")]
    public class AgentDeleteFilesRequest : AgentDeviceRequest
    {
        /// <summary>
        /// Starts with PendingCount 0 and an empty AmazonIds list. DeviceId comes from the base
        /// class and defaults to 0.
        /// </summary>
        public AgentDeleteFilesRequest()
        {
            this.PendingCount = 0;
            this.AmazonIds = new List<string>();
        }
        public int PendingCount { get; set; }
        public List<string> AmazonIds { get; set; }
    }
    [DebuggerDisplay("FilterId={FilterId}, EntryCount={EntryCount}")]
    public class AgentContentEntryItem
    {
        /// <summary>
        /// FilterId starts at -1. EntryCount and UniqueEntryCount are kept separately, because a
        /// file can match the same text many times; both start at 0.
        /// </summary>
        public AgentContentEntryItem()
        {
            this.FilterId = -1;
            this.EntryCount = 0;
            this.UniqueEntryCount = 0;
        }
        public int FilterId { get; set; }
        public int EntryCount { get; set; }
        public int UniqueEntryCount { get; set; }
    }
    [DebuggerDisplay("AmazonFileId={AmazonFileId}, ParseResult={ParseResult}, ExtractedTextSize={ExtractedTextSize}")]
    public class AgentContentEntryFile
    {
        /// <summary>
        /// Same starting values as AgentSendContentEntry for the shared fields. Entries holds
        /// AgentContentEntryItem counts rather than content entries.
        /// </summary>
        public AgentContentEntryFile()
        {
            this.AmazonFileId = "";
            this.ParseResult = EFileParseResult.Successful;
            this.BrokenDescription = null;
            this.ExtractedTextSize = null;
            this.Entries = new List<AgentContentEntryItem>();
        }
        public string AmazonFileId { get; set; }
        public EFileParseResult ParseResult { get; set; }
        public string BrokenDescription { get; set; }
        public int? ExtractedTextSize { get; set; }
        public List<AgentContentEntryItem> Entries { get; set; }
    }
    [DebuggerDisplay("DeviceId={DeviceId}, AgentVersion={AgentVersion}")]
    public class AgentSendDeviceInfoRequest : AgentDeviceRequest
    {
        /// <summary>
        /// DeviceFilterDrivers starts null, not as an empty list like most list properties in this
        /// file, so readers have to check it for null. The strings start empty and both flags start
        /// false.
        /// </summary>
        public AgentSendDeviceInfoRequest()
        {
            this.SystemName = "";
            this.SystemUserName = "";
            this.AgentVersion = "";
            this.IsNet45 = false;
            this.ResetResyncKey = false;
            this.DeviceFilterDrivers = null;
        }
        public string SystemName { get; set; }
        public string SystemUserName { get; set; }
        public string AgentVersion { get; set; }
        public bool IsNet45 { get; set; }
        public bool ResetResyncKey { get; set; }
        public List<AgentFltmcItem> DeviceFilterDrivers { get; set; }
    }
    public class AgentUpdateSourceTypesFoldersRequest : AgentDeviceRequest
    {
        /// <summary>
        /// FileSourceFolders starts null, so a request built without folders sends null rather than
        /// an empty list.
        /// </summary>
        public AgentUpdateSourceTypesFoldersRequest()
        {
            this.FileSourceFolders = null;
        }
        public List<FileSourceFolderDeviceInfo> FileSourceFolders { get; set; }
    }
    [DebuggerDisplay("Operation={Operation}, FileName={FileName}, AmazonId={AmazonId}")]
    public class AgentSendFailedCommitDetail
    {
        /// <summary>
        /// Operation defaults to StoreFiles. FileName, AmazonId and SentTime start null, and Id
        /// starts at -1.
        /// </summary>
        public AgentSendFailedCommitDetail()
        {
            this.Id = -1;
            this.Operation = AgentSendFailedCommitOperation.StoreFiles;
            this.FileName = null;
            this.AmazonId = null;
            this.SentTime = null;
        }
        public int Id { get; set; }
        public AgentSendFailedCommitOperation Operation { get; set; }
        public string FileName { get; set; }
        public string AmazonId { get; set; }
        public DateTime? SentTime { get; set; }
    }
    public class AgentSendFailedCommitRequest : AgentDeviceRequest
    {
        public AgentSendFailedCommitRequest()
        {
            // OperationsDetails starts null, not empty, just like FileSourceFolders in the request
            // above.
            this.OperationsDetails = null;
        }
        public List<AgentSendFailedCommitDetail> OperationsDetails { get; set; }
    }
    [DebuggerDisplay("DeviceId={DeviceId}, StartId={StartId}, PortionSize={PortionSize}")]
    public class AgentGetAllFoldersRequest : AgentDeviceRequest
    {
        /// <summary>
        /// StartId starts null and PortionSize at 0. Both are left for the caller to set before a
        /// portion is requested.
        /// </summary>
        public AgentGetAllFoldersRequest()
        {
            this.StartId = null;
            this.PortionSize = 0;
        }

        public int? StartId { get; set; }
        public int PortionSize { get; set; }
    }
    public class AgentGetAllFoldersResponse
    {
        public AgentGetAllFoldersResponse()
        {
            this.Items = new List<AgentFolderInfo>();
        }
        public List<AgentFolderInfo> Items { get; set; }
    }
    [DebuggerDisplay("DeviceId={DeviceId}, StartId={StartId}, PortionSize={PortionSize}")]
    public class AgentGetAllFilesRequest : AgentDeviceRequest
    {
        /// <summary>
        /// Has the same paging shape as the folder request, but StartId is a nullable Guid instead
        /// of a nullable int. AgentGetAllOnFlyEntriesRequest uses a string StartAmazonId for the
        /// same role.
        /// </summary>
        public AgentGetAllFilesRequest()
        {
            this.StartId = null;
            this.PortionSize = 0;
        }
        public Guid? StartId { get; set; }
        public int PortionSize { get; set; }
    }
    public class AgentGetAllFilesResponse
    {
        public AgentGetAllFilesResponse()
        {
            this.Items = new List<AgentFileInfo>();
        }
        public List<AgentFileInfo> Items { get; set; }
    }
    /// <summary>
    /// One condition of a classifier. It is marked Serializable, like the compound group and the
    /// classifier that holds it.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("RuleType={RuleType}, EntryCounter={EntryCounter}, CaseSensitive={CaseSensitive}")]
    public class AgentClassifierRule
    {
        /// <summary>
        /// RuleType defaults to ContainText, with empty Text and NearbyWords and both flags false.
        /// The nullable FileKind, FileId, CheckMethod, CheckMethodScript and scope list stay null
        /// unless a rule needs them.
        /// </summary>
        public AgentClassifierRule()
        {
            this.RuleType = EMonitorRuleFilterType.ContainText;
            this.MinRepeat = 0;
            this.Text = "";
            this.SortOrder = 0;
            this.NearbyWords = "";
            this.EntryCounter = false;
            this.CaseSensitive = false;
            this.FileKind = null;
            this.FileId = null;
            this.CheckMethod = null;
            this.CheckMethodScript = null;
            this.ContentFilterRuleScopeTypes = null;
        }
        public EMonitorRuleFilterType RuleType { get; set; }
        public int MinRepeat { get; set; }
        public string Text { get; set; }
        public int SortOrder { get; set; }
        public string NearbyWords { get; set; }
        public bool EntryCounter { get; set; }
        public bool CaseSensitive { get; set; }
        public EMonitorRuleFileKind? FileKind { get; set; }
        public string FileId { get; set; }
        public EMonitorRuleCheckMethod? CheckMethod { get; set; }
        public string CheckMethodScript { get; set; }
        public List<EContentFilterRuleScopeType> ContentFilterRuleScopeTypes { get; set; }
    }
    [Serializable]
    [DebuggerDisplay("LogicalOperator={LogicalOperator}")]
    public class AgentClassifierCompoundGroup
    {
        /// <summary>
        /// LogicalOperator defaults to And. ClassifierIds holds classifier ids as plain ints and
        /// starts empty.
        /// </summary>
        public AgentClassifierCompoundGroup()
        {
            this.LogicalOperator = ECompoundLogicalOperator.And;
            this.EntryCounter = false;
            this.ClassifierIds = new List<int>();
        }
        public ECompoundLogicalOperator LogicalOperator { get; set; }
        public bool EntryCounter { get; set; }
        public List<int> ClassifierIds { get; set; }
    }
    /// <summary>
    /// Describes what a classifier matches: its rules, extensions, folder, process, compound groups
    /// and accepted parse results. It also answers extension lookups through ContainsExtension.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Id={Id}, Name={Name}, Type={Type}, Active={Active}")]
    public class AgentClassifier
    {
        /// <summary>
        /// Lists start empty, and optional enum settings start null so that "not chosen" differs
        /// from every enum value. CostUSD starts at zero. extensionSet starts null, so the lookup
        /// set is built on the first ContainsExtension call.
        /// </summary>
        public AgentClassifier()
        {
            this.Id = -1;
            this.Name = "";
            this.Caption = "";
            this.Active = false;
            this.Type = EMonitorFilterType.ByContent;
            this.IsSensitive = false;
            this.IsTemplate = false;
            this.RulesMatch = null;
            this.FileSourceType = null;
            this.Process = "";
            this.ProcessObject = null;
            this.CompoundRootLogicalOperator = null;
            this.Rules = new List<AgentClassifierRule>();
            this.Extensions = new List<string>();
            this.FolderPath = null;
            this.FolderName = null;
            this.CountUniqueEntries = false;
            this.CostUSD = decimal.Zero;
            this.CompoundGroups = new List<AgentClassifierCompoundGroup>();
            this.ParseResultSelection = null;
            this.ParseResults = new List<EFileParseResult>();
            this.extensionSet = null;
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public bool Active { get; set; }
        public EMonitorFilterType Type { get; set; }
        public bool IsSensitive { get; set; }
        public bool IsTemplate { get; set; }
        public EMonitorFilterMatch? RulesMatch { get; set; }
        public EFileSourceType? FileSourceType { get; set; }
        public string Process { get; set; }
        public AgentChannelKey ProcessObject { get; set; }
        public ECompoundLogicalOperator? CompoundRootLogicalOperator { get; set; }
        public List<AgentClassifierRule> Rules { get; set; }
        public List<string> Extensions { get; set; }
        public string[] FolderPath { get; set; }
        public string FolderName { get; set; }
        public bool CountUniqueEntries { get; set; }
        public decimal CostUSD { get; set; }
        public List<AgentClassifierCompoundGroup> CompoundGroups { get; set; }
        public EIncludeType? ParseResultSelection { get; set; }
        public List<EFileParseResult> ParseResults { get; set; }
        /// <summary>
        /// Lower-cased copy of Extensions, with a leading dot added to each item. It is built once
        /// and then reused, so later edits to Extensions are not seen by this instance.
        /// </summary>
        private HashSet<string> extensionSet;
        /// <summary>
        /// Builds extensionSet on the first call, then answers each call with one set lookup on the
        /// lower-cased value.
        /// </summary>
        public bool ContainsExtension(string value)
        {
            if (extensionSet == null)
            {
                extensionSet = new HashSet<string>();
                // A null Extensions list throws here on the first call.
                foreach (var e in Extensions)
                {
                    string t = e.ToLower();
                    // Items are normalized to a leading dot: "PDF" becomes ".pdf", and ".Docx"
                    // becomes ".docx".
                    if (!t.StartsWith("."))
                        t = "." + t;
                    extensionSet.Add(t);
                }
            }
            // The value is only lower-cased, not given a dot. So ".PDF" matches ".pdf", but "pdf"
            // does not, and a null value throws.
            return extensionSet.Contains(value.ToLower());
        }
    }
    /// <summary>
    /// FileIds are strings of the same kind as AgentClassifierRule.FileId. FileIds starts as an
    /// empty list.
    /// </summary>
    [DebuggerDisplay("DeviceId={DeviceId}")]
    public class AgentClassifierRulesFilesRequest : AgentDeviceRequest
    {
        public AgentClassifierRulesFilesRequest()
        {
            this.FileIds = new List<string>();
        }
        public List<string> FileIds { get; set; }
    }
    [DebuggerDisplay("FileId={FileId}, Data={Data}")]
    public class AgentClassifierRulesFilesData
    {
        /// <summary>
        /// Each answer item pairs a FileId with its Data text and the EMonitorRuleFileKind that
        /// rules also carry. Data starts empty; FileId and FileKind start null.
        /// </summary>
        public AgentClassifierRulesFilesData()
        {
            this.FileId = null;
            this.Data = "";
            this.FileKind = null;
        }
        public string FileId { get; set; }
        public string Data { get; set; }
        public EMonitorRuleFileKind? FileKind { get; set; }
    }
    public class AgentClassifierRulesFilesAnswer
    {
        /// <summary>
        /// Items starts null, not empty, so readers have to check for null before looping.
        /// </summary>
        public AgentClassifierRulesFilesAnswer()
        {
            this.Items = null;
        }
        public List<AgentClassifierRulesFilesData> Items { get; set; }
    }
    [DebuggerDisplay("Id={Id}, Name={Name}")]
    public class AgentUserDevice
    {
        /// <summary>
        /// Every feature flag starts false, Id starts at -1, and LastScanDate starts null until a
        /// scan date is known.
        /// </summary>
        public AgentUserDevice()
        {
            this.Id = -1;
            this.Name = "";
            this.DiscoveryEnabled = false;
            this.StatisticEnabled = false;
            this.AgentIconOn = false;
            this.EncryptionDisabled = false;
            this.IsLicenseChecked = false;
            this.IconShellExtensionEnabled = false;
            this.MenuShellExtensionEnabled = false;
            this.BrowserExtensionEnabled = false;
            this.LastScanDate = null;
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public bool DiscoveryEnabled { get; set; }
        public bool StatisticEnabled { get; set; }
        public bool AgentIconOn { get; set; }
        public bool EncryptionDisabled { get; set; }
        public bool IsLicenseChecked { get; set; }
        public bool IconShellExtensionEnabled { get; set; }
        public bool MenuShellExtensionEnabled { get; set; }
        public bool BrowserExtensionEnabled { get; set; }
        public DateTime? LastScanDate { get; set; }
    }
    [DebuggerDisplay("TenantId={TenantId}, TenantName={TenantName}")]
    public class AgentCurrentUser
    {
        /// <summary>
        /// TenantId starts at -1 and the subscription type at Business. Devices starts null and,
        /// once filled, maps an int key to each AgentUserDevice.
        /// </summary>
        public AgentCurrentUser()
        {
            this.TenantId = -1;
            this.TenantSubscriptionType = ESubscriptionType.Business;
            this.TenantDataAnonymization = false;
            this.TenantName = "";
            this.TenantNetworkWatchLocked = false;
            this.TenantRemovableWatchLocked = false;
            this.TenantProtectTampering = false;
            this.Devices = null;
        }
        public int TenantId { get; set; }
        public ESubscriptionType TenantSubscriptionType { get; set; }
        public bool TenantDataAnonymization { get; set; }
        public string TenantName { get; set; }
        public bool TenantNetworkWatchLocked { get; set; }
        public bool TenantRemovableWatchLocked { get; set; }
        public bool TenantProtectTampering { get; set; }
        public Dictionary<int, AgentUserDevice> Devices { get; set; }
    }
    [DebuggerDisplay("Day={Day}, CPUUsage={CPUUsage}")]
    public class AgentCPUUsageWeekend
    {
        /// <summary>
        /// Day defaults to Sunday and CPUUsage to Quarter.
        /// </summary>
        public AgentCPUUsageWeekend()
        {
            this.Day = DayOfWeek.Sunday;
            this.CPUUsage = EAgentCPUUsage.Quarter;
        }
        public DayOfWeek Day { get; set; }
        public EAgentCPUUsage CPUUsage { get; set; }
    }
    [DebuggerDisplay("StartHour={StartHour}, StopHour={StopHour}, CPUUsage={CPUUsage}")]
    public class AgentCPUUsageWorkDay
    {
        /// <summary>
        /// StartHour and StopHour both start at 0. No code here checks that they fall in 0–23 or
        /// that start comes before stop.
        /// </summary>
        public AgentCPUUsageWorkDay()
        {
            this.StartHour = 0;
            this.StopHour = 0;
            this.CPUUsage = EAgentCPUUsage.Quarter;
        }
        public int StartHour { get; set; }
        public int StopHour { get; set; }
        public EAgentCPUUsage CPUUsage { get; set; }
    }
    [DebuggerDisplay("DefaultCPUUsage={DefaultCPUUsage}")]
    public class AgentCPUUsage
    {
        /// <summary>
        /// DefaultCPUUsage is Quarter, and both the weekend and workday lists start empty.
        /// </summary>
        public AgentCPUUsage()
        {
            this.DefaultCPUUsage = EAgentCPUUsage.Quarter;
            this.CPUUsageWeekends = new List<AgentCPUUsageWeekend>();
            this.CPUUsageWorkDays = new List<AgentCPUUsageWorkDay>();
        }
        public EAgentCPUUsage DefaultCPUUsage { get; set; }
        public List<AgentCPUUsageWeekend> CPUUsageWeekends { get; set; }
        public List<AgentCPUUsageWorkDay> CPUUsageWorkDays { get; set; }
    }
    [DebuggerDisplay("Extension={Extension}, ParseType={ParseType}, CollectExtractedTextSize={CollectExtractedTextSize}")]
    public class AgentFileExtension
    {
        /// <summary>
        /// Extension is kept as given. AgentUserInfo lower-cases it when building its lookup sets.
        /// ParseType null marks an extension with no parse type, and IsTextDocument relies on that
        /// to decide whether to include it.
        /// </summary>
        public AgentFileExtension()
        {
            this.Extension = "";
            this.ParseType = null;
            this.CollectExtractedTextSize = false;
        }
        public string Extension { get; set; }
        public EFileParseType? ParseType { get; set; }
        public bool CollectExtractedTextSize { get; set; }
    }
    [DebuggerDisplay("LogHttp={LogHttp}, DriverLog={DriverLog}, RunActionLogger={RunActionLogger}")]
    public class AgentParsedSettings
    {
        /// <summary>
        /// Gives every setting a starting value. Json.NET builds the object through this
        /// constructor, so any setting missing from the JSON keeps the value set here.
        /// </summary>
        public AgentParsedSettings()
        {
            this.LogHttp = false;
            this.DriverLog = 2;
            this.UrlHistoryEnabled = true;
            this.UrlHistoryDelay = 1000;
            this.RunActionLogger = null;
            this.LogEncryptionBuilder = false;
            this.AddFilterToQueueBatchSize = 100000;
            this.EventsFilterDebugMode = false;
            this.EventsFilterFileRegionsCount = 0;
            this.EventsFilterFileRegionsSize = 0;
            // 512 * 1024 * 50 is computed in int and equals 26,214,400.
            this.EventsFilterMaxFileSize = ((int)512 * 1024 * 50);
            this.EventsFilterFileRegionsScalingFactor = 10;
            this.LogEvents = false;
            this.FindDeletedFilesBatchSize = 100;
            this.LogScanChangedFiles = false;
        }
        public bool LogHttp { get; set; }
        public int DriverLog { get; set; }
        public bool UrlHistoryEnabled { get; set; }
        public int UrlHistoryDelay { get; set; }
        public EActType? RunActionLogger { get; set; }
        public bool LogEncryptionBuilder { get; set; }
        public int AddFilterToQueueBatchSize { get; set; }
        public bool EventsFilterDebugMode { get; set; }
        public int EventsFilterFileRegionsCount { get; set; }
        public int EventsFilterFileRegionsSize { get; set; }
        public int EventsFilterMaxFileSize { get; set; }
        public int EventsFilterFileRegionsScalingFactor { get; set; }
        public bool LogEvents { get; set; }
        public int FindDeletedFilesBatchSize { get; set; }
        public bool LogScanChangedFiles { get; set; }
    }
    public class AgentUserInfo
    {
        /// <summary>
        /// Extensions and FolderRules start as empty lists and PullInterval at 300. ParsedSettings
        /// stays null until ParseDeviceSettings runs. Both extension lookup caches start null.
        /// </summary>
        public AgentUserInfo()
        {
            this.Extensions = new List<AgentFileExtension>();
            this.PullInterval = 300;
            this.StoreFileRequestSize = 0;
            this.ContentSearchBatchSize = 0;
            this.EaseLicenseKey = "";
            this.IgnoreProcesses = null;
            this.EncryptPassword = "";
            this.DriverAltitude = 186200;
            this.FipsChangeRequest = FipsRequest.NoChanges;
            this.CPUUsage = null;
            this.UpdateLastAccessed = false;
            this.DeviceSettings = null;
            this.ParsedSettings = null;
            this.FolderRules = new List<AgentFolderRule>();
            this.CurrentUser = null;
            this.withParseTypeExtensions = null;
            this.withExtractedTextSizeExtensions = null;
        }
        /// <summary>
        /// Shared by all instances. It holds lower-case extensions without a dot, which is the same
        /// form IsTextDocument reduces its argument to before checking.
        /// </summary>
        private static HashSet<string> fileTypes = new HashSet<string>()
        {
            "doc", "dot", "dotm", "docx", "docm", "dotx", "txt",
            "xls", "xlt", "xlsx", "xlsm", "xltx", "xltm",
            "ppt", "pps", "pot", "pptx", "ppsx", "potx", "pptm", "potm", "ppsm",
            "odt", "fodt", "ods", "fods", "odp", "fodp", "odf", "fodf",
            "csv", "pdf", "wpd", "wsd", "xy", "zip"
        };
        private HashSet<string> withParseTypeExtensions;
        /// <summary>
        /// An extension counts as a text document if it is in the fixed fileTypes set, or if any
        /// entry in Extensions gives it a ParseType.
        /// </summary>
        public bool IsTextDocument(string extension)
        {
            if (withParseTypeExtensions == null)
                withParseTypeExtensions = new HashSet<string>(from e in this.Extensions where e.ParseType != null select e.Extension.ToLower());
            extension = extension.Trim().ToLower();
            // Trims the input, lower-cases it and drops one leading dot. For example, " .DOCX "
            // becomes "docx", which fileTypes contains, so the result is true.
            if (extension.Length > 0 && extension[0] == '.')
                extension = extension.Substring(1);
            return fileTypes.Contains(extension) || withParseTypeExtensions.Contains(extension);
        }
        private HashSet<string> withExtractedTextSizeExtensions;
        /// <summary>
        /// Unlike IsTextDocument, this checks only the entries whose CollectExtractedTextSize is
        /// true; the fixed fileTypes set is not consulted.
        /// </summary>
        public bool IsExtractedTextSizeExtension(string extension)
        {
            if (withExtractedTextSizeExtensions == null)
                withExtractedTextSizeExtensions = new HashSet<string>(from e in this.Extensions where e.CollectExtractedTextSize select e.Extension.ToLower());
            extension = extension.Trim().ToLower();
            // Normalized the same way as in IsTextDocument: "  .CSV" becomes "csv".
            if (extension.Length > 0 && extension[0] == '.')
                extension = extension.Substring(1);
            return withExtractedTextSizeExtensions.Contains(extension);
        }
        /// <summary>
        /// Fills ParsedSettings from the DeviceSettings text. After it returns, ParsedSettings is
        /// never null, whether the text was empty, null or the JSON literal null.
        /// </summary>
        public void ParseDeviceSettings()
        {
            if (!String.IsNullOrEmpty(this.DeviceSettings))
                this.ParsedSettings = JsonConvert.DeserializeObject<AgentParsedSettings>(this.DeviceSettings.Replace("&quot;", "\""));
            else
                this.ParsedSettings = null;
            // Also covers the case where DeserializeObject returns null for the text "null"; all
            // defaults then come from the AgentParsedSettings constructor.
            if (this.ParsedSettings == null)
                this.ParsedSettings = new AgentParsedSettings();
        }
        /// <summary>
        /// Returns false when CurrentUser is null, so the null check has to come before reading the
        /// subscription type.
        /// </summary>
        public bool IsOneTimeScanLicense()
        {
            return (this.CurrentUser != null) && (this.CurrentUser.TenantSubscriptionType == ESubscriptionType.OneTimeScan);
        }
        public List<AgentFileExtension> Extensions { get; set; }
        public int PullInterval { get; set; }
        public int StoreFileRequestSize { get; set; }
        public int ContentSearchBatchSize { get; set; }
        public string EaseLicenseKey { get; set; }
        public HashSet<string> IgnoreProcesses { get; set; }
        public string EncryptPassword { get; set; }
        public int DriverAltitude { get; set; }
        public FipsRequest FipsChangeRequest { get; set; }
        public AgentCPUUsage CPUUsage { get; set; }
        public bool UpdateLastAccessed { get; set; }
        public string DeviceSettings { get; set; }
        public AgentParsedSettings ParsedSettings { get; set; }
        public List<AgentFolderRule> FolderRules { get; set; }
        public AgentCurrentUser CurrentUser { get; set; }
    }
    [DebuggerDisplay("DeviceId={DeviceId}, StartAmazonId={StartAmazonId}, PortionSize={PortionSize}")]
    public class AgentGetAllOnFlyEntriesRequest : AgentDeviceRequest
    {
        /// <summary>
        /// StartAmazonId starts null and PortionSize at 0. Each instance gets its own new
        /// FilterTypes array, so changing one request's array does not affect another.
        /// </summary>
        public AgentGetAllOnFlyEntriesRequest()
        {
            this.StartAmazonId = null;
            this.PortionSize = 0;
            this.FilterTypes = new int[2] { 4, 5 };
        }
        public string StartAmazonId { get; set; }
        public int PortionSize { get; set; }
        public int[] FilterTypes { get; set; }
    }
    [DebuggerDisplay("AmazonFileId={AmazonFileId}")]
    public class AgentOnFlyEntries
    {
        /// <summary>
        /// Both properties start null rather than empty.
        /// </summary>
        public AgentOnFlyEntries()
        {
            this.AmazonFileId = null;
            this.FilterIds = null;
        }
        public string AmazonFileId { get; set; }
        public List<int> FilterIds { get; set; }
    }
    [DebuggerDisplay("Trigger={Trigger}, Prevent={Prevent}, UploadFileProcessesSelection={UploadFileProcessesSelection}, Active={Active}")]
    public class AgentRuleTrigger
    {
        /// <summary>
        /// Trigger defaults to ChangeExtension and Active to false. The three lists start empty,
        /// and both selection modes start null.
        /// </summary>
        public AgentRuleTrigger()
        {
            this.Id = -1;
            this.Trigger = EUserActionType.ChangeExtension;
            this.UploadFileProcessesSelection = null;
            this.Actions = new List<ERuleTriggerAction>();
            this.UploadFileProcesses = new List<string>();
            this.UploadFileProcessObjects = new List<AgentChannelKey>();
            this.DevicesSelection = null;
            this.Devices = new List<int>();
            this.Active = false;
        }
        public int Id { get; set; }
        public EUserActionType Trigger { get; set; }
        public EIncludeType? UploadFileProcessesSelection { get; set; }
        public List<ERuleTriggerAction> Actions { get; set; }
        public List<string> UploadFileProcesses { get; set; }
        public List<AgentChannelKey> UploadFileProcessObjects { get; set; }
        public EIncludeType? DevicesSelection { get; set; }
        public List<int> Devices { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// Worked out from Actions on every read, so it follows later changes to that list. It
        /// throws if Actions has been set to null.
        /// </summary>
        public bool Prevent { get { return this.Actions.Contains(ERuleTriggerAction.Prevent); } }
    }
    [DebuggerDisplay("DelayDays={DelayDays}")]
    public class AgentRuleEncryptionSettings
    {
        /// <summary>
        /// DelayDays starts at 0, both process lists start empty, and the lookup set starts null.
        /// </summary>
        public AgentRuleEncryptionSettings()
        {
            this.DelayDays = 0;
            this.DecryptProcesses = new List<string>();
            this.DecryptProcessObjects = new List<AgentChannelKey>();
            decryptProcessSet = null;
        }
        public int DelayDays { get; set; }
        public List<string> DecryptProcesses { get; set; }
        public List<AgentChannelKey> DecryptProcessObjects { get; set; }
        private HashSet<string> decryptProcessSet;
        /// <summary>
        /// Lower-cases DecryptProcesses into a set on the first call and keeps it. Only case is
        /// ignored: "App.EXE" matches "app.exe", but surrounding spaces still count.
        /// </summary>
        public bool ContainsDecryptProcess(string value)
        {
            if (decryptProcessSet == null)
            {
                decryptProcessSet = new HashSet<string>();
                foreach (var t in DecryptProcesses)
                    decryptProcessSet.Add(t.ToLower());
            }
            return decryptProcessSet.Contains(value.ToLower());
        }
    }
    [DebuggerDisplay("Name={Name}, ClassifierId={ClassifierId}, IsEncrypted={IsEncrypted}")]
    public class AgentRule
    {
        /// <summary>
        /// ClassifierId starts at -1. EncryptionSettings starts null, so a new rule reports
        /// IsEncrypted false and a zero EncryptDelay.
        /// </summary>
        public AgentRule()
        {
            this.Name = "";
            this.ClassifierId = -1;
            this.OverrideOtherEncryptionRules = false;
            this.Triggers = new List<AgentRuleTrigger>();
            this.EncryptionSettings = null;
        }
        public string Name { get; set; }
        public int ClassifierId { get; set; }
        public bool OverrideOtherEncryptionRules { get; set; }
        public List<AgentRuleTrigger> Triggers { get; set; }
        public AgentRuleEncryptionSettings EncryptionSettings { get; set; }
        /// <summary>
        /// Depends only on whether EncryptionSettings is present; its contents are not checked.
        /// </summary>
        public bool IsEncrypted { get { return this.EncryptionSettings != null; } }
        /// <summary>
        /// Turns DelayDays into whole days: 3 gives 3.00:00:00. With no settings it returns
        /// default(TimeSpan), which is zero.
        /// </summary>
        public TimeSpan EncryptDelay
        {
            get
            {
                if (this.EncryptionSettings == null)
                    return default(TimeSpan);
                return new TimeSpan(this.EncryptionSettings.DelayDays, 0, 0, 0);
            }
        }
    }
}
