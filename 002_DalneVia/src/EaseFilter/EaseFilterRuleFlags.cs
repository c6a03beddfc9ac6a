using System;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// Whether a filter rule includes or excludes the files its masks match.
    /// </summary>
    public enum EaseFilterAccessFlag : uint
    {
        EXCLUDE_FILTER_RULE = 0,
        INCLUDE_FILTER_RULE = 1,
    }

    /// <summary>
    /// File events a rule reports; a message of type 0x10001 carries a set of them in InfoClass.
    /// </summary>
    [Flags]
    public enum EaseFilterEventType : uint
    {
        CREATED = 0x20,
        WRITTEN = 0x40,
        RENAMED = 0x80,
        DELETED = 0x100,
        SECURITY_CHANGED = 0x200,
        INFO_CHANGED = 0x400,
        READ = 0x800,
    }
}
