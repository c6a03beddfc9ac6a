/*
 * Keeps channel and rule data in memory and matches file events against it, to decide which
 * protection rule an event falls under and whether it should be prevented. Prepare builds
 * everything from the Channels and Rules properties: a channel lookup, summary sets of watched
 * actions and processes, one cache item per active trigger with filters read from the database,
 * and the list of sensitive filters. FindRule and FindPreventRule first test an event against the
 * summary sets and only then walk the items, checking the user action before the file.
 * Content-filter hits per file come from a file-level cache, which queries the database on a miss.
 * Every public member calls Prepare first, and Unprepare releases the built state so the next call
 * rebuilds it from the current Channels and Rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DalneVia.Common;
using DalneVia.EaseFilter;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Lazily built lookup of protection rules and channels. Channels and Rules must be assigned
    /// before any public method or property is used, or Prepare throws.
    /// </summary>
    public class ProtectionRuleCache
    {
        #region Data_For_Check

        /// <summary>
        /// Channels keyed by lowercased process name. When names collide, the first channel wins.
        /// </summary>
        private Dictionary<string, ProtectionRuleChannelInfo> channelDictionary = null;
        /// <summary>
        /// Set only at the very end of Prepare, so a build that throws leaves it false and the next
        /// call tries the whole build again.
        /// </summary>
        private bool prepared = false;

        /// <summary>
        /// Summary of all active triggers, used as a cheap first check before the per-item walk.
        /// The prevent* fields below hold the same data for triggers with Prevent set.
        /// </summary>
        private bool preventionNeed = false;
        private bool saveAsPreventionNeed = false;
        /// <summary>
        /// Trigger types of every active trigger. The upload and download sets hold lowercased
        /// process names chosen by RemovableDeviceRead and RemovableDeviceWrite triggers.
        /// </summary>
        private HashSet<EUserActionType> userActions = null;
        private HashSet<string> uploadProcesses = null;
        private HashSet<string> downloadProcesses = null;
        private bool uploadSubserviceExist = false;
        private bool downloadSubserviceExist = false;
        /// <summary>
        /// The same sets built only from triggers that prevent. FindPreventRule passes these to
        /// EventPotentiallyNeed in place of the full ones.
        /// </summary>
        private HashSet<EUserActionType> preventUserActions = null;
        private HashSet<string> preventUploadProcesses = null;
        private HashSet<string> preventDownloadProcesses = null;
        private bool preventUploadSubserviceExist = false;
        private bool preventDownloadSubserviceExist = false;
        
        /// <summary>
        /// One item per active trigger, in rule order and then trigger order. FindRule returns the
        /// first item that matches, so this order decides which rule is reported.
        /// </summary>
        private List<ProtectionRuleCacheItem> items = null;
        /// <summary>
        /// Per-file content-filter results. It is recreated on each Prepare, which empties it.
        /// </summary>
        private ProtectionRuleFiltersCache filtersCache = null;

        /// <summary>
        /// Active, non-deleted filters marked sensitive. GetSensitiveType checks these instead of
        /// rules.
        /// </summary>
        private List<ProtectionRuleSensitiveFilter> sensitiveFilters = null;
        /// <summary>
        /// Rules keyed by their ClassifierId, for FindRuleByFilterId.
        /// </summary>
        private Dictionary<int, AgentRule> ruleByFilters = null;
        
        /// <summary>
        /// Lowercased names of channels typed System or Antivirus.
        /// </summary>
        private HashSet<string> systemProcesses = null;
        
        #endregion

        /// <summary>
        /// Input channel list. Besides feeding the dictionary, it is searched directly when an
        /// event's channel is resolved.
        /// </summary>
        public List<AgentStatisticChannel> Channels { get; set; }
        /// <summary>
        /// Input rules with their triggers. It is read again on every Prepare.
        /// </summary>
        public List<AgentRule> Rules { get; set; }

        #region Prepare_Build

        public ProtectionRuleCache()
        {
            Channels = null;
            Rules = null;
            prepared = false;
        }

        /// <summary>
        /// Builds the case-insensitive channel lookup. ProcessType is read through Value, so a
        /// channel without a type throws InvalidOperationException here.
        /// </summary>
        private void BuildChannelDictionary()
        {
            channelDictionary = new Dictionary<string, ProtectionRuleChannelInfo>();
            foreach (AgentStatisticChannel channel in Channels)
            {
                string c = channel.ProcessName.ToLower();
                if (!channelDictionary.ContainsKey(c)) 
                    channelDictionary.Add(c, new ProtectionRuleChannelInfo()
                    {
                        ProcessName = channel.ProcessName,
                        HumanName = channel.HumanName,
                        ProcessType = (EProcessType)channel.ProcessType.Value,
                        IsSubService = channel.IsSubService,
                        DataUploadPermission = channel.DataUploadPermission
                    });
            }
        }

        /// <summary>
        /// Adds one channel to a process set. A channel with an empty name is not added, but if it
        /// is a subservice it still raises the flag, so a subservice match can count even when no
        /// process name is recorded.
        /// </summary>
        private void AddChannelToProcessesAndSubservice(ProtectionRuleChannelInfo channel, HashSet<string> processes, ref bool subserviceExist)
        {
            if (!string.IsNullOrEmpty(channel.ProcessName))
                processes.Add(channel.ProcessName.ToLower());
            if (channel.IsSubService)
                subserviceExist = true;
        }

        /// <summary>
        /// Fills a process set from a trigger's channel selection. A null selection adds nothing.
        /// All and ExceptSelected only take channels of type Transport, while Selected takes any
        /// listed channel. Names not found in the dictionary are skipped.
        /// </summary>
        private void BuildProcessesAndSubservice(EIncludeType? channelsSelectionType, List<string> channels, HashSet<string> processes, ref bool subserviceExist)
        {

            if (channelsSelectionType != null)
            {
                switch (channelsSelectionType.Value)
                {
                    // Every Transport channel counts, whatever the list holds.
                    case EIncludeType.All:
                        foreach (var item in channelDictionary)
                            if (item.Value.ProcessType == EProcessType.Transport)
                                AddChannelToProcessesAndSubservice(item.Value, processes, ref subserviceExist);
                        break;
                    case EIncludeType.Selected:
                        foreach (string channelProcessName in channels)
                        {
                            var c = channelProcessName.ToLower();
                            if (channelDictionary.ContainsKey(c))
                            {
                                var channel = channelDictionary[c];
                                AddChannelToProcessesAndSubservice(channel, processes, ref subserviceExist);
                            }                                
                        }
                        break;
                    // Transport channels whose name is missing from the list, compared
                    // case-insensitively. For example, with Transport channels a and b and the
                    // list holding "A", only b is added.
                    case EIncludeType.ExceptSelected:
                        foreach (var item in channelDictionary)
                        {
                            string processName = item.Key;
                            if (item.Value.ProcessType == EProcessType.Transport &&
                                !channels.Any(c => c.ToLower() == processName))
                                AddChannelToProcessesAndSubservice(item.Value, processes, ref subserviceExist);
                        }                            
                        break;
                }
             }                
        } 
     
        /// <summary>
        /// Rebuilds the summary sets from scratch on each call. Only active triggers count.
        /// Prevention is also needed when any channel is Blocked, even if no trigger prevents.
        /// </summary>
        private void BuildAllUserActions()
        {
            preventionNeed = false;
            saveAsPreventionNeed = false;
            userActions = new HashSet<EUserActionType>();
            uploadProcesses = new HashSet<string>();
            downloadProcesses = new HashSet<string>();
            uploadSubserviceExist = false;
            downloadSubserviceExist = false;
            preventUserActions = new HashSet<EUserActionType>();
            preventUploadProcesses = new HashSet<string>();
            preventDownloadProcesses = new HashSet<string>();
            preventUploadSubserviceExist = false;
            preventDownloadSubserviceExist = false;
            
            foreach (AgentRule agentRule in Rules)
                foreach (AgentRuleTrigger trigger in agentRule.Triggers)
                {
                    if (trigger.Active)
                    {
                        if (trigger.Prevent)
                            preventionNeed = true;
                        if (trigger.Trigger == EUserActionType.SaveAs ||
                            trigger.Trigger == EUserActionType.SaveAsCtrlS)
                            saveAsPreventionNeed = true;

                        userActions.Add(trigger.Trigger);

                        // Both read and write triggers take their processes from the UploadFile
                        // selection fields. Read fills the upload set and write fills the download
                        // set.
                        if (trigger.Trigger == EUserActionType.RemovableDeviceRead)
                            BuildProcessesAndSubservice(trigger.UploadFileProcessesSelection, trigger.UploadFileProcessObjects.Select(p => p.Name).ToList(),
                                uploadProcesses, ref uploadSubserviceExist);
                        if (trigger.Trigger == EUserActionType.RemovableDeviceWrite)
                            BuildProcessesAndSubservice(trigger.UploadFileProcessesSelection, trigger.UploadFileProcessObjects.Select(p => p.Name).ToList(),
                                downloadProcesses, ref downloadSubserviceExist);

                        // A preventing trigger is also added to the prevent-only sets. Its entries
                        // in the full sets come from the steps above.
                        if (trigger.Prevent)
                        {
                            preventUserActions.Add(trigger.Trigger);
                            if (trigger.Trigger == EUserActionType.RemovableDeviceRead)
                                BuildProcessesAndSubservice(trigger.UploadFileProcessesSelection, trigger.UploadFileProcessObjects.Select(p => p.Name).ToList(),
                                    preventUploadProcesses, ref preventUploadSubserviceExist);
                            if (trigger.Trigger == EUserActionType.RemovableDeviceWrite)
                                BuildProcessesAndSubservice(trigger.UploadFileProcessesSelection, trigger.UploadFileProcessObjects.Select(p => p.Name).ToList(),
                                    preventDownloadProcesses, ref preventDownloadSubserviceExist);
                        }
                    }
                }
            
            // One blocked channel is enough, so the loop stops at the first.
            foreach (AgentStatisticChannel channel in Channels)
                if (channel.DataUploadPermission == ApplicationDataUploadPermission.Blocked)
                {
                    preventionNeed = true;
                    break;
                }
        }

        /// <summary>
        /// Builds one item's own process set, which CheckRuleUserAction tests for read and write
        /// events. Unlike the summary sets, All and ExceptSelected take channels of every type, not
        /// just Transport. A null selection leaves the set empty, so no read or write event matches
        /// that item.
        /// </summary>
        private void BuildItemProcessesAndSubServices(ProtectionRuleCacheItem item, AgentRuleTrigger trigger)
        {
            item.Processes = new HashSet<string>();
            if (trigger.UploadFileProcessesSelection != null)
                switch (trigger.UploadFileProcessesSelection.Value)
                {
                    // All also adds the "!undefined!" marker, so the item matches Open events from
                    // processes that no channel describes.
                    case EIncludeType.All:
                        foreach (var channel in channelDictionary)
                            item.Processes.Add(channel.Key);
                        // This is added to handle undefined processes
                        item.Processes.Add("!undefined!");
                        break;
                    case EIncludeType.Selected:
                        foreach (string channelProcessName in trigger.UploadFileProcessObjects.Select(p => p.Name))
                        {
                            var c = channelProcessName.ToLower();
                            if (channelDictionary.ContainsKey(c))
                                item.Processes.Add(c);
                        }
                        break;
                    // The marker is added inside the loop, so it is present only when at least one
                    // channel exists.
                    case EIncludeType.ExceptSelected:
                        foreach (var item1 in channelDictionary)
                        {
                            string processName = item1.Key;
                            if (!trigger.UploadFileProcessObjects.Any(c => c.Name.ToLower() == processName))
                                item.Processes.Add(processName);
                           // This is added to handle undefined processes
                            item.Processes.Add("!undefined!");
                        }
                        break;
                }
        }

        /// <summary>
        /// Reads a filter's extensions into the set, adding a leading dot where one is missing, for
        /// example "txt" becomes ".txt". Case is kept as stored.
        /// </summary>
        private void AddContentFilterExtensions(SqlCePooledConnection connection, SqlCePooledTransaction transaction, HashSet<string> extensions, int filterId)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                       "select Extension from ContentFilterExtensions where FilterId=@FilterId", connection, transaction))
            {
                command.SetParamValue("@FilterId", filterId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string ext = (string) reader["Extension"];
                        if (!ext.StartsWith(".")) ext = "."+ext;
                        extensions.Add(ext);
                    }
                }
            }
        }
        
        /// <summary>
        /// Loads the filter named by the rule's ClassifierId into the item. If no row exists, the
        /// item keeps empty filter sets. By-content and compound filters are stored only by id and
        /// checked later against per-file entries.
        /// </summary>
        private void DoLoadItemFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, 
            ProtectionRuleCacheItem item, AgentRule rule)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                       "select FilterType, DeviceId, FolderName from ContentFilters where Id=@Id ", connection, transaction))
            {
                command.SetParamValue("@Id", rule.ClassifierId);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        EMonitorFilterType filterType = (EMonitorFilterType) (int) reader["FilterType"];
                        int? deviceId = (int?)(SQLLiteHelper.GetFieldNullableValue(reader["DeviceId"]));
                        string folderName = (string)(SQLLiteHelper.GetFieldNullableValue(reader["FolderName"]));
                        switch (filterType)
                        {
                            case EMonitorFilterType.Compound:
                            case EMonitorFilterType.ByContent:
                                item.ContentFilters.Add(rule.ClassifierId);
                                break;
                            case EMonitorFilterType.Folder:
                                // Folder filters need both a device and a folder name. If either
                                // is null, nothing is added.
                                if (deviceId != null && folderName != null)
                                {
                                    // A trailing backslash keeps prefix matching to whole folders,
                                    // for example "C:\Data" becomes "c:\data\", which does not
                                    // match "c:\database\x". An empty name stays empty and later
                                    // matches every file on that device.
                                    if (!string.IsNullOrEmpty(folderName))
                                        if (!folderName.EndsWith("\\"))
                                            folderName = folderName + "\\";
                                    ProtectionRuleFolder folder = new ProtectionRuleFolder()
                                    {
                                        DeviceId = (int)deviceId,
                                        FolderName = folderName.ToLower()
                                    };
                                    item.Folders.Add(folder);
                                }
                                break;
                            // Extension filters keep their list in a separate table, which is read
                            // here inside the same transaction.
                            case EMonitorFilterType.Extension:
                                AddContentFilterExtensions(connection, transaction, item.Extensions, rule.ClassifierId);
                                break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Fresh sets are created before loading, because CheckRuleFile tests their Count and
        /// expects them to be non-null even when nothing is loaded.
        /// </summary>
        private void LoadItemFilter(SqlCePooledConnection connection, SqlCePooledTransaction transaction, ProtectionRuleCacheItem item, AgentRule rule)
        {
            item.ContentFilters = new HashSet<int>();
            item.Extensions = new HashSet<string>();
            item.Folders = new HashSet<ProtectionRuleFolder>(); 
            DoLoadItemFilter(connection, transaction, item, rule);
        }

        /// <summary>
        /// Creates one item per active trigger, with its Id taken from the trigger and its name
        /// from the rule. All triggers of one rule load the same filter, since it is looked up by
        /// the rule's ClassifierId.
        /// </summary>
        private void BuildItems()
        {
            items = new List<ProtectionRuleCacheItem>();

        // One pooled connection and one read-committed transaction serve all filter queries of the
        // build.
        SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                foreach (AgentRule agentRule in Rules)
                    foreach (AgentRuleTrigger trigger in agentRule.Triggers.Where(t => t.Active))
                    {
                        ProtectionRuleCacheItem item = new ProtectionRuleCacheItem()
                        {
                            Id = trigger.Id,
                            Name = agentRule.Name,
                            UserActionType = trigger.Trigger,
                            Prevent = trigger.Prevent
                        };
                        // Only read and write triggers get a process set. CheckRuleUserAction
                        // reads Processes only after checking for these two types, so the other
                        // items need none.
                        if (trigger.Trigger == EUserActionType.RemovableDeviceWrite ||
                            trigger.Trigger == EUserActionType.RemovableDeviceRead)
                            BuildItemProcessesAndSubServices(item, trigger);
                        LoadItemFilter(connection, transaction, item, agentRule);
                        items.Add(item);
                    }
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Appends each sensitive filter to the sensitiveFilters list, which must already exist.
        /// Extension filters load their list and folder filters get a normalized folder. By-content
        /// and compound filters keep only their Id.
        /// </summary>
        private void DoBuildSensitiveFilters(SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                "select Id, Name, FilterType, DeviceId, FolderName from ContentFilters where Active=1 and Deleted=0 and SensitiveType=1", 
                connection, transaction))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ProtectionRuleSensitiveFilter filter = new ProtectionRuleSensitiveFilter();
                        // Id is read as a long and narrowed to int.
                        filter.Id = (int)(long) reader["Id"];
                        filter.Name = (string) reader["Name"];
                        filter.FilterType = (EMonitorFilterType) (int) reader["FilterType"];
                        switch (filter.FilterType)
                        {
                            case EMonitorFilterType.Extension:
                                filter.Extensions = new HashSet<string>();
                                AddContentFilterExtensions(connection, transaction, filter.Extensions, filter.Id);
                                break;
                            case EMonitorFilterType.Folder:
                                int? deviceId = (int?)(SQLLiteHelper.GetFieldNullableValue(reader["DeviceId"]));
                                string folderName = (string)(SQLLiteHelper.GetFieldNullableValue(reader["FolderName"]));
                                if (!string.IsNullOrEmpty(folderName))
                                    if (!folderName.EndsWith("\\"))
                                        folderName = folderName + "\\";
                                filter.Folder = new ProtectionRuleFolder()
                                {
                                    DeviceId = (int)deviceId,
                                    FolderName = folderName.ToLower()
                                };
                                break;
                        }
                        sensitiveFilters.Add(filter);
                    }
                }
            }
        }
        
        /// <summary>
        /// Starts from an empty list, so if no connection is available, nothing counts as
        /// sensitive.
        /// </summary>
        private void BuildSensitiveFilters()
        {
            sensitiveFilters = new List<ProtectionRuleSensitiveFilter>();

            SqlCePooledConnection connection = SqlCePool.GetConnection();
            if (connection == null) return;
            using (SqlCePooledTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                DoBuildSensitiveFilters(connection, transaction);
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Builds everything once and returns early if already built. The channel dictionary must
        /// come before the user-action and item builds, which look channels up in it.
        /// Dictionary.Add throws ArgumentException if two rules share a ClassifierId, and prepared
        /// then stays false.
        /// </summary>
        public void Prepare()
        {
            if (prepared) return;
            if (Channels == null || Rules == null)
                throw new Exception("ProtectionRuleCache is not ready");
            // Built from the raw channel list, so a later duplicate name is still included here
            // even though the dictionary skips it.
            systemProcesses = new HashSet<string>(
                                Channels
                                    .Where(c => c.ProcessType == (int)EProcessType.System ||
                                                c.ProcessType == (int)EProcessType.Antivirus)
                                    .Select(c => c.ProcessName.ToLower()));
            BuildChannelDictionary();
            BuildAllUserActions();
            BuildItems();
            BuildSensitiveFilters();
            // A new file cache on every build means no file results survive a rebuild.
            filtersCache = new ProtectionRuleFiltersCache();
            ruleByFilters = new Dictionary<int, AgentRule>();
            foreach (AgentRule rule in Rules)
            {
                ruleByFilters.Add(rule.ClassifierId, rule);
            }
            prepared = true;
        }

        /// <summary>
        /// Drops the built state but keeps Channels and Rules. The next public call runs Prepare
        /// again, picking up any values assigned in between. Does nothing if not prepared.
        /// </summary>
        public void Unprepare()
        {            
            if (!prepared) return;
            systemProcesses = null;
            channelDictionary = null;
            
            preventionNeed = false;
            saveAsPreventionNeed = false;
            userActions = null;
            uploadProcesses = null;
            downloadProcesses = null;
            uploadSubserviceExist = false;
            downloadSubserviceExist = false;
            preventUserActions = null;
            preventUploadProcesses = null;
            preventDownloadProcesses = null;
            preventUploadSubserviceExist = false;
            preventDownloadSubserviceExist = false;

            items = null;
            sensitiveFilters = null;
            filtersCache = null;

            prepared = false;
        }

        #endregion

        #region Rule_Find
        
        /// <summary>
        /// Quick check of an event against the summary sets passed in, so the full and prevent-only
        /// sets share one logic. It returns true when some item could match, and FindRule then
        /// confirms per item. A channel that cannot be resolved yields "", which is never in a
        /// process set because empty names are not added.
        /// </summary>
        private bool EventPotentiallyNeed(EaseFilterEventInfo info, HashSet<EUserActionType> userActions, 
            HashSet<string> uploadProcesses, HashSet<string> downloadProcesses, bool uploadSubserviceExist, bool downloadSubserviceExist)
        {
            switch (info.EventKind)
            {
                // Reads from a fixed drive count for RemovableDeviceRead. A process that matches
                // no channel always passes here; items then require the "!undefined!" marker.
                case EaseFilterEventKind.Open:
                    if (info.DriveType == DriveType.Fixed && 
                        userActions.Contains(EUserActionType.RemovableDeviceRead))
                    {
                        if (CheckIsChannelUnDefined(info))
                            return true;
                        if (uploadProcesses.Contains(GetChannelName(info).ToLower()))
                            return true;
                    }
                    break;
                // Writes count on any drive type. Any subservice on the event passes when some
                // write trigger selected a subservice channel.
                case EaseFilterEventKind.Create:
                case EaseFilterEventKind.Change:
                    if (userActions.Contains(EUserActionType.RemovableDeviceWrite))
                    {
                        if (downloadProcesses.Contains(GetChannelName(info).ToLower()))
                            return true;
                        if (downloadSubserviceExist && !string.IsNullOrEmpty(info.SubService))
                            return true;
                    }
                    break;
                case EaseFilterEventKind.Delete:
                    if (info.DriveType == DriveType.Fixed && userActions.Contains(EUserActionType.ProtectFolderContentFromDeletion))
                        return true;
                    break;
                // The extension check returns directly, so on a fixed drive with ModifyExtension
                // watched, the write check below is not reached. For example, renaming "a.txt" to
                // "a.doc" returns true, while "a.txt" to "b.txt" returns false.
                case EaseFilterEventKind.Rename:
                    if (info.DriveType == DriveType.Fixed && userActions.Contains(EUserActionType.ModifyExtension))
                        return info.Extension != info.OldExtension;
                    if (userActions.Contains(EUserActionType.RemovableDeviceWrite))
                    {
                        if (downloadProcesses.Contains(GetChannelName(info).ToLower()))
                            return true;
                        if (downloadSubserviceExist && !string.IsNullOrEmpty(info.SubService))
                            return true;
                    }
                    break;
                // SaveAs means removable to fixed, and SaveAsCtrlS means fixed to removable,
                // judged by the drive types of the new and old paths.
                case EaseFilterEventKind.Move:
                case EaseFilterEventKind.Copy:
                case EaseFilterEventKind.SaveAs:
                    if (info.DriveType == DriveType.Fixed &&
                        info.OldDriveType == DriveType.Removable &&
                        userActions.Contains(EUserActionType.SaveAs))
                        return true;
                    if (info.DriveType == DriveType.Removable &&
                        info.OldDriveType == DriveType.Fixed &&
                        userActions.Contains(EUserActionType.SaveAsCtrlS))
                        return true;
                    break;
            }
            return false;
        }
        
        /// <summary>
        /// True when any pattern matches the subservice by domain-name comparison. An empty list
        /// gives false.
        /// </summary>
        private bool CheckSubserviceByPatterns(List<string> patterns, string subService)
        {
            foreach (string pattern in patterns)
                if (OtherFunc.CompareDomainNames(pattern, subService))
                    return true;
            return false;
        }
        
        /// <summary>
        /// A channel is defined when a non-subservice channel has the same process name, ignoring
        /// case, or a subservice channel matches the event's SubService by domain name. The
        /// &amp;&amp; operators bind before ||, so these are the two alternatives.
        /// </summary>
        private bool CheckIsChannelUnDefined(EaseFilterEventInfo info)
        {
            var channelInfo = Channels.Where(i => !i.IsSubService && i.ProcessName.ToLower() == info.ProcessName.ToLower() ||
                                                  i.IsSubService && OtherFunc.CompareDomainNames(i.ProcessName, info.SubService))
                .FirstOrDefault();
            return channelInfo == null;
        }
        
        /// <summary>
        /// Resolves the event to a channel name, preferring a subservice match when the event has a
        /// SubService and otherwise matching by process name. It returns the name as stored, so
        /// callers lowercase it, or "" when nothing matches.
        /// </summary>
        private string GetChannelName(EaseFilterEventInfo info)
        {
            var channelInfo = Channels.Where(i => info.SubService != null && i.IsSubService &&
                                                  OtherFunc.CompareDomainNames(i.ProcessName, info.SubService)).FirstOrDefault();
            if (channelInfo == null)
                channelInfo = Channels.Where(i => i.ProcessName.ToLower() == info.ProcessName.ToLower()).FirstOrDefault();
            
            if (channelInfo == null)
                return "";
            else
                return channelInfo.ProcessName;
        }

        /// <summary>
        /// Per-item form of EventPotentiallyNeed, tested against one item's type and process set.
        /// Unlike the summary check, an unresolved Open needs the item to hold "!undefined!", and
        /// writes have no subservice shortcut, only the channel name.
        /// </summary>
        private bool CheckRuleUserAction(EaseFilterEventInfo info, ProtectionRuleCacheItem rule)
        {            
            switch (info.EventKind)
            {
                case EaseFilterEventKind.Open:
                    if (info.DriveType == DriveType.Fixed && 
                        rule.UserActionType == EUserActionType.RemovableDeviceRead)
                    {
                        if (CheckIsChannelUnDefined(info) && rule.Processes.Contains("!undefined!"))
                            return true;
                        if (rule.Processes.Contains(GetChannelName(info).ToLower()))
                            return true;
                    }
                    break;
                case EaseFilterEventKind.Create:
                case EaseFilterEventKind.Change:
                    if (rule.UserActionType == EUserActionType.RemovableDeviceWrite && 
                        rule.Processes.Contains(GetChannelName(info).ToLower()))
                        return true;
                    break;
                case EaseFilterEventKind.Delete:
                    if (info.DriveType == DriveType.Fixed && rule.UserActionType == EUserActionType.ProtectFolderContentFromDeletion)
                        return true;
                    break;
                case EaseFilterEventKind.Rename:
                    if (info.DriveType == DriveType.Fixed && rule.UserActionType == EUserActionType.ModifyExtension)
                        return info.Extension != info.OldExtension;
                    if (rule.UserActionType == EUserActionType.RemovableDeviceWrite &&
                        rule.Processes.Contains(GetChannelName(info).ToLower()))
                        return true;
                    break;
                case EaseFilterEventKind.Move:
                case EaseFilterEventKind.Copy:
                case EaseFilterEventKind.SaveAs:
                    if (info.DriveType == DriveType.Fixed &&
                        info.OldDriveType == DriveType.Removable &&
                        rule.UserActionType == EUserActionType.SaveAs)
                        return true;
                    if (info.DriveType == DriveType.Removable &&
                        info.OldDriveType == DriveType.Fixed &&
                        rule.UserActionType == EUserActionType.SaveAsCtrlS)
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// For ModifyExtension, SaveAs and SaveAsCtrlS rules, file checks use the old path and
        /// extension, the source of the rename or copy.
        /// </summary>
        private bool IsOldFileNeed(ProtectionRuleCacheItem rule)
        {
            return rule.UserActionType == EUserActionType.ModifyExtension ||
                   rule.UserActionType == EUserActionType.SaveAs ||
                   rule.UserActionType == EUserActionType.SaveAsCtrlS;
        }
        
        /// <summary>
        /// For sensitive filters, the choice depends on the event: move, rename, save-as and copy
        /// use the old path.
        /// </summary>
        private bool IsOldFileNeed(EaseFilterEventInfo info)
        {
            return info.EventKind == EaseFilterEventKind.Move ||
                   info.EventKind == EaseFilterEventKind.Rename ||
                   info.EventKind == EaseFilterEventKind.SaveAs ||
                   info.EventKind == EaseFilterEventKind.Copy;
        }
        
        /// <summary>
        /// Finds the DeviceFiles row by the hash of the lowercased name plus the name, then
        /// compares again ignoring case. Returns the first match's Id, or -1 if none.
        /// </summary>
        private int GetFileId(string fileName, SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                       "select Id,FileName from DeviceFiles where FileNameHash=@FileNameHash and FileName=@FileName",
                       connection, transaction))
            {
                command.SetParamValue("@FileNameHash", fileName.ToLower().GetHashCode());
                command.SetParamValue("@FileName", fileName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (((string) reader["FileName"]).ToLower() == fileName.ToLower())
                            return (int) (long) reader["Id"];
                    }
                }
            }
            return -1;        
        }

        /// <summary>
        /// Maps each filter id found in the file to its entry counts. Dictionary.Add throws if the
        /// same FilterId appears twice for one file.
        /// </summary>
        private void DoLoadFileContentFilters(int fileId, Dictionary<int, FileStatisticFilterEntry> filters,
            SqlCePooledConnection connection, SqlCePooledTransaction transaction)
        {
            using (SqlCePooledCommand command = new SqlCePooledCommand(
                       "select FilterId, EntryCount, UniqueEntryCount from ContentEntries where FileId=@FileId",
                       connection, transaction))
            {
                command.SetParamValue("@FileId", fileId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        FileStatisticFilterEntry item = new FileStatisticFilterEntry()
                        {
                            EntryCount = (int) reader["EntryCount"],
                            UniqueEntryCount = (int) reader["UniqueEntryCount"]
                        };
                        filters.Add((int) reader["FilterId"], item);
                    }
                }
            }
        }

        /// <summary>
        /// Ids that are not positive, including the -1 for an unknown file, leave the dictionary
        /// empty, which means the file has no content-filter hits.
        /// </summary>
        private void LoadFileFilters(string fileName, Dictionary<int, FileStatisticFilterEntry> allFilters)
        {
            SqlCePooledConnection connection = SqlCePool.GetConnection();
            using (SqlCePooledTransaction transaction =
                   connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                int fileId = GetFileId(fileName, connection, transaction);
                if (fileId > 0)
                    DoLoadFileContentFilters(fileId, allFilters, connection, transaction);
                transaction.Commit();
            }        
        }
        
        /// <summary>
        /// Returns a file's content-filter hits and encryption state, from the cache if present,
        /// otherwise from the database and the encryption queue. The loaded result is cached even
        /// when it is empty, and stays until DeleteFromContentFiltersCache,
        /// ClearContentFiltersCache or a rebuild.
        /// </summary>
        public void GetFileParams(string fileName, out Dictionary<int, FileStatisticFilterEntry> filters, out bool isEncrypted)
        {
            Prepare();
            
            if (!filtersCache.Find(fileName, out filters, out isEncrypted)) 
            {
                filters = new Dictionary<int, FileStatisticFilterEntry>();
                LoadFileFilters(fileName, filters);
                isEncrypted = AgentGlobal.EncryptionQueue.IsFileEncrypted(fileName);
                filtersCache.Update(fileName, filters, isEncrypted);
            }
        }
        
        /// <summary>
        /// Same lookup, keeping only the filter dictionary keyed by filter id.
        /// </summary>
        public Dictionary<int, FileStatisticFilterEntry> GetFileContentFilters(string fileName)
        {
            Dictionary<int, FileStatisticFilterEntry> filters;
            GetFileParams(fileName, out filters, out _);
            return filters;
        }
        
        private bool CheckFileOnContentFilter(string fileName, int filterId)
        {
            return
                GetFileContentFilters(fileName).ContainsKey(filterId);
        }
        
        /// <summary>
        /// True when the file has a hit on any of the given filters. An id of -1 in the set stands
        /// for a file with no hits at all. For example, with {-1, 5}, a file with no entries
        /// matches, one with filter 5 matches, and one with only filter 7 does not.
        /// </summary>
        private bool CheckFileOnContentFilters(string fileName, HashSet<int> filters)
        {
            bool result = false;
            var fileFilters = GetFileContentFilters(fileName);
            if (fileFilters.Count == 0 && filters.Contains(-1)) 
                result = true;
            foreach (var filterInFile in fileFilters)
            {
                if (filters.Contains(filterInFile.Key))
                    result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Checks the file side of an item in a fixed order: extension, folder, content. The first
        /// hit sets the reason and skips the rest. On no match, reason stays "".
        /// </summary>
        private bool CheckRuleFile(EaseFilterEventInfo info, ProtectionRuleCacheItem rule, out string reason)
        {
            reason = "";
            var result = false;
            
            if (!result && rule.Extensions.Count > 0)
            {
                string ext = IsOldFileNeed(rule) ? info.OldExtension.ToLower() : info.Extension.ToLower();
                if (rule.Extensions.Contains(ext))
                {
                    reason = "By Extension";
                    result = true;
                }
            }            
            if (!result && rule.Folders.Count > 0)
            {
                string fileName = (IsOldFileNeed(rule) ? info.OldFileName : info.FileName).Replace('/', '\\').ToLower();
                foreach (ProtectionRuleFolder folder in rule.Folders)
                {
                    // Folders apply only on the device this agent reports as ServerApi.DeviceId.
                    // The path is normalized to backslashes and lowercased, so "C:/Data/x.txt"
                    // becomes "c:\data\x.txt" and matches folder "c:\data\".
                    if (folder.DeviceId == ServerApi.DeviceId)
                        if (String.IsNullOrEmpty(folder.FolderName) || fileName.StartsWith(folder.FolderName))
                        {
                            reason = "By Folder";
                            result = true;
                        }
                }
            }
            if (!result && rule.ContentFilters.Count > 0)
            {
                // The name is lowercased before lookup, so the file cache is keyed by lowercased
                // names on this path.
                string fileName = IsOldFileNeed(rule) ? info.OldFileName.ToLower() : info.FileName.ToLower();
                if (CheckFileOnContentFilters(fileName, rule.ContentFilters))
                {
                    reason = "By Policy";
                    result = true;
                }
            }
 
            // For copies between drives under a rule with no filter at all, every file matches.
            if (!result && (rule.UserActionType == EUserActionType.SaveAs ||
                rule.UserActionType == EUserActionType.SaveAsCtrlS))
            {
                // A SaveAs rule whose extension filter did not match does not get this reason,
                // since its Extensions set is not empty.
                string fileName = IsOldFileNeed(rule) ? info.OldFileName.ToLower() : info.FileName.ToLower();
                if ((rule.ContentFilters.Count == 0 && rule.Extensions.Count == 0 && rule.Folders.Count == 0) || CheckFileOnContentFilters(fileName, rule.ContentFilters))
                {
                    reason = "Removable Device";
                    result = true;
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Report for a matched item. RuleId is the trigger's Id, copied into the item.
        /// </summary>
        private ProtectionRuleInformation CreateProtectionRuleInformation(ProtectionRuleCacheItem rule, string reason) { 
            return new ProtectionRuleInformation() {
                RuleId = rule.Id,
                RuleName = rule.Name,
                Reason = reason
            };
        }

        /// <summary>
        /// Report for a process-level block, which has no rule behind it. RuleId is -1 and the
        /// process name takes the rule name's place.
        /// </summary>
        private ProtectionRuleInformation CreateProtectionRuleInformation(EaseFilterEventInfo info, string reason)
        {
            return new ProtectionRuleInformation() {
                RuleId = -1,
                RuleName = info.ProcessName,
                Reason = reason
            };
        }
        
        /// <summary>
        /// Returns the first item, in items order, whose action and file both match, or null. Items
        /// are walked only after the summary check passes.
        /// </summary>
        public ProtectionRuleInformation FindRule(EaseFilterEventInfo info)
        {
            Prepare();
            
            if (EventPotentiallyNeed(info, userActions, uploadProcesses, downloadProcesses, uploadSubserviceExist, downloadSubserviceExist))
                foreach (ProtectionRuleCacheItem rule in items)
                {
                    string reason;
                    if (CheckRuleUserAction(info, rule) && CheckRuleFile(info, rule, out reason))
                        return CreateProtectionRuleInformation(rule, reason);
                }
            return null;
        }
        
        /// <summary>
        /// Process permissions come before rules: a Blocked process gets a By Process report for
        /// any event, and an Unblocked one returns null without checking rules. Lookup uses the
        /// event's process name only, not its subservice. Other permission values fall through to
        /// the preventing items.
        /// </summary>
        public ProtectionRuleInformation FindPreventRule(EaseFilterEventInfo info)
        {
            Prepare();

            var processName = info.ProcessName.ToLower();
            if (channelDictionary.ContainsKey(processName))
            {
                ProtectionRuleChannelInfo channelInfo = channelDictionary[processName];
                if (channelInfo.DataUploadPermission == ApplicationDataUploadPermission.Blocked)
                    return CreateProtectionRuleInformation(info, "By Process");
                else if (channelInfo.DataUploadPermission == ApplicationDataUploadPermission.Unblocked)
                    return null;
            }
            
            if (EventPotentiallyNeed(info, preventUserActions, preventUploadProcesses, preventDownloadProcesses, preventUploadSubserviceExist, preventDownloadSubserviceExist))
                foreach (ProtectionRuleCacheItem rule in items.Where(r => r.Prevent))
                {
                    string reason;
                    if (CheckRuleUserAction(info, rule) && CheckRuleFile(info, rule, out reason))
                        return CreateProtectionRuleInformation(rule, reason);
                }
            return null;
        }

        /// <summary>
        /// Returns the rule built from the given ClassifierId, or null if none.
        /// </summary>
        public AgentRule FindRuleByFilterId(int filterId)
        {
            Prepare();
            if (ruleByFilters.ContainsKey(filterId))
                return ruleByFilters[filterId];
            return null;
        }

        #endregion

        #region Filters_For_Event_Info

        /// <summary>
        /// Applies one sensitive filter by its type. Content filters use the file's cached hits for
        /// that filter id. Other filter types never match.
        /// </summary>
        private bool CheckEventForFilter(EaseFilterEventInfo info, ProtectionRuleSensitiveFilter filter)
        {
            if (filter.FilterType == EMonitorFilterType.Extension)
            {
                string ext = IsOldFileNeed(info) ? info.OldExtension.ToLower() : info.Extension.ToLower();
                if (filter.Extensions.Contains(ext))
                    return true;
            } 
            else if (filter.FilterType == EMonitorFilterType.Folder)
            {
                string fileName = (IsOldFileNeed(info) ? info.OldFileName : info.FileName).Replace('/', '\\').ToLower();
                if (filter.Folder.DeviceId == ServerApi.DeviceId && 
                    (String.IsNullOrEmpty(filter.Folder.FolderName) || fileName.StartsWith(filter.Folder.FolderName)))
                    return true;
            }
            else if (filter.FilterType == EMonitorFilterType.ByContent || filter.FilterType == EMonitorFilterType.Compound)
            {
                string fileName = IsOldFileNeed(info) ? info.OldFileName.ToLower() : info.FileName.ToLower();
                if (CheckFileOnContentFilter(fileName, filter.Id))
                    return true;
            }    
            return false;               
        }

        /// <summary>
        /// Sensitive as soon as any filter matches. No filters, or none matching, gives
        /// NoSensitive.
        /// </summary>
        public EMonitorFilterSensitiveType GetSensitiveType(EaseFilterEventInfo info)
        {
            Prepare();
            foreach (ProtectionRuleSensitiveFilter filter in sensitiveFilters)
                if (CheckEventForFilter(info, filter))
                    return EMonitorFilterSensitiveType.Sensitive;
            return EMonitorFilterSensitiveType.NoSensitive;
        }

        #endregion
 
        #region Extra_Functions

        /// <summary>
        /// Prepare runs first so the cache exists. Every file is loaded again on next use.
        /// </summary>
        public void ClearContentFiltersCache()
        {
            Prepare();
            filtersCache.Clear();
        }
        
        /// <summary>
        /// Forgets one file, for example after its content changed, so its next lookup reloads it.
        /// The key should be cased as it was cached.
        /// </summary>
        public void DeleteFromContentFiltersCache(string fileName)
        {
            Prepare();
            filtersCache.Delete(fileName);
        }
        
        /// <summary>
        /// Returns the internal dictionary itself, so changes made by the caller affect later
        /// lookups.
        /// </summary>
        public Dictionary<string, ProtectionRuleChannelInfo> GetChannelDictionary()
        {
            Prepare();
            return channelDictionary;
        }

        /// <summary>
        /// Case-insensitive check against channels typed System or Antivirus.
        /// </summary>
        public bool IsSystemProcess(string processName)
        {
            Prepare();
            return systemProcesses.Contains(processName.ToLower());
        }

        #endregion

        #region Properties_and_Methods_for_watchdog_tests

        /// <summary>
        /// True when an active trigger prevents or any channel is Blocked.
        /// </summary>
        public bool PreventionNeed
        {
            get { Prepare(); return preventionNeed; }
        }

        /// <summary>
        /// True when an active preventing read or write trigger selected a subservice channel.
        /// </summary>
        public bool SubservicePreventionNeed
        {
            get { Prepare(); return preventUploadSubserviceExist || preventDownloadSubserviceExist; }
        }

        /// <summary>
        /// True when any active trigger is SaveAs or SaveAsCtrlS, whether or not it prevents.
        /// </summary>
        public bool SaveAsPreventionNeed
        {
            get { Prepare(); return saveAsPreventionNeed; }
        }

        #endregion
    }
}
