/*
 * Result shapes for client update calls. Most derive from ClientUpdateRequestResult and carry an
 * ErrorMessage that starts empty. They add file versions, file attributes and times, a boolean,
 * device active state, needed log files, or combined device data. ClientUpdateGetMacVersionResult
 * instead derives from AgentResponseMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Entities
{
    /// <summary>
    /// Has no parameterless constructor, so every instance is built with a folder, a file name and
    /// a version.
    /// </summary>
    public class FileVersion
    {
        public FileVersion(string folder, string fileName, long version)
        {
            FileName = fileName;
            Version = version;
            Folder = folder;
        }

        public string FileName { get; set; }
        public long Version { get; set; }
        public string Folder { get; set; }
    }


    public class ClientUpdateRequestResult
    {
        public ClientUpdateRequestResult()
        {
            ErrorMessage = "";
        }

        public string ErrorMessage { get; set; }
    }

    public class ClientUpdateGetVersionsResult : ClientUpdateRequestResult
    {
        public ClientUpdateGetVersionsResult()
        {
            // Versions stays null until filled, unlike the inherited ErrorMessage, which starts
            // empty.
            Versions = null;
        }

        public List<FileVersion> Versions { get; set; }
    }

    public class ClientUpdateGetFileAttributesResult : ClientUpdateRequestResult
    {
        public ClientUpdateGetFileAttributesResult()
        {
            // Zero attributes and DateTime.MinValue times are the starting values before any are
            // set.
            Attributes = 0;
            CreationTime = default(DateTime);
            AccessTime = default(DateTime);
            WriteTime = default(DateTime);
        }
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime AccessTime { get; set; }
        public DateTime WriteTime { get; set; }
    }

    public class ClientUpdateGetMacVersionResult : AgentResponseMessage
    {
        public ClientUpdateGetMacVersionResult()
        {
            // Version is an int here, while ClientUpdateDeviceDataResult.Version is a string.
            Version = 0;
        }

        public int Version { get; set; }
    }

    public class ClientUpdateBooleanResult : ClientUpdateRequestResult
    {
        public ClientUpdateBooleanResult()
        {
            Value = false;
        }

        public bool Value { get; set; }
    }

    public class ClientUpdateDeviceActiveResult : ClientUpdateRequestResult
    {
        public ClientUpdateDeviceActiveResult()
        {
            Active = false;
            UnunstallKey = false;
        }

        public bool Active { get; set; }
        public bool UnunstallKey { get; set; }
    }

    /// <summary>
    /// Adds NeedFiles on top of the inherited Value flag; NeedFiles starts null.
    /// </summary>
    public class ClientUpdateLogNeedResult : ClientUpdateBooleanResult
    {
        public ClientUpdateLogNeedResult()
        {
            NeedFiles = null;
        }

        public string[] NeedFiles { get; set; }
    }

    [DebuggerDisplay("Active={Active}, UnunstallKey={UnunstallKey}, LogNeed={LogNeed}, Version={Version}")]
    public class ClientUpdateDeviceDataResult : ClientUpdateRequestResult
    {
        /// <summary>
        /// Combines the Active, UnunstallKey and LogNeed flags with the version fields. The three
        /// nullable members at the end are not set here and stay null until assigned.
        /// </summary>
        public ClientUpdateDeviceDataResult()
        {
            Active = false;
            UnunstallKey = false;
            LogNeed = false;
            NeedFiles = null;
            Version = "";
            VersionChecked = false;
        }

        public bool Active { get; set; }
        public bool UnunstallKey { get; set; }
        public bool LogNeed { get; set; }
        public string[] NeedFiles { get; set; }
        public string Version { get; set; }
        public bool VersionChecked { get; set; }
        public DateTime? NextVersionCheck { get; set; }
        public bool? IconExtensionEnabled { get; set; }
        public bool? MenuExtensionEnabled { get; set; }
    }

}
