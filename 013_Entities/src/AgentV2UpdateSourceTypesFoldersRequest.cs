/*
 * Device request carrying a list of file source folder entries for the inherited DeviceId; the
 * list starts null.
 */
using System.Collections.Generic;

namespace Entities
{
    public class AgentV2UpdateSourceTypesFoldersRequest : AgentV2DeviceRequest
    {
        public AgentV2UpdateSourceTypesFoldersRequest()
        {
            this.FileSourceFolders = null;
        }

        public List<FileSourceFolderDeviceInfo> FileSourceFolders { get; set; }
    }
}
