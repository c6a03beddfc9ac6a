/*
 * Serializable data types for event filtering, with no logic of their own. A config holds a list
 * of filters, and each filter holds a list of rules, alongside a debug level, CPU usage, extension
 * aliases and file-region parameters. The constructors set the defaults: a new filter is inactive,
 * has Id -1, filters by content and must match all rules. A new rule is a case-insensitive
 * contains-text test with empty text.
 */
using Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DalneVia.Helpers
{
    [Serializable()]
    [DebuggerDisplay("RuleType={RuleType}, EntryCounter={EntryCounter}")]
    internal class EventsFilterRule
    {
        public EventsFilterRule()
        {
            this.RuleType = EMonitorRuleFilterType.ContainText;
            this.MinRepeat = 0;
            this.Text = "";
            this.NearbyWords = "";
            this.EntryCounter = false;
            this.IsCaseSensitive = false;
            // CheckMethod, CheckMethodScript and StreamNames start as null rather than empty, so
            // code reading a rule must handle null for all three.
            this.CheckMethod = null;
            this.CheckMethodScript = null;
            this.StreamNames = null;
        }

        public EMonitorRuleFilterType RuleType { get; set; }

        public int MinRepeat { get; set; }

        public string Text { get; set; }
        
        public string NearbyWords { get; set; }
        
        public bool EntryCounter { get; set; }

        public bool IsCaseSensitive { get; set; }

        public EMonitorRuleCheckMethod? CheckMethod { get; set; }

        public string CheckMethodScript { get; set; }

        public List<string> StreamNames { get; set; }
    }

    [Serializable()]
    [DebuggerDisplay("Id={Id}, Name={Name}, FilterType={FilterType}")]
    internal class EventsFilter
    {
        public EventsFilter()
        {
            this.Id = -1;
            this.Name = "";
            this.FilterType = EMonitorFilterType.ByContent;
            this.Match = EMonitorFilterMatch.AllRules;
            this.Active = false;
            this.CountUniqueEntries = false;
            // Rules starts as an empty list, unlike the optional rule fields, so rules can be
            // added to a new filter without a null check.
            this.Rules = new List<EventsFilterRule>();
        }
        
        public int Id { get; set; }

        public string Name { get; set; }

        public EMonitorFilterType FilterType { get; set; }

        public EMonitorFilterMatch Match { get; set; }

        public bool Active { get; set; }
        
        public bool CountUniqueEntries { get; set; }

        public List<EventsFilterRule> Rules { get; set; }
    }

    /// <summary>
    /// There is no constructor, so Source and Target stay null until they are set.
    /// </summary>
    [Serializable()]
    [DebuggerDisplay("Source={Source}, Target={Target}")]
    public class EventsFilterExtension
    {
        public string Source { get; set; }

        public string Target { get; set; }
    }

    [Serializable()]
    [DebuggerDisplay("Source={Source}, Target={Target}")]
    public class EventsFilterFileRegionsParams
    {
        /// <summary>
        /// Count, Size and ScalingFactor all start at zero.
        /// </summary>
        public EventsFilterFileRegionsParams()
        {
            Count = 0;
            Size = 0;
            ScalingFactor = 0;
        }

        public int Count { get; set; }

        public int Size { get; set; }

        public int ScalingFactor { get; set; }
    }

    /// <summary>
    /// Unlike the filter and rule classes, this one has no constructor. Filters, ExtensionAliases
    /// and FileRegionsParams are null until assigned, and DebugLevel and AllResults default to zero
    /// and false.
    /// </summary>
    [Serializable()]
    [DebuggerDisplay("DebugLevel={DebugLevel}, CPUUsage={CPUUsage}")]
    internal class EventsFilterConfig
    {   
        public List<EventsFilter> Filters { get; set; }

        public int DebugLevel { get; set; }

        public EAgentCPUUsage CPUUsage { get; set; }
        
        public bool AllResults { get; set; }

        public List<EventsFilterExtension> ExtensionAliases { get; set; }

        public EventsFilterFileRegionsParams FileRegionsParams { get; set; }
    }
}
