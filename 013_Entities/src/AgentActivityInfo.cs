/*
 * Holds a device's activity snapshot: queue length, system and user names, agent version, file
 * count and total size, a blacklist size and the device's source folder list.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentActivityInfo
    {
        public AgentActivityInfo()
        {
            DeviceId = -1;
            FilesInQueue = 0;
            SystemName = String.Empty;
            SystemUserName = String.Empty;
            AgentVersion = String.Empty;
            StatFilesCount = 0;
            StatFilesSize = 0;
            // Nullable, so null stays distinct from an explicit false.
            IsNet45 = null;
            BlackListSize = 0;
            // The folder list starts null, not empty, so readers must check before iterating.
            FileSourceFolders = null;
        }
        public Int32 DeviceId { get; set; }
        public Int32 FilesInQueue { get; set; }
        public string SystemName { get; set; }
        public string SystemUserName { get; set; }
        public string AgentVersion { get; set; }
        public Int32 StatFilesCount { get; set; }
        public Int64 StatFilesSize { get; set; }
        public bool? IsNet45 { get; set; }
        public Int32 BlackListSize { get; set; }
        public List<FileSourceFolderDeviceInfo> FileSourceFolders { get; set; }
    }
}
