/*
 * Adds a numeric file id and a name to the base agent file info; a new instance has id -1 and an
 * empty name.
 */
using System;

namespace Entities
{
    public class AgentContentFileInfo : AgentBaseFileInfo
    {
        public AgentContentFileInfo()
        {
            this.FileId = -1;
            this.Name = "";
        }

        public Int32 FileId { get; set; }
        public String Name { get; set; }
    }
}
