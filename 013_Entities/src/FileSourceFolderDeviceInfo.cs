/*
 * Names a folder with its file source type for a device's folder list; the type starts at the same
 * default as AgentContentFilter, and FolderName empty.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("FileSourceType={FileSourceType}, FolderName={FolderName}")]
    public class FileSourceFolderDeviceInfo
    {
         public FileSourceFolderDeviceInfo()
        {
            FileSourceType = EFileSourceType.DropBox;
            FolderName = String.Empty;
        }

        public EFileSourceType FileSourceType { get; set; }
        public string FolderName { get; set; }
    }
}
