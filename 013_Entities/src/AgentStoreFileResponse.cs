/*
 * Responses to storing a file. AgentStoreFileInfo names the stored file, its folder id, and any
 * folders added along the way, keyed by int. The two message classes carry one such info or a list
 * of them, both null until set.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentStoreFileInfo
    {
        public AgentStoreFileInfo()
        {
            this.AddedFolders = new Dictionary<int, AgentFolderInfo>();

            this.Id = new Guid();
            this.FolderId = -1;
            this.FileName = "";
        }

        /// <summary>
        /// The setter is private, so callers fill the dictionary created in the constructor rather
        /// than replace it.
        /// </summary>
        public Dictionary<Int32, AgentFolderInfo> AddedFolders { get; private set; }

        public Guid Id { get; set; }
        public String FileName { get; set; }
        public int FolderId { get; set; }
    }

    public class AgentStoreFileResponseMessage : AgentResponseMessage
    {
        public AgentStoreFileResponseMessage()
        {
            this.Info = null;
        }

        public AgentStoreFileInfo Info { get; set; }
    }

    public class AgentStoreFileResponseMessage2 : AgentResponseMessage
    {
        public AgentStoreFileResponseMessage2()
        {
            this.Info = null;
        }

        public List<AgentStoreFileInfo> Info { get; set; }
    }
}
